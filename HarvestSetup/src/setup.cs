/*
 * Installs and removes a screensaver that is embedded in this executable as a manifest resource,
 * using two processes. The unprivileged form extracts the resource to a temporary .scr, copies its
 * own executable to a temporary path, and relaunches that copy with the runas verb, passing the
 * mode, the log path, the staged setup path and the .scr path. Main sees the /elevated- modes,
 * sends them to Admin, and returns 0, 2 or 3 as the exit code. RunElevated waits for that code and
 * turns it into success, cancellation or an exception. Per-user state changes through User only
 * after the elevated step succeeds, and both processes append to one log file.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace HarvestSetup
{
    // =================================================================
    // Installs / uninstalls Harvest Gathering:
    //
    // • The screensaver goes in as %SystemRoot%\System32\
    //   HarvestGathering.scr; the setup is copied to Program Files
    //   and Windows gets a normal uninstall entry.
    //
    // • Setup runs NON-elevated. One self-elevating re-launch copies
    //   the screensaver into System32 + Program Files, writes the
    //   uninstall entry, and exits. If you cancel the Windows prompt,
    //   the current user's screensaver setting is not touched.
    //
    // • "Make it my screensaver" writes the CURRENT USER's
    //   registry keys.
    //
    // Every step is logged to harvest_setup.log in %TEMP% with an
    // [admin] tag for the elevated step. The elevated step returns a
    // nonzero exit code on any failure.
    // =================================================================

    static class Paths
    {
        /// <summary>
        /// IsCurrent recognises the installed screensaver by the substring HarvestGathering in
        /// SCRNSAVE.EXE, not by this full file name.
        /// </summary>
        public const string ScrName = "HarvestGathering.scr";
        public const string Version = "1.0.0";

        public static string SystemScr
        {
            // Full even where the system folder is empty (Mono), so that the preview and
            // SCRNSAVE.EXE reach the copy from any working folder.
            get { return Path.GetFullPath(Path.Combine(Environment.SystemDirectory, ScrName)); }
        }
        /// <summary>
        /// Uninstall removes this whole folder through a delayed rmdir, so anything placed in it
        /// goes too.
        /// </summary>
        public static string AppDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "HarvestGatheringSaver");
            }
        }
        /// <summary>
        /// DisplayIcon and UninstallString point at this copy, so Windows launches it with
        /// /uninstall, which Main turns into the uninstall form.
        /// </summary>
        public static string AppSetup
        {
            get { return Path.Combine(AppDir, "HarvestGatheringSetup.exe"); }
        }
        /// <summary>
        /// The key lives under HKLM, so only the elevated process writes or deletes it.
        /// </summary>
        public const string UninstallKey =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\HarvestGatheringSaver";
        /// <summary>
        /// Under HKCU; its SCRNSAVE.EXE value names the screensaver Windows runs.
        /// </summary>
        public const string DesktopKey = @"Control Panel\Desktop";
        public const string SettingsKey = @"Software\HarvestGatheringSaver";
    }

    static class Log
    {
        /// <summary>
        /// It is writable because the elevated run replaces it with args[1], so both processes
        /// append to the file the unprivileged run chose, whatever temp folder the elevated account
        /// has.
        /// </summary>
        public static string FilePath = Path.Combine(Path.GetTempPath(), "harvest_setup.log");
        /// <summary>
        /// Each call opens the file, appends one timestamped line and closes it again. Every I/O
        /// error is swallowed, so logging can never abort a step.
        /// </summary>
        public static void Write(string msg)
        {
            try
            {
                File.AppendAllText(FilePath,
                    DateTime.Now.ToString("HH:mm:ss") +
                    (Program.Elevated ? " [admin] " : " ") + msg + Environment.NewLine);
            }
            catch { }
        }
    }

    // ---- Elevated work (runs as Administrator) ------------------
    static class Admin
    {
        // Copy OVER the destination without deleting it first. If the
        // copy fails (Windows may lock a .scr that is in use), move the
        // old file aside, schedule it for deletion at next boot via
        // MoveFileEx, and copy again.
        static void Replace(string src, string dst)
        {
            // Clears read-only and other attributes so the overwriting copy is not refused.
            if (File.Exists(dst))
                File.SetAttributes(dst, FileAttributes.Normal);
            try { File.Copy(src, dst, true); return; }
            catch (Exception e)
            {
                Log.Write("copy over " + dst + " failed (" +
                          e.GetType().Name + ": " + e.Message +
                          "), moving old copy aside");
            }
            // The tick suffix makes each aside name unique, so repeated reinstalls before a reboot
            // do not collide with an earlier .old- file.
            string aside = dst + ".old-" + DateTime.Now.Ticks;
            File.Move(dst, aside);
            // A null target with the delay flag queues a delete at next boot instead of a rename.
            // Queuing it needs admin rights, which this process has.
            Native.MoveFileEx(aside, null, 4 /*MOVEFILE_DELAY_UNTIL_REBOOT*/);
            // The old file no longer holds the name, so this copy goes to a free path.
            File.Copy(src, dst, true);
        }

        /// <summary>
        /// tmpScr is the .scr that DoInstall extracted, and setupExe is the staged setup copy. Main
        /// takes them from args[3] and args[2].
        /// </summary>
        public static void Install(string tmpScr, string setupExe)
        {
            string dest = Paths.SystemScr;
            Log.Write("copying " + tmpScr + " -> " + dest);
            // The screensaver is copied first. If this throws, Main logs it and returns 2 before
            // Program Files or the registry are touched.
            Replace(tmpScr, dest);

            Log.Write("copying setup -> " + Paths.AppSetup);
            Directory.CreateDirectory(Paths.AppDir);
            // Skips the copy when the running setup already is the installed one, because a file
            // cannot be copied onto itself. Full paths are compared case-insensitively, as Windows
            // treats them.
            if (!String.Equals(Path.GetFullPath(setupExe), Path.GetFullPath(Paths.AppSetup),
                              StringComparison.OrdinalIgnoreCase))
                Replace(setupExe, Paths.AppSetup);

            Log.Write("writing uninstall entry");
            // CreateSubKey opens an existing key, so a reinstall overwrites the same values
            // instead of adding a second entry.
            using (var k = Registry.LocalMachine.CreateSubKey(Paths.UninstallKey))
            {
                k.SetValue("DisplayName",     "Harvest Gathering Screensaver");
                k.SetValue("DisplayVersion",  Paths.Version);
                k.SetValue("Publisher",       "Example Publisher (publisher.example)");
                k.SetValue("URLInfoAbout",    "https://www.publisher.example/harvestgathering/");
                k.SetValue("DisplayIcon",     Paths.AppSetup);
                k.SetValue("InstallLocation", Paths.AppDir);
                // The path is quoted because Program Files contains spaces.
                k.SetValue("UninstallString", "\"" + Paths.AppSetup + "\" /uninstall");
                // These values hide Modify and Repair in the Windows app list, leaving only
                // Uninstall.
                k.SetValue("NoModify",  1, RegistryValueKind.DWord);
                k.SetValue("NoRepair",  1, RegistryValueKind.DWord);
                // EstimatedSize is read in kilobytes. It is the .scr size in KB plus a fixed 600;
                // for example, a 3,145,728-byte file gives 3072 + 600 = 3672.
                k.SetValue("EstimatedSize", (int)(new FileInfo(dest).Length / 1024 + 600),
                           RegistryValueKind.DWord);
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            }
            Log.Write("admin step done");
        }

        public static void Uninstall()
        {
            string dest = Paths.SystemScr;
            // When the file is already gone, nothing is done here, so a repeated uninstall still
            // reaches the registry cleanup.
            if (File.Exists(dest))
            {
                try { File.Delete(dest); }
                catch (Exception)
                {
                    // While some session still has it running, Windows
                    // only allows renaming it, and MoveFileEx
                    // DELAY_UNTIL_REBOOT then removes it at next boot.
                    string aside = dest + ".old-" + DateTime.Now.Ticks;
                    File.Move(dest, aside);
                    Native.MoveFileEx(aside, null, 4 /*MOVEFILE_DELAY_UNTIL_REBOOT*/);
                }
            }
            // The false argument turns a missing key into a no-op instead of an exception.
            Registry.LocalMachine.DeleteSubKeyTree(Paths.UninstallKey, false);

            // The dialog that asked for this step may run from the installed
            // setup, which Windows then only allows renaming: like the .scr,
            // it moves out of the folder and goes at next boot. A detached
            // helper removes the folder a few seconds after we exit.
            if (Directory.Exists(Paths.AppDir))
            {
                try { File.Delete(Paths.AppSetup); }
                catch (Exception)
                {
                    // This aside name is built from the folder path, not the file path, so the
                    // file lands beside the folder and survives the rmdir below until the
                    // boot-time delete.
                    string aside = Paths.AppDir + ".old-" + DateTime.Now.Ticks;
                    File.Move(Paths.AppSetup, aside);
                    Native.MoveFileEx(aside, null, 4 /*MOVEFILE_DELAY_UNTIL_REBOOT*/);
                }
                // ping -n 3 sends three pings about a second apart, giving roughly two seconds
                // before rmdir /s /q removes the folder and its contents without prompting.
                var psi = new ProcessStartInfo("cmd.exe",
                    "/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + Paths.AppDir + "\"");
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                // The helper is not waited on and outlives this process, which returns 0 right
                // after.
                Process.Start(psi);
            }
        }
    }

    // ---- Non-privileged user work -------------------------------
    static class User
    {
        /// <summary>
        /// Runs unprivileged, so it changes only the current user's settings. The timeout is passed
        /// in seconds, so the default spinner value of 5 minutes becomes 300.
        /// </summary>
        public static void MakeCurrent(string scrPath, int minutes)
        {
            // Set the idle timeout and switch the screensaver on.
            Native.SystemParametersInfo(
                Native.SPI_SETSCREENSAVETIMEOUT,
                (uint)(minutes * 60),
                IntPtr.Zero,
                Native.SPIF_UPDATE);

            // SPIF_UPDATE persists each setting and broadcasts the change. The return values of
            // both calls are ignored.
            Native.SystemParametersInfo(
                Native.SPI_SETSCREENSAVEACTIVE,
                1,
                IntPtr.Zero,
                Native.SPIF_UPDATE);

            // Record which screensaver to run
            using (var k = Registry.CurrentUser.CreateSubKey(Paths.DesktopKey))
            {
                // Stores the full path of the System32 copy, which Windows runs when the idle
                // timeout elapses.
                k.SetValue("SCRNSAVE.EXE", scrPath);
                // Reads the value back so the log shows what the registry actually holds.
                Log.Write("screensaver path now: " + k.GetValue("SCRNSAVE.EXE") +
                          ", wait " + minutes + " min");
            }
        }

        /// <summary>
        /// Any SCRNSAVE.EXE path that contains HarvestGathering, in any letter case, counts as
        /// current.
        /// </summary>
        public static bool IsCurrent()
        {
            using (var k = Registry.CurrentUser.OpenSubKey(Paths.DesktopKey))
            {
                // A missing Desktop key or a non-string value gives null, and so false.
                string v = k == null ? null : k.GetValue("SCRNSAVE.EXE") as string;
                return v != null &&
                       v.IndexOf("HarvestGathering", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        public static void Remove()
        {
            // The check keeps uninstall from clearing a different screensaver the user chose
            // later.
            if (IsCurrent())
            {
                using (var k = Registry.CurrentUser.CreateSubKey(Paths.DesktopKey))
                    k.DeleteValue("SCRNSAVE.EXE", false);
                // Turns screensaving off, because SCRNSAVE.EXE no longer names a program.
                Native.SystemParametersInfo(Native.SPI_SETSCREENSAVEACTIVE, 0, IntPtr.Zero,
                    Native.SPIF_UPDATE);
            }
            // Runs whether or not the screensaver was current. A missing key is ignored.
            Registry.CurrentUser.DeleteSubKeyTree(Paths.SettingsKey, false);
        }
    }

    // =================================================================
    class SetupForm : Form
    {
        /// <summary>
        /// Set once at construction; it decides which action the primary button runs and which
        /// controls exist.
        /// </summary>
        readonly bool uninstallMode;
        Label status;
        /// <summary>
        /// makeCurrent, wait, preview and settings exist only in install mode, so only install-mode
        /// code may use them.
        /// </summary>
        CheckBox makeCurrent;
        NumericUpDown wait;
        Button primary, preview, settings, close;

        public SetupForm(bool uninstall)
        {
            uninstallMode = uninstall;
            Text = uninstall ? "Uninstall Harvest Gathering"
                             : "Harvest Gathering Screensaver Setup";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Together with SetProcessDPIAware in Main, this lets the layout scale with the
            // screen's DPI instead of being stretched as a bitmap.
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = SystemFonts.MessageBoxFont;
            // The form sizes itself to the panel's content, and the 440-pixel MaximumSize on the
            // labels makes long text wrap.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(16);

            // Uses the executable's own icon. If extraction fails, the default form icon stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }

            var root = new TableLayoutPanel {
                ColumnCount = 1, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill
            };
            var title = new Label { Text = "Harvest Gathering",
                Font = new Font(Font.FontFamily, Font.Size * 1.8f, FontStyle.Bold), AutoSize = true };
            var blurb = new Label { AutoSize = true, MaximumSize = new Size(440,0),
                Margin = new Padding(3, 6, 3, 12),
                Text = uninstall
                    ? "This removes the Harvest Gathering screensaver from this PC."
                    : "Comic gobbling turkeys, pumpkin pies, buckled Pilgrim hats, " +
                      "pumpkins, cornucopias, acorns, flint corn and a waving Pilgrim " +
                      "and Wampanoag neighbour parading, gathering and swirling in 3D, " +
                      "with 2000-nit HDR10 glow on HDR screens.\n\n" +
                      "Setup copies the screensaver into Windows and makes it your " +
                      "screensaver. Windows will ask once for permission." };
            root.Controls.Add(title);
            root.Controls.Add(blurb);

            if (!uninstall)
            {
                makeCurrent = new CheckBox { Text = "Make it my screensaver", Checked = true,
                    AutoSize = true };
                var row = new FlowLayoutPanel { AutoSize = true,
                    Margin = new Padding(20, 2, 3, 6) };
                var lb1 = new Label { Text = "Start after", AutoSize = true,
                    Margin = new Padding(0, 6, 4, 0) };
                // The range is 1 to 120 with a default of 5, and the value reaches MakeCurrent as
                // minutes.
                wait = new NumericUpDown { Minimum = 1, Maximum = 120, Value = 5, Width = 60 };
                var lb2 = new Label { Text = "minutes of idle time", AutoSize = true,
                    Margin = new Padding(4, 6, 0, 0) };
                row.Controls.Add(lb1); row.Controls.Add(wait); row.Controls.Add(lb2);
                // Greys out the timeout row while the box is cleared, because the value is then
                // unused.
                makeCurrent.CheckedChanged += (s, e) => row.Enabled = makeCurrent.Checked;
                root.Controls.Add(makeCurrent);
                root.Controls.Add(row);
            }

            status = new Label { AutoSize = true, MaximumSize = new Size(440,0),
                Margin = new Padding(3, 8, 3, 8),
                ForeColor = Color.FromArgb(0, 110, 50) };
            root.Controls.Add(status);

            // RightToLeft flow puts the first-added Close button at the far right. The primary,
            // settings and preview buttons follow to its left in the order they are added.
            var btns = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0,8,0,0) };
            close = new Button { Text = "Close", AutoSize = true, MinimumSize = new Size(84, 0),
                DialogResult = DialogResult.Cancel };
            // Shows Reinstall when the System32 copy already exists.
            primary = new Button { Text = uninstall ? "Uninstall"
                    : (File.Exists(Paths.SystemScr) ? "Reinstall" : "Install"),
                AutoSize = true, MinimumSize = new Size(100, 0) };
            btns.Controls.Add(close);
            btns.Controls.Add(primary);
            if (!uninstall)
            {
                // Stays hidden until an install succeeds in this session.
                settings = new Button { Text = "Screen saver settings", AutoSize = true,
                    Visible = false };
                preview  = new Button { Text = "Preview", AutoSize = true, Visible = false };
                btns.Controls.Add(settings);
                btns.Controls.Add(preview);
                preview.Click += delegate {
                    // Preview the installed system copy, not whatever we were
                    // launched from (which may be a temporary file).
                    Launch(Paths.SystemScr, "/s"); };
                // Opens Control Panel straight on the screen saver page.
                settings.Click += delegate { Launch("control.exe", "desk.cpl,,@screensaver"); };
            }
            root.Controls.Add(btns);
            Controls.Add(root);

            // Enter runs the primary action, and Esc runs Close.
            AcceptButton = primary;
            CancelButton = close;
            // Close's DialogResult ends only a modal dialog, and Main runs this form modeless.
            close.Click += delegate { Close(); };
            // Both actions run on the UI thread and block it until the elevated process exits.
            primary.Click += delegate { if (uninstallMode) DoUninstall(); else DoInstall(); };
        }

        static void Launch(string file, string args)
        {
            // Any failure to start is swallowed, so a missing file cannot crash the dialog.
            try { Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }); }
            catch { }
        }

        // One elevated re-launch. Returns false if the Windows prompt
        // was cancelled; a nonzero exit code from the elevated run is
        // reported as a failure.
        bool RunElevated(string mode, string extraArgs)
        {
            // Copy the setup to a temporary file and re-launch that copy
            // elevated.
            string self = Path.Combine(Path.GetTempPath(),
                "HarvestGatheringSetup-" + Guid.NewGuid().ToString("N") + ".exe");
            // The elevated process runs from this temp copy, never from the installed copy, so an
            // uninstall can delete the installed setup. The finally block deletes the temp copy.
            File.Copy(Application.ExecutablePath, self, true);
            Log.Write("staged setup at " + self);

            // The argument order must match Main: args[0] is the mode, args[1] the log, args[2]
            // the staged setup, and args[3] the .scr, for install only. Every path is quoted so
            // spaces survive.
            string args = mode + " \"" + Log.FilePath + "\" \"" +
                          self + "\"" + extraArgs;
            var psi = new ProcessStartInfo(self, args);
            // runas only takes effect through the shell, so UseShellExecute must be true; this is
            // what raises the Windows permission prompt.
            psi.Verb = "runas";
            psi.UseShellExecute = true;
            psi.WorkingDirectory = Path.GetTempPath();
            try
            {
                Log.Write("asking for admin: " + mode);
                using (var p = Process.Start(psi))
                {
                    p.WaitForExit();
                    Log.Write("admin step exit code " + p.ExitCode);
                    // Main returns 2 on an exception and 3 on an unknown mode. Either one becomes
                    // this exception, which the caller shows in the status label.
                    if (p.ExitCode != 0)
                        throw new Exception("the admin step failed (code " +
                            p.ExitCode + "). Details are in " + Log.FilePath);
                }
                return true;
            }
            catch (Win32Exception e)
            {
                Log.Write("elevation error " + e.NativeErrorCode + ": " + e.Message);
                // Every other launch error is rethrown to the caller's catch block.
                if (e.NativeErrorCode == 1223) return false; // user cancelled
                throw;
            }
            finally { try { File.Delete(self); } catch { } }
        }

        void Busy(bool on)
        {
            UseWaitCursor = on;
            primary.Enabled = !on;
            // DoEvents paints the wait cursor and the disabled button now, before the caller
            // blocks the UI thread.
            Application.DoEvents();
        }

        void DoInstall()
        {
            Busy(true);
            // The unique name avoids clashing with leftover stages. The finally block deletes the
            // file whatever the outcome.
            string stage = Path.Combine(Path.GetTempPath(),
                "HarvestGathering-" + Guid.NewGuid().ToString("N") + ".scr");
            try
            {
                Log.Write("install from " + Application.ExecutablePath);
                var asm = Assembly.GetExecutingAssembly();
                // A missing resource gives a null stream, and CopyTo then throws, which is
                // reported as an install failure.
                using (var s = asm.GetManifestResourceStream("HarvestGathering.scr"))
                using (var f = File.Create(stage))
                    s.CopyTo(f);

                // The leading space separates the .scr path from the staged setup path on the
                // command line.
                if (!RunElevated("/elevated-install", " \"" + stage + "\""))
                {
                    status.ForeColor = Color.DarkRed;
                    status.Text = "Setup needs your permission to copy the " +
                        "screensaver into Windows. Click Install again and choose Yes.";
                    return;
                }
                // Written only after the elevated copy succeeded, so a cancelled prompt leaves the
                // user's settings unchanged.
                if (makeCurrent.Checked) User.MakeCurrent(Paths.SystemScr, (int)wait.Value);
                Log.Write("install complete");
                status.ForeColor = Color.FromArgb(0, 110, 50);
                // Chooses the plural: a wait of 1 gives "idle minute", and 5 gives "idle minutes".
                status.Text = makeCurrent.Checked
                    ? "Installed. Harvest Gathering is your screensaver and starts after " +
                      wait.Value + " idle minute" + (wait.Value == 1 ? "" : "s") +
                      ". Click Preview to see it now."
                    : "Installed. Pick \"HarvestGathering\" in Screen saver settings whenever you like.";
                primary.Text = "Reinstall";
                preview.Visible = true;
                settings.Visible = true;
            }
            catch (Exception ex)
            {
                Log.Write("install failed: " + ex);
                status.ForeColor = Color.DarkRed;
                status.Text = "Install failed: " + ex.Message +
                              "\nDetails: " + Log.FilePath;
            }
            finally
            {
                try { File.Delete(stage); } catch { }
                Busy(false);
            }
        }

        void DoUninstall()
        {
            Busy(true);
            try
            {
                Log.Write("uninstall from " + Application.ExecutablePath);
                // No extra argument is passed, so in this mode Main never reads args[3].
                if (!RunElevated("/elevated-uninstall", ""))
                {
                    status.ForeColor = Color.DarkRed;
                    status.Text = "Uninstall needs your permission to remove the " +
                        "screensaver from Windows. Click Uninstall again and choose Yes.";
                    return;
                }
                // Runs here, not in Admin, because the elevated account may be a different user
                // whose HKCU is not this user's.
                User.Remove();
                status.ForeColor = Color.FromArgb(0, 110, 50);
                status.Text = "Harvest Gathering has been removed.";
                // With everything removed there is nothing left to act on, so only Close remains.
                primary.Enabled = false;
                primary.Visible = false;
            }
            catch (Exception ex)
            {
                Log.Write("uninstall failed: " + ex);
                status.ForeColor = Color.DarkRed;
                status.Text = "Uninstall failed: " + ex.Message +
                              "\nDetails: " + Log.FilePath;
            }
            finally { Busy(false); }
        }
    }

    // =================================================================
    static class Program
    {
        /// <summary>
        /// True only in the elevated process; Log.Write adds the [admin] tag when it is set.
        /// </summary>
        public static bool Elevated = false;

        [STAThread]
        static int Main(string[] args)
        {
            // The mode is matched case-insensitively, and no arguments means install mode.
            string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";

            if (mode.StartsWith("/elevated-"))
            {
                Elevated = true;
                // Points logging at the unprivileged run's file before the first Write.
                if (args.Length > 1) Log.FilePath = args[1];
                try
                {
                    Log.Write("started " + mode);
                    // Missing arguments throw here and are turned into exit code 2 below.
                    if (mode == "/elevated-install") Admin.Install(args[3], args[2]);
                    else if (mode == "/elevated-uninstall") Admin.Uninstall();
                    else return 3;
                    return 0;
                }
                catch (Exception ex)
                {
                    Log.Write("FAILED: " + ex);
                    return 2;
                }
            }

            // Must come before any window is created. If the call is unavailable, the error is
            // ignored.
            try { Native.SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            // Run blocks until the form closes. In UI mode the exit code is always 0.
            Application.Run(new SetupForm(mode == "/uninstall"));
            return 0;
        }
    }

    static class Native
    {
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
        public static extern bool SystemParametersInfo(
            uint action, uint param, IntPtr pv, uint winIni);

        public const uint SPI_SETSCREENSAVEACTIVE  = 0x0011; // 17
        public const uint SPI_SETSCREENSAVETIMEOUT = 0x000F; // 15
        /// <summary>
        /// SPIF_UPDATEINIFILE | SPIF_SENDCHANGE: saves the change to the user profile and
        /// broadcasts it to running programs.
        /// </summary>
        public const uint SPIF_UPDATE = 0x0001 | 0x0002;

        [DllImport("user32.dll")]
        public static extern bool SetProcessDPIAware();

        /// <summary>
        /// Declared Unicode so file paths pass intact. No SetLastError is requested, so a failure
        /// shows only as a false return.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern bool MoveFileEx(string from, string to, int flags);
    }
}
