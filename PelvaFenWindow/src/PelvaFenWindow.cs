/*
 * Hosts a web portal inside a WinForms window through a WebView2 control, under a toolbar with
 * buttons for the home page, the channel list and going back. The browser is set up only after the
 * form is first shown. InitializeBrowser creates a WebView2 environment with a per-user profile
 * folder and filters navigation. It then reveals the browser, loads the home page and starts an
 * update check. Pages load in the control only for https addresses on three listed hosts, and
 * other addresses go to the system shell through OpenLink. Fullscreen requests from the page
 * switch the form between a borderless, screen-sized window and its saved layout.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class PelvaFenWindow : Form
{
    private const string Home = "https://www.tunes-portal.example/";
    private const string Channels = "https://www.tunes-portal.example/tv/canales.html";

    /// <summary>
    /// Hidden until the WebView2 core is ready, with the status label standing in its place.
    /// </summary>
    private readonly WebView2 browser = new WebView2 { Dock = DockStyle.Fill };
    private readonly Label status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
    private FlowLayoutPanel windowToolbar;
    /// <summary>
    /// Border, state and bounds saved when entering page fullscreen and put back on exit.
    /// </summary>
    private FormBorderStyle priorBorder;
    private FormWindowState priorWindowState;
    private Rectangle priorBounds;
    /// <summary>
    /// Mirrors the last fullscreen state seen, so a repeated event with no change is ignored.
    /// </summary>
    private bool browserFullscreen;

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new PelvaFenWindow());
    }

    private PelvaFenWindow()
    {
        Text = "PelvaFen Música";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Size = new Size(1180, 820);
        MinimumSize = new Size(570, 460);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(23, 18, 15);
        ForeColor = Color.FromArgb(251, 239, 223);

        windowToolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 54,
            Padding = new Padding(8, 5, 8, 4)
        };
        windowToolbar.Controls.AddRange(new Control[]
        {
            Button("PelvaFen Música", delegate { Navigate(Home); }),
            Button("TV en vivo", delegate { Navigate(Channels); }),
            Button("← Atrás", delegate { if (browser.CanGoBack) browser.GoBack(); })
        });

        status.Text = "Cargando PelvaFen Música…";
        browser.Visible = false;
        Controls.Add(browser);
        Controls.Add(status);
        // The toolbar is added last so docking gives it the top edge before the two Fill controls
        // take the remaining area.
        Controls.Add(windowToolbar);
        // Setup waits until the window has been shown, then runs asynchronously on the UI thread.
        Shown += InitializeBrowser;
    }

    private static Button Button(string title, Action click)
    {
        var result = new Button
        {
            Text = title,
            AutoSize = true,
            Height = 34,
            FlatStyle = FlatStyle.Flat,
            Padding = new Padding(8, 0, 8, 0),
            ForeColor = Color.FromArgb(251, 239, 223),
            BackColor = Color.FromArgb(57, 41, 31)
        };
        // Wraps the parameterless Action so it matches the Click event signature.
        result.Click += delegate { click(); };
        return result;
    }

    private async void InitializeBrowser(object sender, EventArgs args)
    {
        try
        {
            // The user data folder sits under LocalApplicationData, so cookies and site storage
            // persist between runs for each Windows user.
            string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelvaFen Musica", "Perfil");
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile);
            await browser.EnsureCoreWebView2Async(environment);
            CoreWebView2 view = browser.CoreWebView2;
            view.Settings.UserAgent += " PelvaFenWindows/1";
            view.ContainsFullScreenElementChanged += OnFullscreenChanged;
            view.Settings.AreHostObjectsAllowed = false;
            view.Settings.IsWebMessageEnabled = false;
            // Marking the request handled stops WebView2 from opening its own popup window;
            // on-site links load in this view instead.
            view.NewWindowRequested += delegate(object origin, CoreWebView2NewWindowRequestedEventArgs e) {
                e.Handled = true;
                if (IsSite(e.Uri)) Navigate(e.Uri); else OpenLink(e.Uri);
            };
            // Off-site navigations are cancelled here and handed to the default handler for that
            // scheme.
            view.NavigationStarting += delegate(object origin, CoreWebView2NavigationStartingEventArgs e) {
                if (!IsSite(e.Uri)) { e.Cancel = true; OpenLink(e.Uri); }
            };
            status.Visible = false;
            browser.Visible = true;
            Navigate(Home);
            // Runs only after the core exists, so a failed setup skips the update check.
            CheckForUpdate();
        }
        catch (Exception)
        {
            // The form may have been closed while the awaits were pending, so no dialog is shown
            // on a disposed form.
            if (!IsDisposed)
            {
                status.Text = "PelvaFen Música necesita Microsoft Edge WebView2.\nPodés abrir la web mientras tanto.";
                MessageBox.Show(this, "Instalá Microsoft Edge WebView2 para usar la aplicación. Los botones de arriba pueden abrir PelvaFen en el navegador.", "PelvaFen Música", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }

    private void OnFullscreenChanged(object sender, object args)
    {
        bool fullscreen = browser.CoreWebView2.ContainsFullScreenElement;
        if (fullscreen == browserFullscreen) return;
        browserFullscreen = fullscreen;
        if (fullscreen)
        {
            priorBorder = FormBorderStyle;
            priorWindowState = WindowState;
            // When maximized or minimized, Bounds is not the normal-size rectangle, so
            // RestoreBounds is saved instead.
            priorBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            windowToolbar.Hide();
            // A maximized form ignores new Bounds, so it is set to Normal before being sized to
            // the whole screen.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            Bounds = Screen.FromControl(this).Bounds;
        }
        else
        {
            // Border and bounds are restored before the state, so a window that was maximized
            // re-maximizes from its saved normal size.
            FormBorderStyle = priorBorder;
            Bounds = priorBounds;
            WindowState = priorWindowState;
            windowToolbar.Show();
        }
    }

    private async void CheckForUpdate()
    {
        try
        {
            using (var client = new System.Net.WebClient())
            {
                string text = await client.DownloadStringTaskAsync("https://www.tunes-portal.example/descargas/windows.json");
                System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(text, "\\x22version\\x22\\s*:\\s*\\x22([0-9.]+)\\x22");
                Version latest;
                // Offers a download only for a version above 1.21; for example, "1.22.3" passes,
                // and ToString(2) makes the file name end in "1.22.exe".
                if (match.Success && Version.TryParse(match.Groups[1].Value, out latest) && latest > new Version(1, 21) && !IsDisposed &&
                    MessageBox.Show(this, "Hay una versión nueva. ¿Querés descargarla?", Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK)
                    OpenLink("https://www.tunes-portal.example/descargas/player-windows-" + latest.ToString(2) + ".exe");
            }
        }
        catch (System.Net.WebException) { }
    }

    private void Navigate(string url)
    {
        // Before the core exists, or after setup failed, the address opens in the system browser
        // instead.
        if (browser.CoreWebView2 != null) browser.CoreWebView2.Navigate(url);
        else OpenLink(url);
    }

    private static bool IsSite(string address)
    {
        Uri url;
        // Requires an absolute https address whose host exactly matches one of three names; a
        // different port or scheme still counts only if these hold.
        return Uri.TryCreate(address, UriKind.Absolute, out url) && url.Scheme == "https" &&
            (url.Host == "www.tunes-portal.example" || url.Host == "tunes-portal.example" || url.Host == "web.tunes-portal.example");
    }

    private static void OpenLink(string address)
    {
        Uri url;
        // Anything that is not an absolute https or mailto URI is dropped silently.
        if (!Uri.TryCreate(address, UriKind.Absolute, out url) || (url.Scheme != "https" && url.Scheme != "mailto")) return;
        // UseShellExecute lets Windows pick the registered handler, such as the default browser or
        // mail client.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { MessageBox.Show("Windows no pudo abrir el enlace."); }
    }
}
