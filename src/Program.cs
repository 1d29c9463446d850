/*
 * A console front end that reads one command per line and hands the work to MyProcess. Main first
 * subscribes to MyProcess's status and connection events, prints the file list and calls
 * MyProcess.Init, then loops until input ends or "exit" is typed. "select N" stores the chosen
 * index and path in MyProcess.upgradeProperty, and ShowFileList reads that path back to star the
 * current choice. Status events are printed only when their text changes, which is tracked in
 * lastStatus.
 */
using System;
using System.IO;

namespace jalreNor
{
    class Program
    {
        /// <summary>
        /// Starts empty, so the first status always prints, because every status string begins with
        /// "Connect: ".
        /// </summary>
        static string lastStatus = "";

        static void Main(string[] args)
        {
            // The handlers are attached before Init, so any event raised while Init runs already
            // reaches them.
            MyProcess.GetUpgradeStatus += ShowStatus;
            MyProcess.UpdateConnectedState += connected => Console.WriteLine(connected ? "Connected" : "Disconnected");
            ShowFileList();
            MyProcess.Init();

            string line;
            // ReadLine gives null when input ends, as with redirected input, and that ends the
            // loop just like "exit".
            while ((line = Console.ReadLine()) != null)
            {
                // RemoveEmptyEntries makes extra spaces harmless, so a blank line gives no words
                // and the empty command falls to the help text.
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string command = words.Length > 0 ? words[0] : "";
                if (command == "exit")
                {
                    break;
                }
                switch (command)
                {
                    case "list":
                        ShowFileList();
                        break;
                    case "select":
                        Select(words);
                        break;
                    case "upgrade":
                        MyProcess.WriteBin();
                        break;
                    case "reload":
                        MyProcess.Reload();
                        break;
                    default:
                        Console.WriteLine("Commands: list, select N, upgrade, reload, exit");
                        break;
                }
            }
        }

        /// <summary>
        /// Prints the published status only when it differs from the last one printed.
        /// </summary>
        static void ShowStatus(MyProcess.UpgradeProperty p)
        {
            string status = "Connect: " + p.Connect + ", Version: " + p.Version + ", Status: " + p.Status
                + ", Progress: " + p.Progress + "%, Command: " + p.Command + ", OK: " + p.OK;
            // Repeated identical reports are suppressed, so a status at 40% sent twice prints
            // once.
            if (status != lastStatus)
            {
                lastStatus = status;
                Console.WriteLine(status);
            }
        }

        static void ShowFileList()
        {
            string[] files = MyProcess.GetFileList();
            if (files.Length == 0)
            {
                Console.WriteLine("No .bin images in " + Directory.GetCurrentDirectory());
            }
            for (int i = 0; i < files.Length; i++)
            {
                string mark = files[i] == MyProcess.upgradeProperty.SelectedPath ? "* " : "  ";
                Console.WriteLine(mark + i + ": " + Path.GetFileName(files[i]));
            }
        }

        static void Select(string[] words)
        {
            int index;
            // The checks run in order, so the range test only sees a parsed number; with three
            // entries, "select 3" is rejected because valid indices are 0 to 2.
            if (words.Length < 2 || !int.TryParse(words[1], out index)
                || index < 0 || index >= MyProcess.filePathArray.Length)
            {
                Console.WriteLine("Select a number from the list");
                return;
            }
            MyProcess.upgradeProperty.SelectedIndex = index;
            MyProcess.upgradeProperty.SelectedPath = MyProcess.filePathArray[index];
            Console.WriteLine("Selected " + Path.GetFileName(MyProcess.upgradeProperty.SelectedPath));
        }
    }
}
