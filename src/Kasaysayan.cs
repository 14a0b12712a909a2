/*
 * Runs the game in a single window and lets only one copy of the program run at a time. Main holds
 * a named mutex for the program's whole run; a later copy instead brings the running window
 * forward and exits. The constructor sizes the window and hooks up F11, then leaves WebView2 setup
 * to Start, which runs on Load. Start creates the browser data folder, turns off browser features
 * and maps the host name to the game folder. It sends off-site links to OpenOutside, or offers the
 * WebView2 download and closes if WebView2 is missing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// The whole game, in one window: HTML, CSS, JavaScript and audio files in the
// "game" folder beside this program. Microsoft Edge WebView2, a free part of
// Windows 10/11, draws them. No game server is ever contacted.
//
//  * https://kasaysayan.example/… is served from that folder. `Host` is a
//    made-up name, not a real site.
//  * Links to other websites open in the default browser.
//  * F11 toggles full screen. Opening a second copy raises the first.

class Kasaysayan : Form
{
    const string Host = "kasaysayan.example";
    const string Home = "https://" + Host + "/index.html";
    const string GetWebView2 = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    readonly WebView2 view = new WebView2
    {
        Dock = DockStyle.Fill,
        // Show dark instead of white while the game file loads.
        DefaultBackgroundColor = System.Drawing.Color.FromArgb(27, 31, 27)
    };
    /// <summary>
    /// Holds the window state from just before entering full screen, so that leaving full screen
    /// can restore it; it is set only on entry.
    /// </summary>
    FormWindowState before;

    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr window, int how);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);

    Kasaysayan()
    {
        Text = "Kasaysayan";
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        BackColor = view.DefaultBackgroundColor;
        StartPosition = FormStartPosition.CenterScreen;

        // Sizes are scaled by the display's DPI and kept within the
        // primary screen's working area.
        System.Drawing.Size screen = Screen.PrimaryScreen.WorkingArea.Size;
        double scale;
        // DpiX is measured on the whole desktop; at 144 DPI the scale is 1.5, so the 1100x640
        // minimum becomes 1650x960 before Fit clips it.
        using (var gauge = System.Drawing.Graphics.FromHwnd(IntPtr.Zero)) scale = gauge.DpiX / 96;
        MinimumSize = Fit(1100, 640, scale, screen);
        Size = Fit(1280, 800, scale, screen);

        Controls.Add(view);
        view.KeyDown += delegate(object s, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F11) { e.Handled = true; ToggleFullScreen(); }
        };
        Load += Start;
    }

    /// <summary>
    /// Scales the size, truncates it to whole pixels and caps each side at the screen's; for
    /// example, 1280x800 at 1.5 on a 1920x1040 working area gives 1920x1040.
    /// </summary>
    static System.Drawing.Size Fit(int width, int height, double scale, System.Drawing.Size screen)
    {
        return new System.Drawing.Size(
            Math.Min((int)(width * scale), screen.Width),
            Math.Min((int)(height * scale), screen.Height));
    }

    async void Start(object sender, EventArgs args)
    {
        try
        {
            // The browser data, including the saved game, goes in ordinary
            // Windows app storage. Do not write beside the game files, because
            // that folder may be read-only.
            string data = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "KasaysayanData");
            CoreWebView2Environment environment =
                await CoreWebView2Environment.CreateAsync(null, data);
            // view.CoreWebView2 can only be used once this await has finished.
            await view.EnsureCoreWebView2Async(environment);
            CoreWebView2 page = view.CoreWebView2;

            // A game, not a browser: no right-click menu, no browser keys such
            // as F5 reload, no developer tools, status bar or zoom.
            page.Settings.AreDefaultContextMenusEnabled = false;
            page.Settings.AreBrowserAcceleratorKeysEnabled = false;
            page.Settings.AreDevToolsEnabled = false;
            page.Settings.IsStatusBarEnabled = false;
            page.Settings.IsZoomControlEnabled = false;

            // The game's folder appears as if it were a website. No Internet is
            // used to fetch the game.
            page.SetVirtualHostNameToFolderMapping(Host,
                Path.Combine(Application.StartupPath, "game"),
                CoreWebView2HostResourceAccessKind.Allow);

            // Other sites open in the default browser, not inside the game.
            page.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
            {
                if (!e.Uri.StartsWith("https://" + Host + "/")) { e.Cancel = true; OpenOutside(e.Uri); }
            };
            page.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e)
            {
                // Marking the request handled stops WebView2 from opening a popup window of its
                // own.
                e.Handled = true; OpenOutside(e.Uri);
            };

            page.Navigate(Home);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            if (MessageBox.Show(
                    "Kasaysayan needs Microsoft Edge WebView2, a free part of Windows that is missing on this PC.\n\n" +
                    "Open Microsoft's download page now?", Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
                OpenOutside(GetWebView2);
            // The window closes whatever the answer, since without WebView2 it cannot show the
            // game.
            Close();
        }
        catch (Exception problem)
        {
            MessageBox.Show("Kasaysayan could not start.\n\n" + problem.Message, Text);
            Close();
        }
    }

    static void OpenOutside(string url)
    {
        // Only https addresses go to the shell, which opens them in the default browser; any other
        // address is silently ignored.
        if (url.StartsWith("https://")) Process.Start(url);
    }

    void ToggleFullScreen()
    {
        if (FormBorderStyle != FormBorderStyle.None)
        {
            // Go full screen over the whole desktop, not just this window.
            before = WindowState;
            // Passing through Normal makes the later Maximized an actual change, so the borderless
            // window is maximized again.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
        }
        else
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            // Putting the border back before the saved state lets a window that was maximized
            // maximize again with its frame.
            WindowState = before;
        }
    }

    [STAThread]
    static void Main()
    {
        bool first;
        // first is true only when this call created the mutex; this process then owns it until the
        // using block ends with Main.
        using (var once = new Mutex(true, "ph.kasaysayan.game", out first))
        {
            if (!first)
            {
                // The current process also matches by name, but the Zero check skips it because
                // its window does not exist yet; 9 is the Win32 SW_RESTORE command, used on
                // minimized windows.
                foreach (Process copy in Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName))
                {
                    if (copy.MainWindowHandle == IntPtr.Zero) continue;
                    if (IsIconic(copy.MainWindowHandle)) ShowWindow(copy.MainWindowHandle, 9);
                    SetForegroundWindow(copy.MainWindowHandle);
                }
                return;
            }
            Application.EnableVisualStyles();
            Application.Run(new Kasaysayan());
        }
    }
}
