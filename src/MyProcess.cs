/*
 * Writes a .bin file to a USB HID device through a JSON command protocol and reports progress. A
 * background loop in MainProcess retries the connection about every 200 passes, asks for the
 * version once per connection, and raises GetUpgradeStatus on every pass with the shared
 * upgradeProperty object. ReadBinFile runs on its own task and works through the upgrade steps. It
 * sends JSON commands through CommandPacket, which splits them into 64-byte reports, and raw file
 * blocks through CommandByteSend. After each send it polls upgradeProperty.Status until
 * Device_DataReceived reassembles a reply and sets it. Init must run before anything touches
 * Device.
 */
using System;
using System.Text;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Threading.Tasks;
using UsbHid.USB.Classes.Messaging;

using Newtonsoft.Json;
using UsbHid;


namespace jalreNor
{
    public static class MyProcess
    {
        /// <summary>
        /// Token for the MainProcess loop; Reload cancels it and replaces it before starting a new
        /// loop.
        /// </summary>
        static CancellationTokenSource cts = new CancellationTokenSource();
        static CancellationTokenSource readBinCts = new CancellationTokenSource();
        /// <summary>
        /// Both events start with an empty delegate, so raising them with no subscribers does not
        /// throw.
        /// </summary>
        public static event Action<bool> UpdateConnectedState = delegate (bool _para) { };
        public static event Action<UpgradeProperty> GetUpgradeStatus = delegate (UpgradeProperty _para) { };

        static Task mainTask;
        /// <summary>
        /// The task running ReadBinFile. WriteBin reads its state so it never starts a second one,
        /// and MainProcess reads it to fill upgradeProperty.OK.
        /// </summary>
        static Task readBinTask;
        public static UsbHidDevice Device;

        /// <summary>
        /// Each outgoing report is one separate byte plus this many payload bytes, 64 in all.
        /// </summary>
        private const int payloadLength = 63;
        /// <summary>
        /// bytes, firstByte, payload and sendIndex are shared between CommandPacket and
        /// SendNextReport, so only one command can be in flight at a time.
        /// </summary>
        static byte[] bytes;
        static byte firstByte;
        static byte[] payload;
        static MyPacket lastReply;

        /// <summary>
        /// Index of the next byte of bytes to send. 0 means nothing is pending, and it is also how
        /// the last report is marked.
        /// </summary>
        static uint sendIndex = 0;

        /// <summary>
        /// Milliseconds each reply wait allows before that step gives up.
        /// </summary>
        public static int tmTimeOut = 2000;
        static int SleepTime = 1;
        static int array_len = 0;
        public static UpgradeProperty upgradeProperty = new UpgradeProperty();
        /// <summary>
        /// 0 asks MainProcess to query the version, 1 means the query was started, and 2 means a
        /// version reply arrived. A reconnect resets it to 0.
        /// </summary>
        static int FlagGetVersion = 0;

        private static void Device_DataReceived(byte[] data)
        {
            
            array_len = data.Length;
            var s = Encoding.ASCII.GetString(data);
            Console.WriteLine("\r\n" + s + "\r\n");
            // Drops the first character of each report, so only the text after it is reassembled.
            s = s.Remove(0, 1);
            result_string += s;

            // Parses only once the accumulated text forms a whole JSON value. A reply split over
            // two reports fails on the first one and completes on the second.
            string result = IsJsonFormat(result_string);
            if (result != string.Empty)
            {
                try
                {
                    // Cleared before deserializing, so a reply that then fails to convert is
                    // dropped instead of being carried into the next one.
                    result_string = "";
                    lastReply = JsonConvert.DeserializeObject<MyPacket>(result);

                    // The same text is read in both shapes. stringData stays null when the reply
                    // has no such field, so only a reply that carries it updates Version.
                    MyPacketVersion versionPacket = JsonConvert.DeserializeObject<MyPacketVersion>(result);
                    if (versionPacket.stringData != null)
                    {
                        upgradeProperty.Version = versionPacket.stringData;
                        // This checks the status text held in upgradeProperty, not the reply. If
                        // that text already contains "fail", Status becomes FAIL and the OK below
                        // is skipped.
                        if (upgradeProperty.Command.Contains("fail"))
                        {
                            upgradeProperty.Status = ProcessState.FAIL;
                            return;
                        }
                    }
                    Console.WriteLine(lastReply.ToString());

                    if (lastReply.result == "fail")
                    {
                        Console.WriteLine("Write Bin Error");
                    }
                    // Any complete reply sets OK, even one whose result is "fail". ReadBinFile's
                    // waits only detect that a reply arrived, and the final result is read from
                    // lastReply.
                    upgradeProperty.Status = ProcessState.OK;
                }
                catch
                {
                    Console.WriteLine("JSONCONVERT ERROR");
                }
            }
        }
        /// <summary>
        /// Starts as null; += treats null as empty, so the first report needs no reset.
        /// </summary>
        private static string result_string = null;

        /// <summary>
        /// Returns the cleaned text when it parses as JSON, or an empty string, which the caller
        /// reads as "not complete yet". Tabs, line breaks, NULs and backslash-quote pairs are
        /// removed first, and this cleaned text, not the raw buffer, is what gets deserialized.
        /// </summary>
        private static string IsJsonFormat(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
            else
            {
                value = value.Trim();
                try
                {
                    value = value.Replace("\t", "");
                    value = value.Replace("\r", "");
                    value = value.Replace("\n", "");
                    value = value.Replace("\\\"", "");
                    value = value.Replace("\0", "");

                    // Only JsonReaderException is caught, which is what Json.NET throws for
                    // truncated input such as {"a":1.
                    JToken.Parse(value);
                    return value;
                }
                catch (JsonReaderException)
                {
                    Console.WriteLine("JSON PARSE ERROR");
                    return string.Empty;
                }
            }
        }


        /// <summary>
        /// Creates the device object, wires its connect, disconnect and receive callbacks, and
        /// starts the poll loop. The connection itself is opened later by MainProcess.
        /// </summary>
        public static void Init()
        {
            Device = new UsbHidDevice(0x0416, 0x5020);
            Device.OnConnected += DeviceOnConnected;
            Device.OnDisConnected += DeviceOnDisConnected;
            Device.DataReceived += Device_DataReceived;
            Run();
        }


        /// <summary>
        /// Stops the current loop, releases the device, and starts over through Init with a fresh
        /// token. Static state such as upgradeProperty and FlagGetVersion carries over.
        /// </summary>
        public static void Reload()
        {
            cts.Cancel();
            Device.Disconnect();
            Device.Dispose();
            cts = new CancellationTokenSource();
            Init();
        }

        public static void Run()
        {
            mainTask = new Task(() => MainProcess(cts.Token));
            mainTask.Start();
        }

        /// <summary>
        /// Starts ReadBinFile on a new task unless one is still running. What the task does depends
        /// on FlagGetVersion: with 1 it only queries the version, and otherwise it runs the full
        /// upgrade. While a task runs, a call only moves FlagGetVersion from 1 back to 0, so
        /// MainProcess asks again on a later pass.
        /// </summary>
        public static void WriteBin()
        {
            if (readBinTask != null && !readBinTask.IsCompleted)
            {
                if (FlagGetVersion == 1)
                    FlagGetVersion = 0;
            }
            else
            {
                readBinTask = new Task(() => ReadBinFile(readBinCts.Token));
                readBinTask.Start();
            }
        }

        public static string[] filePathArray;
        /// <summary>
        /// Lists the .bin files in the current working directory and preselects the first one as
        /// the upgrade file. SelectedPath is left unchanged when there are none.
        /// </summary>
        public static string[] GetFileList()
        {
            string dir = Directory.GetCurrentDirectory();
            filePathArray = Directory.GetFiles(dir, "*.bin");
            if (filePathArray.Length != 0)
            {
                upgradeProperty.SelectedPath = filePathArray[0];
            }

            return filePathArray;
        }

        /// <summary>
        /// Starts at 100, so the first connect check comes after 100 passes, about one second of 10
        /// ms sleeps, and then one comes every 200 passes.
        /// </summary>
        static int ReConnectedCount = 100;
        public static void MainProcess(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                // A fault in one pass, such as Connect or a status subscriber throwing, is caught
                // here so that the loop goes on polling.
                try
                {
                    ReConnectedCount++;
                    if (ReConnectedCount % 200 == 0)
                    {
                        ReConnectedCount = 0;
                        if (!Device.IsDeviceConnected)
                        {
                            Device.Connect();
                            // A fresh connection gets a new version query from the check just
                            // below.
                            FlagGetVersion = 0;
                        }
                    }

                    // Runs once per connection. FlagGetVersion moves to 1 before WriteBin, so
                    // later passes skip this until a reconnect resets it.
                    if (Device.IsDeviceConnected && FlagGetVersion == 0)
                    {
                        FlagGetVersion = 1;
                        WriteBin();
                    }
                    
                    if (readBinTask != null)
                    {
                        upgradeProperty.OK = readBinTask.IsCompleted;
                    }
                    // Raised every pass with the same shared instance, so subscribers see fields
                    // that ReadBinFile may still be changing.
                    GetUpgradeStatus(upgradeProperty);
                }
                catch (Exception)
                {

                }
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// DeviceConnected is the flag ReadBinFile watches while the device drops and returns after
        /// the checksum step.
        /// </summary>
        private static void DeviceOnDisConnected()
        {
            DeviceConnected = false;
            upgradeProperty.Connect = false;
            UpdateConnectedState(false);
        }

        private static void DeviceOnConnected()
        {
            DeviceConnected = true;
            upgradeProperty.Connect = true;
            UpdateConnectedState(true);
        }


        public static bool DeviceConnected = false;
        /// <summary>
        /// Shared status record. ReadBinFile writes Command and Progress, Device_DataReceived moves
        /// Status out of IDEL and sets Version, MainProcess sets OK from the task state, and
        /// subscribers read it all through GetUpgradeStatus.
        /// </summary>
        public class UpgradeProperty
        {
            public bool Connect;
            public ProcessState Status;
            public int Progress;
            public string Command;
            public string SelectedPath;
            public int SelectedIndex;
            public bool OK;
            public string Version;

            public UpgradeProperty()
            {
                Connect = false;
                Status = ProcessState.IDEL;
                Progress = 0;
                Command = "......";
                SelectedIndex = 0;
                SelectedPath = "NA";
                Version = "x.x.x";
                OK = true;
            }
        }
        /// <summary>
        /// IDEL is the waiting state: each step sets it before sending and polls until a reply
        /// changes it.
        /// </summary>
        public enum ProcessState
        {
            IDEL = 0,
            OK = 1,
            FAIL = 2,
        }
        /// <summary>
        /// Timeout helper based on the wall-clock DateTime.Now. SetMS starts a window of the given
        /// milliseconds, and TimeUp reports whether that window has passed.
        /// </summary>
        public class Myticks
        {
            public DateTime StartTicks;
            public int Length;
            public double Pass = 0;

            public Myticks()
            {
                Clear();
            }

            private void Clear()
            {
                Length = 0;
            }

            public void SetMS(int v)
            {
                Length = v;
                StartTicks = DateTime.Now;
            }

            public bool TimeUp()
            {
                // A length of 0, as the constructor leaves it before any SetMS, counts as already
                // expired.
                if (Length == 0) return true;
                if ((DateTime.Now - StartTicks).TotalMilliseconds >= Length) return true;
                return false;
            }

            public double TimePass()
            {
                Pass = (DateTime.Now - StartTicks).TotalMilliseconds;
                return Pass;
            }
        }

        /// <summary>
        /// Reply shape read by Json.NET. Fields the reply lacks keep their defaults, null or 0.
        /// </summary>
        public class MyPacket
        {
            public string source;
            public string destination;
            public string transaction;
            public uint packetNumber;
            public string command;
            public uint time;
            public string result;
        }
        /// <summary>
        /// Version reply shape; stringData carries the version text.
        /// </summary>
        public class MyPacketVersion
        {
            public string source;
            public string destination;
            public string transaction;
            public uint packetNumber;
            public string command;
            public string stringData;
        }



        /// <summary>
        /// Sends a JSON command as a run of 64-byte reports and returns when the last one is out or
        /// tmTimeOut passes. It sets Status to IDEL first, so the caller's wait loop ends only on a
        /// reply that arrives after this command. It does not wait for that reply itself.
        /// </summary>
        public static void CommandPacket(JObject packet)
        {
            upgradeProperty.Status = ProcessState.IDEL;
            string str = packet.ToString();
            bytes = Encoding.ASCII.GetBytes(str);
            // The first byte of every 64-byte report travels as CommandMessage's separate byte and
            // the next 63 as its array, so bytes must hold at least 64 bytes here or Array.Copy
            // throws. Each report after this one is sent by SendNextReport in the loop below, and
            // sendIndex returning to 0 marks the last one. For a 150-byte string, the reports
            // cover bytes 0-63, then 64-127, then 128-149 with zero padding.
            firstByte = bytes[sendIndex++];
            payload = new byte[payloadLength];
            Array.Copy(bytes, sendIndex, payload, 0, payloadLength);
            sendIndex += payloadLength;


            CommandMessage msg = new CommandMessage(firstByte, payload);
            Device.SendMessage(msg);
            Myticks timer = new Myticks();
            timer.SetMS(tmTimeOut);
            // Spins without sleeping and sends the next report on each pass until SendNextReport
            // marks the end.
            while (true)
            {
                if (timer.TimeUp())
                {
                    upgradeProperty.Command = "Command Time Out";
                    break;
                }
                else if (sendIndex == 0)
                {
                    break;
                }
                else if (sendIndex < bytes.Length)
                {
                    SendNextReport();
                }
            }
        }

        /// <summary>
        /// Sends the report that starts at sendIndex and advances it, or sets it to 0 after the
        /// final report. Does nothing when sendIndex is 0 or past the end.
        /// </summary>
        private static void SendNextReport()
        {
            firstByte = 0;
            payload = new byte[payloadLength];
            if (bytes.Length > sendIndex && sendIndex != 0)
            {
                // Up to 64 remaining bytes fit in one report. The zero-filled tail of payload pads
                // the final report.
                if (bytes.Length - sendIndex <= payloadLength + 1)
                {
                    firstByte = bytes[sendIndex++];
                    Array.Copy(bytes, sendIndex, payload, 0, bytes.Length - sendIndex);
                    sendIndex = 0;
                }
                else
                {
                    firstByte = bytes[sendIndex++];
                    Array.Copy(bytes, sendIndex, payload, 0, payloadLength);
                    sendIndex += payloadLength;
                }


                CommandMessage msg = new CommandMessage(firstByte, payload);
                Device.SendMessage(msg);
            }
        }

        /// <summary>
        /// Sends one raw 64-byte block as a single report, with no JSON framing. Any other length
        /// is logged and nothing is sent. Unlike CommandPacket, it leaves Status unchanged.
        /// </summary>
        public static void CommandByteSend(byte[] b)
        {
            if (b.Length != 64)
            {
                Console.WriteLine("Command Byte Send Length Fail");
                return;
            }
            firstByte = b[0];
            payload = new byte[payloadLength];
            Array.Copy(b, 1, payload, 0, payloadLength);

            CommandMessage msg = new CommandMessage(firstByte, payload);
            Device.SendMessage(msg);
        }


        /// <summary>
        /// Runs either the version query or the whole upgrade, chosen by FlagGetVersion. The
        /// upgrade erases twice, announces the padded size, and writes the file in 64-byte blocks,
        /// each waiting for a reply. It then sends the checksum, waits for the device to drop and
        /// return, and asks for the final status. Any timeout stores a message in Command and
        /// returns, so subscribers see which step stopped.
        /// </summary>
        public static void ReadBinFile(CancellationToken ct)
        {
            if (FlagGetVersion == 1)
            {
                upgradeProperty.Status = ProcessState.IDEL;
                result_string = "";
                CommandPacket(new Upgrade_GetVersion().packet);
                Myticks versionTimer = new Myticks();
                versionTimer.SetMS(tmTimeOut);
                while (upgradeProperty.Status == ProcessState.IDEL)
                {
                    if (versionTimer.TimeUp())
                    {
                        return;
                    }
                    Thread.Sleep(SleepTime);
                }
                // Reached only after a reply arrives; on timeout FlagGetVersion stays 1.
                FlagGetVersion = 2;
                return;
            }


            upgradeProperty.Command = "Start";
            upgradeProperty.Progress = 0;
            upgradeProperty.Status = ProcessState.IDEL;
            result_string = "";
            CommandPacket(new Upgreade_EraseRom().packet);

            Myticks timer = new Myticks();
            upgradeProperty.Command = "Erase Rom";
            timer.SetMS(tmTimeOut);
            while (upgradeProperty.Status == ProcessState.IDEL)
            {
                if (timer.TimeUp())
                {
                    upgradeProperty.Command = "Erase Rom Time Out";
                    return;
                }
                Thread.Sleep(SleepTime);
            }

            CommandPacket(new Upgreade_EraseRom().packet);
            upgradeProperty.Command = "Wait Erase Rom";
            timer.SetMS(tmTimeOut);
            while (upgradeProperty.Status == ProcessState.IDEL)
            {
                if (timer.TimeUp())
                {
                    upgradeProperty.Command = "Wait Erase Time Out";
                    return;
                }
                Thread.Sleep(SleepTime);
            }

            if (File.Exists(upgradeProperty.SelectedPath) == false)
            {
                upgradeProperty.Command = "File Path Error";
                return;
            }

            string path = Path.GetFullPath(upgradeProperty.SelectedPath);
            byte[] data = File.ReadAllBytes(path);
            byte[] block = new byte[64];

            // Sum of all file bytes kept in 16 bits, wrapping past 65535: bytes summing to 70000
            // give 4464.
            ushort checksum = 0;
            foreach (var i in data)
            {
                checksum += i;
            }


            // Length rounded up to whole 64-byte blocks: 150 bytes gives 192, and 128 stays 128.
            // This matches the zero-padded blocks sent below.
            int binLength = (data.Length % 64 == 0) ? (data.Length / 64 * 64) : (data.Length / 64 * 64 + 64);

            upgradeProperty.Command = "Send Bin Size";
            CommandPacket(new Upgrade_TransferBin(binLength).packet);
            timer.SetMS(tmTimeOut);
            while (upgradeProperty.Status == ProcessState.IDEL)
            {
                if (timer.TimeUp())
                {
                    upgradeProperty.Command = "Send Bin Size Time Out";
                    return;
                }
                Thread.Sleep(SleepTime);
            }
            upgradeProperty.Status = ProcessState.IDEL;

            for (int i = 0; i < data.Length; i += 64)
            {
                // A new zeroed block on each pass, so a short last block is padded with zeros. For
                // a 150-byte file, the block at 128 holds 22 bytes followed by 42 zeros.
                block = new byte[64];
                if ((data.Length - i) < 64)
                {
                    Array.Copy(data, i, block, 0, (data.Length - i));
                }
                else
                {
                    Array.Copy(data, i, block, 0, 64);
                }

                upgradeProperty.Command = "Write(" + i.ToString() + ")";
                // Percent of bytes sent before this block, truncated: the block at 128 of 150
                // shows 85.
                upgradeProperty.Progress = (int)((float)i / data.Length * 100f);
                // CommandByteSend leaves Status untouched, so it is cleared here before the block
                // goes out, and a reply that comes back at once is not lost.
                upgradeProperty.Status = ProcessState.IDEL;
                CommandByteSend(block);
                timer.SetMS(tmTimeOut);
                while (upgradeProperty.Status == ProcessState.IDEL)
                {
                    if (timer.TimeUp())
                    {
                        upgradeProperty.Command = "Write Bin " + i.ToString() + " Time Out";
                        return;
                    }
                    Thread.Sleep(SleepTime);
                }
            }
            upgradeProperty.Progress = 99;

            upgradeProperty.Command = "Send Checksum";
            CommandPacket(new Upgrade_ExchangeChecksum(checksum).packet);


            // The checksum reply is not awaited. Status is set to OK directly, and the next waits
            // watch the connection flag instead.
            upgradeProperty.Status = ProcessState.OK;
            timer.SetMS(tmTimeOut);
            // Waits up to tmTimeOut for the device to disconnect, then up to 15 seconds for it to
            // reconnect. MainProcess keeps calling Connect in the meantime.
            while (DeviceConnected)
            {
                if (timer.TimeUp())
                {
                    upgradeProperty.Command = "Wait Time Out";
                    return;
                }
                Thread.Sleep(SleepTime);
            }
            upgradeProperty.Command = "Wait Power ON";

            timer.SetMS(15000);

            while (DeviceConnected == false)
            {

                if (timer.TimeUp())
                {
                    upgradeProperty.Command = "Wait Power On Time Out";
                    return;
                }
                Thread.Sleep(SleepTime);
            }



            CommandPacket(new Upgrade_Status(checksum).packet);


            timer.SetMS(tmTimeOut);

            while (upgradeProperty.Status == ProcessState.IDEL)
            {
                if (timer.TimeUp())
                {
                    upgradeProperty.Command = "Get Upgrade Status Time Out";
                    return;
                }
                Thread.Sleep(SleepTime);
            }



            // lastReply here is the reply to Upgrade_Status, read after the wait above ends.
            if (lastReply.result == "fail")
            {
                upgradeProperty.Status = ProcessState.FAIL;
                upgradeProperty.Command = "Upgrade fail ! Factory reset!";
                upgradeProperty.Progress = 99;
            }
            else
            {
                upgradeProperty.Status = ProcessState.OK;
                upgradeProperty.Command = "Success";
                upgradeProperty.Progress = 100;
            }
        }

        /// <summary>
        /// Each command class builds a fixed JObject; only packetNumber, command and any extra
        /// field differ. The order of the Add calls is the key order in the JSON text sent.
        /// </summary>
        public class Upgreade_EraseRom
        {
            public JObject packet = new JObject();
            public Upgreade_EraseRom()
            {
                packet.Add(new JProperty("source", "1111"));
                packet.Add(new JProperty("destination", "2222"));
                packet.Add(new JProperty("transaction", "Null"));
                packet.Add(new JProperty("packetNumber", 1));
                packet.Add(new JProperty("command", "Upgrade_EraseRom"));
                packet.Add(new JProperty("action", "Null"));

            }
        }
        /// <summary>
        /// length is the padded size from ReadBinFile, always a multiple of 64.
        /// </summary>
        public class Upgrade_TransferBin
        {
            public JObject packet = new JObject();
            public Upgrade_TransferBin(int length)
            {
                packet.Add(new JProperty("source", "1111"));
                packet.Add(new JProperty("destination", "2222"));
                packet.Add(new JProperty("transaction", "Null"));
                packet.Add(new JProperty("packetNumber", 2));
                packet.Add(new JProperty("command", "Upgrade_TransferBin"));
                packet.Add(new JProperty("action", "Null"));
                packet.Add(new JProperty("length", length));
            }
        }

        /// <summary>
        /// checksum is the 16-bit byte sum computed in ReadBinFile.
        /// </summary>
        public class Upgrade_ExchangeChecksum
        {
            public JObject packet = new JObject();
            public Upgrade_ExchangeChecksum(UInt16 checksum)
            {
                packet.Add(new JProperty("source", "1111"));
                packet.Add(new JProperty("destination", "2222"));
                packet.Add(new JProperty("transaction", "Null"));
                packet.Add(new JProperty("packetNumber", 3));
                packet.Add(new JProperty("command", "Upgrade_ExchangeChecksum"));
                packet.Add(new JProperty("action", "Null"));
                packet.Add(new JProperty("checksum", checksum));
            }
        }
        public class Upgrade_Status
        {
            public JObject packet = new JObject();
            public Upgrade_Status(UInt16 checksum)
            {
                packet.Add(new JProperty("source", "1111"));
                packet.Add(new JProperty("destination", "2222"));
                packet.Add(new JProperty("transaction", "Null"));
                packet.Add(new JProperty("packetNumber", 4));
                packet.Add(new JProperty("command", "Upgrade_Status"));
                packet.Add(new JProperty("action", "Null"));
            }
        }

        /// <summary>
        /// Asks for the version text that a reply's stringData puts into upgradeProperty.Version.
        /// </summary>
        public class Upgrade_GetVersion
        {
            public JObject packet = new JObject();
            public Upgrade_GetVersion()
            {
                packet.Add(new JProperty("source", "1111"));
                packet.Add(new JProperty("destination", "2222"));
                packet.Add(new JProperty("transaction", "Null"));
                packet.Add(new JProperty("packetNumber", 5));
                packet.Add(new JProperty("command", "Common_GetFwVersion"));
                packet.Add(new JProperty("action", "Null"));
            }
        }
    }
}
