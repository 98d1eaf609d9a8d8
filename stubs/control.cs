// The control.exe stand-in: not Windows' Control Panel, only the Screen Saver Settings page that
// `control.exe desk.cpl,,@screensaver` opens. Its preview panel runs the current user's
// screensaver (SCRNSAVE.EXE under Control Panel\Desktop) with /p <the panel's handle>, and its
// Settings button runs it with /c. stubs/install builds it with mcs.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class ControlPanel
{
    private static string Saver()
    {
        using (var k = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop"))
            return k == null ? null : k.GetValue("SCRNSAVE.EXE") as string;
    }

    private static void Run(string args)
    {
        string scr = Saver();
        if (!string.IsNullOrEmpty(scr)) Process.Start(new ProcessStartInfo(scr, args) { UseShellExecute = false });
    }

    [STAThread]
    private static void Main()
    {
        var form = new Form { Text = "Screen Saver Settings", ClientSize = new Size(360, 290), FormBorderStyle = FormBorderStyle.FixedDialog };
        var preview = new Panel { Bounds = new Rectangle(20, 20, 320, 200), BackColor = Color.Black };
        var name = new Label { Text = Saver() ?? "(None)", Bounds = new Rectangle(20, 240, 220, 24) };
        var settings = new Button { Text = "Settings...", Bounds = new Rectangle(250, 236, 90, 28) };
        settings.Click += delegate { Run("/c"); };
        form.Controls.AddRange(new Control[] { preview, name, settings });
        form.Shown += delegate { Run("/p " + preview.Handle); };
        Application.Run(form);
    }
}
