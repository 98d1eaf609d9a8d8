using System;
using System.Windows.Forms;

namespace HarvestSaver
{
    internal static class Program
    {
        /// <summary>
        /// Windows starts a screensaver with /s to run it, /p &lt;hwnd&gt; to preview it inside the
        /// Screen Saver Settings page, and /c (or nothing) to configure it.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // DPI awareness first, so the window covers real pixels; a Windows without these
            // calls just runs scaled.
            try
            {
                if (!Win.SetProcessDpiAwarenessContext(new IntPtr(-4))) Win.SetProcessDPIAware();
            }
            catch
            {
                try { Win.SetProcessDPIAware(); } catch { }
            }
            IntPtr parent;
            char mode = Mode(args, out parent);
            Application.EnableVisualStyles();
            if (mode == 'c') new ConfigForm(Settings.Load()).ShowDialog();
            else if (mode == 's') Application.Run(new SaverForm(parent, Settings.Load()));
            else if (parent != IntPtr.Zero)
            {
                // The preview's loop has no main form: its window can go with the host's before
                // it closes, and the saver ends the loop itself.
                new SaverForm(parent, Settings.Load()).Show();
                Application.Run();
            }
        }

        /// <summary>
        /// 's', 'p' with the preview window in parent, or 'c'. Windows may write the switch in
        /// either case, with / or -, and the handle after a colon or as the next argument.
        /// </summary>
        internal static char Mode(string[] args, out IntPtr parent)
        {
            parent = IntPtr.Zero;
            if (args.Length == 0 || args[0].Length < 2 || (args[0][0] != '/' && args[0][0] != '-')) return 'c';
            char m = char.ToLowerInvariant(args[0][1]);
            if (m == 's') return 's';
            if (m != 'p') return 'c';
            string h = args[0].Length > 3 && args[0][2] == ':' ? args[0].Substring(3) : args.Length > 1 ? args[1] : "";
            long v;
            if (long.TryParse(h, out v)) parent = new IntPtr(v);
            return 'p';
        }
    }
}
