/*
 * Tests drive the static MyProcess through its shared polling loop: a collection fixture calls
 * Init once, and each test then polls upgradeProperty or listens on its static events until a
 * condition holds or 30 seconds pass. The expected board version is read from STANDIN_FW_VERSION
 * on every check, falling back to "1.0.0". Tests that start work first wait for the idle state,
 * and every handler or working-directory change is undone in a finally block so that later tests
 * see the same shared state.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace jalreNor.Tests
{
    /// <summary>
    /// MyProcess is static: Init runs once for the whole collection, and its tests run one at a
    /// time against the same polling loop and stand-in board.
    /// </summary>
    public class InitFixture
    {
        /// <summary>
        /// xUnit builds this once for the "MyProcess" collection, before that collection's first
        /// test runs.
        /// </summary>
        public InitFixture()
        {
            MyProcess.Init();
        }
    }

    [CollectionDefinition("MyProcess")]
    public class MyProcessCollection : ICollectionFixture<InitFixture>
    {
    }

    [Collection("MyProcess")]
    public class MyProcessTests
    {
        /// <summary>
        /// Read on every call, so once Reload_ReconnectsAndReadsTheVersionAgain sets "2.0.0", later
        /// waits in the collection expect that value.
        /// </summary>
        static string BoardVersion()
        {
            return Environment.GetEnvironmentVariable("STANDIN_FW_VERSION") ?? "1.0.0";
        }

        static void WaitFor(Func<bool> done)
        {
            // The failure message carries the current Command text, so a timeout shows which step
            // the upgrade stopped at.
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "Timed out at: " + MyProcess.upgradeProperty.Command);
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Connected, version read and no task running, so that WriteBin starts a new one.
        /// </summary>
        static void WaitIdle()
        {
            WaitFor(() => MyProcess.upgradeProperty.Connect && MyProcess.upgradeProperty.OK
                && MyProcess.upgradeProperty.Version == BoardVersion());
        }

        [Fact]
        public void Init_ConnectsAndPublishesTheBoardVersion()
        {
            // A subscriber that throws once must not end the polling loop.
            bool thrown = false;
            // Added ahead of status, so it gets the first notification and throws on it.
            Action<MyProcess.UpgradeProperty> failing = p =>
            {
                if (!thrown)
                {
                    thrown = true;
                    throw new InvalidOperationException("subscriber failed");
                }
            };
            MyProcess.UpgradeProperty published = null;
            Action<MyProcess.UpgradeProperty> status = p => published = p;
            MyProcess.GetUpgradeStatus += failing;
            MyProcess.GetUpgradeStatus += status;
            try
            {
                // published only turns connected if notifications keep arriving after the throw,
                // so passing shows that the loop survived the failing subscriber.
                WaitFor(() => published != null && published.Connect && published.Version == BoardVersion());
            }
            finally
            {
                // Both handlers come off the static event so that later tests don't keep feeding
                // them.
                MyProcess.GetUpgradeStatus -= failing;
                MyProcess.GetUpgradeStatus -= status;
            }
        }

        [Fact]
        public void GetFileList_ListsOnlyBinFilesAndSelectsTheFirst()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllBytes(Path.Combine(dir, "a.bin"), new byte[1]);
            File.WriteAllBytes(Path.Combine(dir, "b.bin"), new byte[1]);
            File.WriteAllBytes(Path.Combine(dir, "c.txt"), new byte[1]);
            string before = Directory.GetCurrentDirectory();
            // The working directory belongs to the whole process, so it is restored in finally,
            // before dir is deleted.
            Directory.SetCurrentDirectory(dir);
            try
            {
                string[] files = MyProcess.GetFileList();
                // Names are sorted before comparing, so the order GetFileList returns doesn't
                // matter, but files[0] must still equal SelectedPath.
                Assert.Equal(new[] { "a.bin", "b.bin" }, Array.ConvertAll(files, Path.GetFileName).OrderBy(f => f));
                Assert.Equal(files[0], MyProcess.upgradeProperty.SelectedPath);
            }
            finally
            {
                Directory.SetCurrentDirectory(before);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void WriteBin_UpgradesWhenTheBoardAgreesOnSizeAndChecksum()
        {
            // 1000 bytes is not a whole number of blocks, and their sum of 255000 passes 65535.
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "image.bin");
            byte[] image = new byte[1000];
            Array.Fill(image, (byte)0xFF);
            File.WriteAllBytes(path, image);
            WaitIdle();
            MyProcess.upgradeProperty.SelectedPath = path;
            MyProcess.WriteBin();
            // Progress reaching 100 alone doesn't pass the test; Command must then read "Success".
            WaitFor(() => MyProcess.upgradeProperty.Progress == 100);
            Assert.Equal("Success", MyProcess.upgradeProperty.Command);
        }

        [Fact]
        public void WriteBin_StopsOnAMissingFile()
        {
            WaitIdle();
            // The test never creates the "missing" folder, so the file can't exist.
            MyProcess.upgradeProperty.SelectedPath = Path.Combine(Path.GetTempPath(), "missing", "image.bin");
            MyProcess.WriteBin();
            WaitFor(() => MyProcess.upgradeProperty.Command == "File Path Error");
        }

        [Fact]
        public void Reload_ReconnectsAndReadsTheVersionAgain()
        {
            WaitIdle();
            // Set before Reload, so the later WaitIdle passes only once the reconnect has read the
            // new version.
            Environment.SetEnvironmentVariable("STANDIN_FW_VERSION", "2.0.0");
            // A concurrent queue, since the events may be raised on the polling thread while the
            // test thread reads.
            ConcurrentQueue<bool> states = new ConcurrentQueue<bool>();
            Action<bool> connected = states.Enqueue;
            MyProcess.UpdateConnectedState += connected;
            try
            {
                MyProcess.Reload();
                WaitIdle();
                // Exactly one disconnect followed by one reconnect, in that order.
                Assert.Equal(new[] { false, true }, states.ToArray());
            }
            finally
            {
                MyProcess.UpdateConnectedState -= connected;
            }
        }
    }
}
