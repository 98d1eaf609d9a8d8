/*
 * Runs the setup executable as child processes inside a fresh temp folder, which serves as the
 * install target. It covers the elevated install and uninstall steps and their exit codes. Further
 * facts check the per-user screensaver registry handling, the setup dialog's close button, and
 * that the saver embedded in the setup matches the built one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using HarvestSetup;
using Microsoft.Win32;
using Xunit;

namespace HarvestTests
{
    public class SetupTests
    {
        private static readonly string SetupExe = typeof(Paths).Assembly.Location;
        private static readonly string SaverExe = typeof(HarvestSaver.Choreo).Assembly.Location;

        [DllImport("user32.dll")] private static extern bool SystemParametersInfo(uint action, uint param, out int value, uint winIni);

        /// <summary>Starts the setup as the elevated re-launch does, in dir; returns its exit code.</summary>
        private static int Setup(string dir, string args)
        {
            // The child runs with dir as its working directory; the asserts below expect every
            // installed file under dir.
            var psi = new ProcessStartInfo(SetupExe, args) { UseShellExecute = false, WorkingDirectory = dir };
            using (var p = Process.Start(psi))
            {
                Assert.True(p.WaitForExit(60000));
                return p.ExitCode;
            }
        }

        [Fact]
        public void ElevatedStepsInstallAndUninstall()
        {
            string dir = Path.Combine(Path.GetTempPath(), "harvest-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string log = Path.Combine(dir, "setup.log");
            try
            {
                // The log, setup and saver paths are each quoted so that spaces in them survive.
                // Exit 0 must leave a byte-identical screensaver and a copy of the setup in the
                // program folder.
                Assert.Equal(0, Setup(dir, "/elevated-install \"" + log + "\" \"" + SetupExe + "\" \"" + SaverExe + "\""));
                Assert.Equal(File.ReadAllBytes(SaverExe), File.ReadAllBytes(Path.Combine(dir, Paths.ScrName)));
                Assert.True(File.Exists(Path.Combine(dir, "HarvestGatheringSaver", "HarvestGatheringSetup.exe")));
                using (var k = Registry.LocalMachine.OpenSubKey(Paths.UninstallKey))
                {
                    Assert.Equal("Harvest Gathering Screensaver", k.GetValue("DisplayName"));
                    Assert.Equal("1.0.0", k.GetValue("DisplayVersion"));
                    Assert.EndsWith("HarvestGatheringSetup.exe\" /uninstall", (string)k.GetValue("UninstallString"));
                    // EstimatedSize is in kilobytes: the saver's length / 1024 plus 600, so a
                    // 204800-byte saver gives 800.
                    Assert.Equal((int)(new FileInfo(SaverExe).Length / 1024 + 600), k.GetValue("EstimatedSize"));
                    Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), k.GetValue("InstallDate"));
                }
                Assert.Contains("[admin] admin step done", File.ReadAllText(log));

                Assert.Equal(0, Setup(dir, "/elevated-uninstall \"" + log + "\""));
                Assert.False(File.Exists(Path.Combine(dir, Paths.ScrName)));
                Assert.Null(Registry.LocalMachine.OpenSubKey(Paths.UninstallKey));
                // The program folder goes a couple of seconds later, once the setup has exited.
                for (int i = 0; i < 50 && Directory.Exists(Path.Combine(dir, "HarvestGatheringSaver")); i++) Thread.Sleep(200);
                Assert.False(Directory.Exists(Path.Combine(dir, "HarvestGatheringSaver")));

                // An install step without the two executable paths must exit with 2, and the
                // repair step with 3.
                Assert.Equal(2, Setup(dir, "/elevated-install \"" + log + "\""));
                Assert.Equal(3, Setup(dir, "/elevated-repair \"" + log + "\""));
            }
            finally
            {
                // Cleanup runs even after a failed assert, removing the machine-wide uninstall
                // entry and the temp folder.
                Registry.LocalMachine.DeleteSubKeyTree(Paths.UninstallKey, false);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void UserScreensaverIsSetAndOnlyOursRemoved()
        {
            object before;
            // The user's current screensaver is saved so the finally block can put it back or
            // delete it.
            using (var k = Registry.CurrentUser.CreateSubKey(Paths.DesktopKey)) before = k.GetValue("SCRNSAVE.EXE");
            try
            {
                User.MakeCurrent(@"C:\Windows\System32\HarvestGathering.scr", 7);
                int timeout;
                Assert.True(SystemParametersInfo(14 /*SPI_GETSCREENSAVETIMEOUT*/, 0, out timeout, 0));
                // Seven minutes reads back as 420 seconds.
                Assert.Equal(7 * 60, timeout);
                Assert.True(User.IsCurrent());
                // Creating the settings key ensures Remove has something of its own to delete.
                Registry.CurrentUser.CreateSubKey(Paths.SettingsKey).Close();
                User.Remove();
                using (var k = Registry.CurrentUser.OpenSubKey(Paths.DesktopKey)) Assert.Null(k.GetValue("SCRNSAVE.EXE"));
                Assert.Null(Registry.CurrentUser.OpenSubKey(Paths.SettingsKey));

                // Remove must leave alone a screensaver that belongs to something else.
                using (var k = Registry.CurrentUser.CreateSubKey(Paths.DesktopKey)) k.SetValue("SCRNSAVE.EXE", @"C:\Windows\System32\Mystify.scr");
                Assert.False(User.IsCurrent());
                User.Remove();
                using (var k = Registry.CurrentUser.OpenSubKey(Paths.DesktopKey)) Assert.Equal(@"C:\Windows\System32\Mystify.scr", k.GetValue("SCRNSAVE.EXE"));
            }
            finally
            {
                using (var k = Registry.CurrentUser.CreateSubKey(Paths.DesktopKey))
                    if (before != null) k.SetValue("SCRNSAVE.EXE", before); else k.DeleteValue("SCRNSAVE.EXE", false);
            }
        }

        [Fact]
        public void CloseButtonClosesTheSetup()
        {
            // Both the install and uninstall dialogs must be disposed by the cancel button.
            foreach (bool uninstall in new[] { false, true })
                using (var f = new SetupForm(uninstall))
                {
                    f.Show();
                    ((System.Windows.Forms.Button)f.CancelButton).PerformClick();
                    Assert.True(f.IsDisposed);
                }
        }

        [Fact]
        public void EmbeddedScreensaverIsTheBuiltOne()
        {
            // The resource named Paths.ScrName must equal the built saver byte for byte.
            using (var s = typeof(Paths).Assembly.GetManifestResourceStream(Paths.ScrName))
            using (var m = new MemoryStream())
            {
                s.CopyTo(m);
                Assert.Equal(File.ReadAllBytes(SaverExe), m.ToArray());
            }
        }
    }
}
