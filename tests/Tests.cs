/*
 * Drives the PelvaFen Música window and its installer through reflection, with xUnit tests that
 * run on one shared STA thread that stands in for the app's message loop. Requests under the
 * site's descargas/ path are answered from a local JSON file, so each test controls what the
 * update check reads. Message boxes are closed by a timer, and their text is recorded in shown, so
 * tests can assert on the dialogs in the order they appeared. Each test runs through Ui, which
 * disposes every open form afterwards so the next test starts with no windows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public sealed class Tests : IWebRequestCreate
{
    private const string Home = "https://www.tunes-portal.example/";
    private const string NoLink = "Windows no pudo abrir el enlace.";
    /// <summary>
    /// A fresh folder per run holds the profile, install and served files, so leftovers from
    /// earlier runs can't affect the assertions.
    /// </summary>
    private static readonly string Data = Path.Combine(Path.GetTempPath(), "pelvafen-tests-" + Guid.NewGuid());
    private static string served;
    private static readonly Type Window = Assembly.Load("PelvaFen Musica").GetType("PelvaFenWindow");
    private static readonly Type Installer = Assembly.Load("Instalar").GetType("Instalar");
    private static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
    private readonly List<string> shown = new List<string>();
    private DialogResult answer = DialogResult.OK;

    static Tests()
    {
        Directory.CreateDirectory(Data);
        // This is set before any window is made, so the app's data folders land under Data, as the
        // Perfil and Aplicacion path checks expect.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        // The update check's windows.json is served from the file that Serve wrote last.
        WebRequest.RegisterPrefix(Home + "descargas/", new Tests());
        // One thread runs every window, as Application.Run would.
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // The loop never ends, because GetConsumingEnumerable blocks for the next test;
            // IsBackground lets the test process exit anyway.
            foreach (Action test in Queue.GetConsumingEnumerable()) test();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public Tests()
    {
        // xUnit builds a new instance per test, so each test starts by serving version 1.21, which
        // the last test shows draws no prompt.
        Serve("{\"version\": \"1.21\"}");
    }

    public WebRequest Create(Uri uri)
    {
        // Whatever URI under descargas/ is asked for, the answer is a file request for the path
        // last written by Serve.
        return WebRequest.Create(new Uri(served));
    }

    // A new file each time, as a check still reading the last one keeps it from being written.
    private static void Serve(string json)
    {
        served = Path.Combine(Data, Guid.NewGuid() + ".json");
        File.WriteAllText(served, json);
    }

    // Runs the test on the windows' thread, answering each message box and keeping its text in shown.
    private void Ui(Action test)
    {
        ExceptionDispatchInfo failure = null;
        var done = new ManualResetEventSlim();
        Queue.Add(() =>
        {
            // The timer only fires while this thread pumps messages, that is, inside a message
            // box's modal loop or during Until's DoEvents.
            var timer = new System.Windows.Forms.Timer { Interval = 20, Enabled = true };
            timer.Tick += delegate
            {
                // MessageBoxForm and msgbox_text are the private names of the message box form
                // used on this runtime; skipping forms that already have a result keeps each box
                // from being recorded twice.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.DialogResult == DialogResult.None).ToList())
                {
                    shown.Add(Field<string>(box, "msgbox_text"));
                    // Setting DialogResult ends the modal loop, so the code that showed the box
                    // continues with this answer.
                    box.DialogResult = answer;
                }
            };
            try { test(); }
            catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); }
            timer.Dispose();
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
            done.Set();
        });
        // If the test hangs, for example on a message box that is never found, this fails after a
        // minute instead of blocking the run.
        Assert.True(done.Wait(TimeSpan.FromMinutes(1)));
        failure?.Throw();
    }

    private static void Until(Func<bool> done, double seconds = 20)
    {
        // This pumps messages every 10 ms until the condition holds or the time runs out; it never
        // fails by itself, so a timeout shows up in the assertion that follows.
        for (DateTime end = DateTime.Now.AddSeconds(seconds); !done() && DateTime.Now < end; Thread.Sleep(10)) Application.DoEvents();
    }

    private static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    private static object Call(Type type, string name, params object[] args)
    {
        return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }

    private static Form Show()
    {
        // The true argument allows a non-public constructor.
        var form = (Form)Activator.CreateInstance(Window, true);
        form.Show();
        return form;
    }

    private static CoreWebView2 Ready(Form form)
    {
        var browser = Field<WebView2>(form, "browser");
        // The browser becomes visible only after WebView2 setup finishes, so CoreWebView2 is ready
        // on return.
        Until(() => browser.Visible);
        return browser.CoreWebView2;
    }

    private static void Click(Form form, string title)
    {
        // Single throws if no toolbar button, or more than one, has this text.
        Field<FlowLayoutPanel>(form, "windowToolbar").Controls.OfType<Button>().Single(button => button.Text == title).PerformClick();
    }

    [Fact]
    public void StartOpensTheHomePageWithItsSettings() => Ui(() =>
    {
        var form = (Form)Activator.CreateInstance(Window, true);
        var status = Field<Label>(form, "status");
        string loading = null;
        // This reads the label at the moment the form first appears, before WebView2 is ready,
        // when the loading text must be visible.
        form.Shown += delegate { loading = status.Visible ? status.Text : null; };
        form.Show();
        Assert.Equal("Cargando PelvaFen Música…", loading);
        CoreWebView2 view = Ready(form);
        Assert.False(status.Visible);
        Assert.True(Directory.Exists(Path.Combine(Data, "PelvaFen Musica", "Perfil")));
        Assert.EndsWith(" PelvaFenWindows/1", view.Settings.UserAgent);
        Assert.False(view.Settings.AreHostObjectsAllowed || view.Settings.IsWebMessageEnabled);
        Assert.Equal(Home, view.Source);
    });

    [Fact]
    public void ToolbarGoesToChannelsHomeAndBack() => Ui(() =>
    {
        Form form = Show();
        CoreWebView2 view = Ready(form);
        Click(form, "TV en vivo");
        Assert.Equal(Home + "tv/canales.html", view.Source);
        Click(form, "PelvaFen Música");
        Assert.Equal(Home, view.Source);
        Click(form, "← Atrás");
        Assert.Equal(Home + "tv/canales.html", view.Source);
    });

    [Fact]
    public void NavigationLeavesOtherAddressesToOpenLink() => Ui(() =>
    {
        CoreWebView2 view = Ready(Show());
        view.Navigate("https://web.tunes-portal.example/album/7");
        view.Navigate("http://www.tunes-portal.example/");
        Assert.Empty(shown);
        view.Navigate("https://elsewhere.example/");
        // The outside address never loads; the view stays on the last site page, and the only box
        // is the failed open.
        Assert.Equal("https://web.tunes-portal.example/album/7", view.Source);
        Assert.Equal(new[] { NoLink }, shown);
    });

    [Fact]
    public void NewWindowsLoadInTheSameViewOrGoToOpenLink() => Ui(() =>
    {
        CoreWebView2 view = Ready(Show());
        var handled = new List<bool>();
        view.NewWindowRequested += (sender, e) => handled.Add(e.Handled);
        view.RequestNewWindow(Home + "radio");
        view.RequestNewWindow("https://elsewhere.example/");
        Assert.Equal(Home + "radio", view.Source);
        Assert.Equal(new[] { NoLink }, shown);
        // Both requests are marked handled, so no popup window is ever created; only the site
        // address replaces the current page.
        Assert.Equal(new[] { true, true }, handled);
    });

    [Fact]
    public void FullscreenCoversTheScreenAndLeavingRestoresTheWindow() => Ui(() =>
    {
        Form form = Show();
        CoreWebView2 view = Ready(form);
        Control toolbar = Field<FlowLayoutPanel>(form, "windowToolbar");
        // These bounds are taken before fullscreen so the restore can be compared against them
        // exactly.
        var bounds = form.Bounds;
        // A fullscreen event with no change does nothing, on either side.
        view.SetPageFullScreen(false);
        Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
        view.SetPageFullScreen(true);
        view.SetPageFullScreen(true);
        Assert.False(toolbar.Visible);
        Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
        Assert.Equal(Screen.FromControl(form).Bounds, form.Bounds);
        view.SetPageFullScreen(false);
        Assert.True(toolbar.Visible);
        Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
        Assert.Equal(bounds, form.Bounds);
    });

    [Fact]
    public void UpdateCheckOffersTheNewerDownload() => Ui(() =>
    {
        Serve("{\"version\": \"1.22.3\"}");
        Show();
        // Two boxes are expected: the update offer, answered OK, and then the failed attempt to
        // open the download.
        Until(() => shown.Count == 2);
        Assert.Equal(new[] { "Hay una versión nueva. ¿Querés descargarla?", NoLink }, shown);
    });

    [Fact]
    public void WithoutWebView2TheToolbarOpensTheSiteOutside() => Ui(() =>
    {
        // The profile folder can't be made inside a file.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", served);
        Form form = Show();
        Until(() => shown.Count == 1);
        // This is restored before the assertions so later tests get Data again.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Assert.StartsWith("Instalá Microsoft Edge WebView2", shown[0]);
        Assert.Equal("PelvaFen Música necesita Microsoft Edge WebView2.\nPodés abrir la web mientras tanto.", Field<Label>(form, "status").Text);
        Click(form, "TV en vivo");
        Assert.Equal(NoLink, shown[1]);
    });

    [Fact]
    public void InstallerCheckModeFindsItsSixFiles()
    {
        // The installer runs in its own process under mono; exit code 0 means the check passed.
        Process check = Process.Start(new ProcessStartInfo("mono", "\"" + Installer.Assembly.Location + "\" --verificar") { UseShellExecute = false });
        check.WaitForExit();
        Assert.Equal(0, check.ExitCode);
    }

    [Fact]
    public void InstallCopiesTheSixFilesOnlyAfterOk() => Ui(() =>
    {
        string folder = Path.Combine(Data, "PelvaFen Musica", "Aplicacion");
        // The first run answers Cancel to the prompt and must leave no Aplicacion folder behind.
        answer = DialogResult.Cancel;
        Call(Installer, "Main", (object)new string[0]);
        Assert.False(Directory.Exists(folder));
        answer = DialogResult.OK;
        Call(Installer, "Main", (object)new string[0]);
        // Under Mono the shortcut step fails, after the files are copied.
        Assert.Equal(3, shown.Count);
        // The failure text must be the fixed sentence, then a detail, a blank line and more
        // non-space text.
        Assert.Matches(@"^No se pudo completar la instalación\. .*\n\n\S", shown[2]);
        // Ordinal sorting gives a fixed order, so the comparison checks exactly these six names
        // and no more.
        Assert.Equal(new[] { "LICENSE.txt", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "NOTICE.txt", "PelvaFen Musica.exe", "WebView2Loader.dll" },
            Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
        // The copied exe must be byte-for-byte the app assembly under test.
        Assert.Equal(File.ReadAllBytes(Window.Assembly.Location), File.ReadAllBytes(Path.Combine(folder, "PelvaFen Musica.exe")));
    });

    [Fact]
    public void OnlyHttpsOnTheThreeHostsIsTheSiteAndOnlyHttpsOrMailtoLeaves() => Ui(() =>
    {
        // The www. and web. hosts and plain http are taken by the navigation tests.
        Assert.True((bool)Call(Window, "IsSite", "https://tunes-portal.example/a"));
        Assert.False((bool)Call(Window, "IsSite", "https://radio.tunes-portal.example/"));
        Call(Window, "OpenLink", "ftp://tunes-portal.example/");
        Call(Window, "OpenLink", "no es una dirección");
        // ftp and a string that isn't an address are rejected without any box; mailto is attempted
        // and fails to open.
        Assert.Empty(shown);
        Call(Window, "OpenLink", "mailto:ayuda@tunes-portal.example");
        Assert.Equal(new[] { NoLink }, shown);
    });

    [Fact]
    public void UpdateCheckPromptsForNothingUpToTheCurrentVersionOrOnAMalformedFile() => Ui(() =>
    {
        // 1.21 equals the default, and 1.3 must not prompt, so the versions compare part by part
        // as numbers (3 below 21), not as text; 1.30 without quotes is a number, not a string, so
        // the file is malformed.
        foreach (string json in new[] { "{\"version\": \"1.21\"}", "{\"version\": \"1.3\"}", "{\"version\": 1.30}" })
        {
            Serve(json);
            Show();
            // Each window gets one second for a prompt to appear; any box at all fails the final
            // check.
            Until(() => shown.Count > 0, 1);
        }
        Assert.Empty(shown);
    });
}
