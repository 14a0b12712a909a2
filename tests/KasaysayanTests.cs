/*
 * Drives the private Kasaysayan form through reflection against the WebView2 stub. Make builds the
 * form with its non-public constructor, and Started shows it and pumps messages. View and Page
 * reach the stub control and its link label, which Browse fills with a page and Click clicks.
 * Answer runs the message loop while a timer closes the program's message box. Tests that set
 * environment variables clear them in finally blocks.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// The program's class and members are private: the tests reach them by reflection, make the form
// with its own constructor and let Load run Start, as Main does.
public class KasaysayanTests
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    /// <summary>
    /// Looks up the type Kasaysayan in the assembly Kasaysayan; if it cannot be found this is null
    /// and every helper below fails.
    /// </summary>
    static readonly Type Program = Type.GetType("Kasaysayan, Kasaysayan");

    /// <summary>
    /// Invokes a static method with no target; anything the method throws comes back wrapped in a
    /// TargetInvocationException, which the last test relies on.
    /// </summary>
    static object Call(string name, params object[] args) => Program.GetMethod(name, Any).Invoke(null, args);
    static Form Make() => (Form)Activator.CreateInstance(Program, true);
    static WebView2 View(Form form) => (WebView2)Program.GetField("view", Any).GetValue(form);
    static LinkLabel Page(Form form) => (LinkLabel)View(form).Controls[0];

    static Form Started()
    {
        // With this context, work that continues after an await during start-up is posted to this
        // thread's message queue, where DoEvents can run it.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Form form = Make();
        form.Show();
        Application.DoEvents();
        return form;
    }

    // Under the test runner the program's own folder is the runner's, so the start test runs this
    // assembly as a program beside the game folder, and this prints what the window shows.
    static void Main()
    {
        Form form = Started();
        CoreWebView2Settings set = View(form).CoreWebView2.Settings;
        // Prints title, page text and whether any of the five settings is still on, so the start
        // test expects False.
        Console.Write(form.Text + "|" + Page(form).Text.Trim() + "|" + (set.AreDefaultContextMenusEnabled ||
            set.AreBrowserAcceleratorKeysEnabled || set.AreDevToolsEnabled || set.IsStatusBarEnabled || set.IsZoomControlEnabled));
    }

    // Shows a page of the test's own in the started window.
    static void Browse(Form form, string html)
    {
        string folder = Path.Combine(Path.GetTempPath(), "kasaysayan-tests");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "page.html"), html);
        CoreWebView2 page = View(form).CoreWebView2;
        page.SetVirtualHostNameToFolderMapping("kasaysayan.example", folder, CoreWebView2HostResourceAccessKind.Allow);
        page.Navigate("https://kasaysayan.example/page.html");
    }

    /// <summary>
    /// Calls the protected OnLinkClicked, which raises LinkClicked as a real click would; index 0
    /// is the first link on the page.
    /// </summary>
    static void Click(Form form, int link) =>
        typeof(LinkLabel).GetMethod("OnLinkClicked", Any).Invoke(Page(form), new object[] { new LinkLabelLinkClickedEventArgs(Page(form).Links[link]) });

    // Runs the window as Main does, answers its message box and returns the box's text.
    static string Answer(DialogResult answer)
    {
        string text = null;
        Form form = Make();
        // Ticks on this thread every 200 ms while messages are pumped, so it also fires while the
        // message box is open.
        var timer = new System.Windows.Forms.Timer { Interval = 200, Enabled = true };
        timer.Tick += delegate
        {
            foreach (Form box in Application.OpenForms)
                if (box.GetType().Name == "MessageBoxForm")
                {
                    // Finds the box by its type name and reads its text from a private field,
                    // which ties this helper to Mono's Windows Forms.
                    text = (string)box.GetType().GetField("msgbox_text", Any).GetValue(box);
                    box.DialogResult = answer;
                    break;
                }
        };
        Application.Run(form);
        timer.Dispose();
        // Run returns only once the form closes; a disposed form shows the program closed its own
        // window after the box.
        Assert.True(form.IsDisposed);
        return text;
    }

    [Fact]
    public void StartShowsTheGameWithTheBrowserSettingsOff()
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tests.exe");
        var run = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        Assert.Equal("Kasaysayan|Kasaysayan|False", run.StandardOutput.ReadToEnd());
        Assert.True(Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KasaysayanData")));
    }

    [Fact]
    public void SecondCopyExitsWithoutAWindow()
    {
        bool first;
        // Holding a mutex of this name first makes the program's Main find another copy already
        // running.
        using (new Mutex(true, "ph.kasaysayan.game", out first))
        {
            Call("Main");
            Assert.Empty(Application.OpenForms);
        }
    }

    [Fact]
    public void F11GoesFullScreenAndBackToTheEarlierState()
    {
        using (Form form = Make())
        {
            form.WindowState = FormWindowState.Maximized;
            MethodInfo keyDown = typeof(Control).GetMethod("OnKeyDown", Any);
            // The key goes to the page label, which the stub passes on to the view's OnKeyDown.
            keyDown.Invoke(Page(form), new object[] { new KeyEventArgs(Keys.F11) });
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
            Assert.Equal(FormWindowState.Maximized, form.WindowState);
            keyDown.Invoke(Page(form), new object[] { new KeyEventArgs(Keys.F11) });
            Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
            Assert.Equal(FormWindowState.Maximized, form.WindowState);
        }
    }

    /// <summary>
    /// Both links leave the site; only the second has target _blank, so clicking it raises
    /// NewWindowRequested instead of navigating.
    /// </summary>
    const string Links = "<a href=\"http://elsewhere.example/\">in</a> <a target=\"_blank\" href=\"http://elsewhere.example/\">out</a>";

    [Fact]
    public void OffSiteLinkIsCancelledInTheWindow()
    {
        using (Form form = Started())
        {
            Browse(form, Links);
            string shown = Page(form).Text;
            string cancelled = null;
            // Added after the program's handler, so it runs second and sees whatever Cancel the
            // program set.
            View(form).CoreWebView2.NavigationStarting += (s, e) => cancelled = e.Cancel ? e.Uri : null;
            Click(form, 0);
            Assert.Equal("http://elsewhere.example/", cancelled);
            Assert.Equal(shown, Page(form).Text);
        }
    }

    [Fact]
    public void NewWindowRequestIsHandled()
    {
        using (Form form = Started())
        {
            Browse(form, Links);
            string handled = null;
            View(form).CoreWebView2.NewWindowRequested += (s, e) => handled = e.Handled ? e.Uri : null;
            Click(form, 1);
            Assert.Equal("http://elsewhere.example/", handled);
        }
    }

    [Fact]
    public void MissingWebView2OffersTheDownloadAndCloses()
    {
        // A folder that does not exist makes the stub's CreateAsync throw
        // WebView2RuntimeNotFoundException; No declines the offer in the box.
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", "/nonexistent");
        try { Assert.StartsWith("Kasaysayan needs Microsoft Edge WebView2", Answer(DialogResult.No)); }
        finally { Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null); }
    }

    [Fact]
    public void DataFolderThatCannotBeMadeEndsStart()
    {
        string file = Path.GetTempFileName();
        // A data home that is a file leaves no folder that can be made beneath it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", file);
        try { Assert.StartsWith("Kasaysayan could not start.\n\n", Answer(DialogResult.OK)); }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", null); }
    }

    [Fact]
    public void FitScalesTruncatesAndCaps()
    {
        // 1280×1.5 is 1920 and 800×1.5 is 1200, capped to 1040; 1101×0.999 is 1099.899 and
        // 641×0.999 is 640.359, cut to 1099 and 640 rather than rounded.
        Assert.Equal(new Size(1920, 1040), Call("Fit", 1280, 800, 1.5, new Size(1920, 1040)));
        Assert.Equal(new Size(1099, 640), Call("Fit", 1101, 641, 0.999, new Size(3000, 640)));
    }

    [Fact]
    public void OnlyHttpsAddressesGoToTheShell()
    {
        // The http and mailto addresses return without raising, unlike the https one below.
        Call("OpenOutside", "http://elsewhere.example/");
        Call("OpenOutside", "mailto:someone@elsewhere.example");
        // Mono's shell hand-off fails (see JOBS.md), which shows the address reached it.
        var handedOn = Assert.Throws<TargetInvocationException>(() => Call("OpenOutside", "https://elsewhere.example/"));
        Assert.IsType<Win32Exception>(handedOn.InnerException);
    }
}
