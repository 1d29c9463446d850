// Stand-in for the UsbHid library's UsbHidDevice: attaches to the stand-in board (Board.cs)
// instead of a device found through Windows' HID API.
using System;
using UsbHid.USB.Classes.Messaging;

namespace UsbHid
{
    public class UsbHidDevice : IDisposable
    {
        public event Action OnConnected = delegate { };
        public event Action OnDisConnected = delegate { };
        public event Action<byte[]> DataReceived = delegate { };

        private readonly int vendorId;
        private readonly int productId;

        public bool IsDeviceConnected { get; private set; }

        public UsbHidDevice(int vendorId, int productId)
        {
            this.vendorId = vendorId;
            this.productId = productId;
        }

        /// <summary>
        /// Attaches when a board with these ids is on the bus; otherwise stays disconnected.
        /// </summary>
        public void Connect()
        {
            if (IsDeviceConnected || !Board.Instance.Attach(this, vendorId, productId))
            {
                return;
            }
            IsDeviceConnected = true;
            OnConnected();
        }

        public void Disconnect()
        {
            if (!IsDeviceConnected)
            {
                return;
            }
            Board.Instance.Detach(this);
            Lost();
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Hands the report to the board; nothing is sent while not connected.
        /// </summary>
        public void SendMessage(CommandMessage msg)
        {
            if (IsDeviceConnected)
            {
                Board.Instance.Receive(msg.Report);
            }
        }

        internal void Lost()
        {
            IsDeviceConnected = false;
            OnDisConnected();
        }

        internal void Input(byte[] report)
        {
            DataReceived(report);
        }
    }
}
