// Stand-in for the UsbHid library's CommandMessage: one 64-byte HID output report.
using System;

namespace UsbHid.USB.Classes.Messaging
{
    public class CommandMessage
    {
        /// <summary>
        /// The command byte first, then the 63 parameter bytes.
        /// </summary>
        internal readonly byte[] Report = new byte[64];

        public CommandMessage(byte command, byte[] parameters)
        {
            Report[0] = command;
            Array.Copy(parameters, 0, Report, 1, 63);
        }
    }
}
