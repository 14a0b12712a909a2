/*
 * Stand-in for the Microsoft Edge WebView2 runtime (WebView2Loader.dll, COM and the Edge engine), which
 * exists only on Windows. It holds only the members Kasaysayan uses. It shows a page's text in a
 * LinkLabel, each <a href> as a link, and runs no script or style.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly LinkLabel page = new LinkLabel { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.White };

        public WebView2()
        {
            Controls.Add(page);
            // Keys pressed on the page reach this control, as with the real one.
            page.KeyDown += delegate(object s, KeyEventArgs e) { OnKeyDown(e); };
        }

        /// <summary>
        /// Only stored: the stub's page stays white, while the real control paints this color
        /// behind its pages.
        /// </summary>
        public System.Drawing.Color DefaultBackgroundColor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment argument is ignored and the task is already complete, while the real
        /// control starts the browser process before it completes.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(page);
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2Environment
    {
        // A browser folder that does not exist, given or named by the runtime's own environment
        // variable, stands for a missing runtime. As with the real one, the caller goes on later.
        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            await Task.Yield();
            string browser = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (browser != null && !Directory.Exists(browser)) throw new WebView2RuntimeNotFoundException();
            // A null user data folder throws here, while the real runtime then picks a default
            // folder beside the program.
            Directory.CreateDirectory(userDataFolder);
            return new CoreWebView2Environment();
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        const RegexOptions Loose = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        readonly LinkLabel page;
        string host, folder, address;

        internal CoreWebView2(LinkLabel page)
        {
            this.page = page;
            page.LinkClicked += delegate(object s, LinkLabelLinkClickedEventArgs e)
            {
                string tag = (string)e.Link.LinkData;
                string url = new Uri(new Uri(address), Regex.Match(tag, "href=\"([^\"]*)", Loose).Groups[1].Value).AbsoluteUri;
                // A new-window request that no handler marks Handled opens nothing in this stub,
                // while the real control opens it in a popup window.
                if (!tag.Contains("_blank")) Navigate(url);
                else NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = url });
            };
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            host = hostName;
            folder = folderPath;
        }

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            address = uri;
            var target = new Uri(uri);
            string file = target.Host == host ? Path.Combine(folder, Uri.UnescapeDataString(target.AbsolutePath.TrimStart('/'))) : "";
            string html = File.Exists(file) ? File.ReadAllText(file) : "Not found: " + uri;
            html = Regex.Replace(html, "<(title|script|style)\\b.*?</\\1>", "", Loose);
            var text = new StringBuilder();
            var links = new List<LinkLabel.Link>();
            foreach (Match part in Regex.Matches(html, "<a\\s([^>]*href[^>]*)>(.*?)</a>|<[^>]*>|[^<]+", Loose))
            {
                string shown = WebUtility.HtmlDecode(Regex.Replace(part.Groups[1].Success ? part.Groups[2].Value : part.Value, "<[^>]*>|\\s+", " "));
                if (part.Groups[1].Success) links.Add(new LinkLabel.Link(text.Length, shown.Length, part.Groups[1].Value));
                text.Append(shown);
            }
            page.Text = text.ToString();
            page.Links.Clear();
            foreach (LinkLabel.Link link in links) page.Links.Add(link);
        }
    }
}
