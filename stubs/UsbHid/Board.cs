// Stand-in for the board on USB HID (vendor 0x0416, product 0x5020): one per process, so it
// outlives the host's UsbHidDevice objects. It answers the host's JSON commands on its own
// thread, keeps the image's size and 16-bit byte sum, and restarts after the checksum.
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UsbHid
{
    internal class Board
    {
        public static readonly Board Instance = new Board();

        private const int VendorId = 0x0416;
        private const int ProductId = 0x5020;

        private readonly BlockingCollection<byte[]> reports = new BlockingCollection<byte[]>();
        private readonly object busLock = new object();
        private bool onBus = true;
        private UsbHidDevice attached;

        private string text = "";
        private int blocksLeft;
        private int announced;
        private int received;
        private ushort sum;
        private int checksum;

        private Board()
        {
            Thread thread = new Thread(ReadReports);
            thread.IsBackground = true;
            thread.Start();
        }

        public bool Attach(UsbHidDevice device, int vendorId, int productId)
        {
            lock (busLock)
            {
                if (!onBus || vendorId != VendorId || productId != ProductId)
                {
                    return false;
                }
                attached = device;
                return true;
            }
        }

        public void Detach(UsbHidDevice device)
        {
            lock (busLock)
            {
                if (attached == device)
                {
                    attached = null;
                }
            }
        }

        public void Receive(byte[] report)
        {
            reports.Add(report);
        }

        private void ReadReports()
        {
            foreach (byte[] report in reports.GetConsumingEnumerable())
            {
                if (blocksLeft > 0)
                {
                    blocksLeft--;
                    foreach (byte b in report)
                    {
                        sum += b;
                    }
                    received += report.Length;
                    Answer("Upgrade_TransferBin", 2, "result", "ok");
                    continue;
                }

                text += Encoding.ASCII.GetString(report).Replace("\0", "");
                JObject command;
                try
                {
                    command = JObject.Parse(text);
                }
                catch (JsonReaderException)
                {
                    continue;
                }
                text = "";
                Execute(command);
            }
        }

        private void Execute(JObject command)
        {
            string name = (string)command["command"];
            int packetNumber = (int)command["packetNumber"];
            switch (name)
            {
                case "Common_GetFwVersion":
                    string version = Environment.GetEnvironmentVariable("STANDIN_FW_VERSION");
                    Answer(name, packetNumber, "stringData", string.IsNullOrEmpty(version) ? "1.0.0" : version);
                    break;
                case "Upgrade_EraseRom":
                    announced = 0;
                    received = 0;
                    sum = 0;
                    checksum = -1;
                    Answer(name, packetNumber, "result", "ok");
                    break;
                case "Upgrade_TransferBin":
                    announced = (int)command["length"];
                    blocksLeft = announced / 64;
                    Answer(name, packetNumber, "result", "ok");
                    break;
                case "Upgrade_ExchangeChecksum":
                    checksum = (int)command["checksum"];
                    Restart();
                    break;
                case "Upgrade_Status":
                    bool ok = received == announced && sum == checksum;
                    Answer(name, packetNumber, "result", ok ? "ok" : "fail");
                    break;
            }
        }

        /// <summary>
        /// Drops off the bus, which the attached device sees as a disconnect, and comes back a
        /// second later.
        /// </summary>
        private void Restart()
        {
            Thread.Sleep(300);
            UsbHidDevice device;
            lock (busLock)
            {
                onBus = false;
                device = attached;
                attached = null;
            }
            if (device != null)
            {
                device.Lost();
            }
            Thread.Sleep(1000);
            lock (busLock)
            {
                onBus = true;
            }
        }

        /// <summary>
        /// Sends compact JSON in 64-byte pieces, each zero-padded behind a report-id byte 0.
        /// </summary>
        private void Answer(string name, int packetNumber, string key, string value)
        {
            JObject answer = new JObject(
                new JProperty("command", name),
                new JProperty("packetNumber", packetNumber),
                new JProperty(key, value));
            byte[] bytes = Encoding.ASCII.GetBytes(answer.ToString(Formatting.None));
            Thread.Sleep(5);
            for (int i = 0; i < bytes.Length; i += 64)
            {
                byte[] report = new byte[65];
                Array.Copy(bytes, i, report, 1, Math.Min(64, bytes.Length - i));
                UsbHidDevice device = attached;
                if (device != null)
                {
                    device.Input(report);
                }
            }
        }
    }
}
