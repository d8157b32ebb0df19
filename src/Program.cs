/*
 * Runs the TELTANOR Online launcher in one of three modes. With --headless it runs a single
 * OnlineBackend action and writes the outcome to a JSON file. Otherwise it opens a window that
 * hosts WebView2, serves the local UI folder under a virtual host, and relays page messages to
 * OnlineBackend one operation at a time. Every 300 ms it posts progress back to the page. With
 * --qa-dir the same window drives the page itself, saves screenshots and result files, and then
 * closes.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Teltanor.Launcher;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Contains("--headless"))
        {
            // Headless mode skips DPI, visual-style and form setup entirely and returns the run's
            // exit code, 0 or 2.
            return Headless(args).GetAwaiter().GetResult();
        }

        // SetCompatibleTextRenderingDefault must run before any window is created, so all of this
        // setup precedes constructing LauncherForm.
        NativeDpi.Enable();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            using (var form = new LauncherForm(args))
            {
                Application.Run(form);
            }
            return 0;
        }
        catch (Exception exception)
        {
            // Failures escaping form construction or the message loop, including the instance-lock
            // failure, land here. Unlike LauncherForm.Log, this entry has no timestamp.
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.log"),
                exception + Environment.NewLine);
            MessageBox.Show(exception.Message, "TELTANOR Online",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }
    }

    /// <summary>
    /// Returns the argument after the first occurrence of key, else fallback. For example,
    /// {"--action","verify"} gives "verify", while a trailing "--action" with no value gives the
    /// fallback.
    /// </summary>
    static string Arg(string[] args, string key, string fallback = null)
    {
        int index = Array.IndexOf(args, key);
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
    }

    /// <summary>
    /// Always writes one JSON file, either {success:true,data} or {success:false,error}, to
    /// --result-json or to headless-result.json beside the executable. It returns 0 on success and
    /// 2 on any exception.
    /// </summary>
    static async Task<int> Headless(string[] args)
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        string output = Arg(args, "--result-json", Path.Combine(root, "headless-result.json"));
        var serializer = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
        int code = 0;
        object result;
        try
        {
            // A null callback means no progress is reported in headless runs.
            OnlineBackend backend = new OnlineBackend(root, null);
            string installDir = Arg(args, "--install-dir", null);
            if (installDir != null)
            {
                // Saves a given --install-dir as GameFolder, with an empty GameExe, before the
                // requested action runs.
                backend.Save(new Dictionary<string, object>
                {
                    { "GameFolder", installDir },
                    { "GameExe", ""}
                });
            }
            string action = Arg(args, "--action", "plan");
            string[] allowed = { "state", "plan", "summary", "startup", "update", "repair", "verify" };
            // For update, the summary action runs first and its result is discarded.
            if (action == "update")
                await backend.Invoke("summary", new Dictionary<string, object>());
            // Any other action name throws, which yields the error JSON and exit code 2.
            if (!allowed.Contains(action))
                throw new InvalidOperationException("Niedozwolona operacja testowa.");
            object payload = await backend.Invoke(action, new Dictionary<string, object>());
            result = new { success = true, data = payload };
        }
        catch (Exception exception)
        {
            result = new { success = false, error = exception.ToString() };
            code = 2;
        }
        // UTF8Encoding(false) writes the file without a byte order mark.
        File.WriteAllText(output, serializer.Serialize(result),
            new UTF8Encoding(false));
        return code;
    }
}

sealed class LauncherForm : ThemedWindow
{
    /// <summary>
    /// These entries are matched exactly against Uri.AbsoluteUri using ordinal comparison, so a
    /// missing trailing slash or a different case does not match.
    /// </summary>
    static readonly HashSet<string> CommunityUrls = new HashSet<string>(StringComparer.Ordinal)
    {
        "https://discord.gg/exampleinvite",
        "https://www.youtube.com/channel/UCexamplechannel0000000000",
        "https://www.facebook.com/profile.php?id=100000000000000",
        "https://www.instagram.com/example.game/"
    };
    readonly string root = AppDomain.CurrentDomain.BaseDirectory;
    readonly WebView2 web = new WebView2();
    readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
    /// <summary>
    /// This semaphore has a single permit and is only tried with a zero timeout, so a second
    /// backend request is rejected rather than queued.
    /// </summary>
    readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Report writes this table from backend work on the thread pool, and the UI-thread timer reads
    /// it. Both lock SyncRoot so that a snapshot is never half-updated.
    /// </summary>
    readonly Hashtable progress = Hashtable.Synchronized(new Hashtable());
    /// <summary>
    /// A Windows Forms timer, so Tick runs on the UI thread.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 };
    readonly FileStream instance;
    OnlineBackend backend;
    /// <summary>
    /// True while a gated backend action runs. It blocks closing the window and the choose action.
    /// </summary>
    bool busy;
    /// <summary>
    /// Set only after the first successful state action; progress is not posted before that.
    /// </summary>
    bool ready;
    /// <summary>
    /// The full path of the QA output directory. Being non-null switches on QA mode.
    /// </summary>
    string qa;
    /// <summary>
    /// These counters are incremented as soon as a message names the action, before allowlist and
    /// gate checks. RunQA checks them.
    /// </summary>
    int startupCalls;
    int updateCalls;

    public LauncherForm(string[] args)
    {
        Text = "TELTANOR Online";
        BackColor = Color.FromArgb(9, 17, 14);
        InitialContentLogicalSize = new Size(1440, 960);
        MinimumLogicalSize = new Size(900, 640);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        // The lock file is opened with FileShare.None, its first byte is locked (Mono enforces
        // FileShare.None only inside one process), and it is held until FormClosing disposes it.
        // A second launcher in the same folder therefore throws here, and Main logs that, shows it
        // and exits with code 2.
        instance = new FileStream(Path.Combine(root, ".mmo-instance.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        instance.Lock(0, 1);
        // QA mode creates the output directory, hides the window from the taskbar, and, through
        // ShowWithoutActivation, shows it without taking focus.
        int qaIndex = Array.IndexOf(args, "--qa-dir");
        if (qaIndex >= 0 && qaIndex + 1 < args.Length)
        {
            qa = Path.GetFullPath(args[qaIndex + 1]);
            Directory.CreateDirectory(qa);
            ShowInTaskbar = false;
        }
        web.Dock = DockStyle.Fill;
        Content.Controls.Add(web);
        timer.Tick += (sender, e) => { if (ready) Post(new { type = "progress", busy = busy, data = ProgressData() }); };
        Shown += async (sender, e) => await Initialize();
        FormClosing += (sender, e) =>
        {
            // Closing is refused while an operation runs. QA mode refuses silently, without the
            // message box.
            if (busy)
            {
                e.Cancel = true;
                if (qa == null) MessageBox.Show("Poczekaj na zakończenie operacji przed zamknięciem launchera.", Text);
                return;
            }
            timer.Stop();
            instance.Dispose();
        };
    }

    protected override bool ShowWithoutActivation { get { return qa != null; } }

    /// <summary>
    /// Copies backend progress into the shared table. The stored CanPause is never sent, because
    /// ProgressData replaces it with the backend's live value.
    /// </summary>
    void Report(PatchProgress p)
    {
        lock (progress.SyncRoot)
        {
            progress["Message"] = p.status;
            progress["Percent"] = p.Percentage;
            progress["Bytes"] = p.bytesCompleted;
            progress["Total"] = p.bytesTotal;
            progress["CanPause"] = false;
        }
    }

    /// <summary>
    /// The order matters here: the theme comes from settings before WebView2 starts, the profile
    /// lives in .webview-profile under the base directory, and handlers are attached before
    /// navigating. Any failure is logged. In QA mode it is then written to error.txt and the window
    /// closes; otherwise it is shown in a message box.
    /// </summary>
    async Task Initialize()
    {
        try
        {
            backend = new OnlineBackend(root, Report);
            var state = backend.State();
            // This cast and lookup assume the settings contain a Theme entry. A missing key throws
            // into the catch below.
            var settings = (Dictionary<string, string>)state["settings"];
            SetChromeTheme(settings["Theme"]);
            var environment = await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(root, ".webview-profile"));
            await web.EnsureCoreWebView2Async(environment);
            CoreWebView2 core = web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.SetVirtualHostNameToFolderMapping("launcher.teltanor.local",
                Path.Combine(root, "UI"), CoreWebView2HostResourceAccessKind.DenyCors);
            // Only the exact index page may load; every other navigation is cancelled.
            core.NavigationStarting += (sender, e) => { if (!Local(e.Uri)) e.Cancel = true; };
            // New windows are never opened inside WebView2. The URL goes through OpenLink's checks
            // instead.
            core.NewWindowRequested += (sender, e) => { e.Handled = true; OpenLink(e.Uri); };
            core.PermissionRequested += (sender, e) =>
                e.State = CoreWebView2PermissionState.Deny;
            core.DownloadStarting += (sender, e) => e.Cancel = true;
            core.WebMessageReceived += OnMessage;
            core.ProcessFailed += (sender, e) => Log(new IOException("Zatrzymano interfejs WebView2."));
            core.Navigate("https://launcher.teltanor.local/index.html");
            timer.Start();
            if (qa != null) await RunQA();
        }
        catch (Exception exception)
        {
            Log(exception);
            if (qa != null)
            {
                File.WriteAllText(Path.Combine(qa, "error.txt"), exception.ToString());
                Close();
            }
            else MessageBox.Show(exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    internal static bool Local(string value)
    {
        Uri uri;
        return Uri.TryCreate(value, UriKind.Absolute, out uri)
            && uri.Scheme == "https" && uri.Host == "launcher.teltanor.local" && uri.IsDefaultPort
            && uri.AbsolutePath == "/index.html" && uri.Query == "" && uri.UserInfo == "";
    }

    /// <summary>
    /// Requires https, the default port and no user info. The host must then be one of the two site
    /// hosts, with any path, or the whole URI must be in CommunityUrls. Anything else throws
    /// InvalidOperationException.
    /// </summary>
    internal static Uri ValidateExternalLink(string value)
    {
        Uri uri;
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps
            || !uri.IsDefaultPort || uri.UserInfo != "")
            throw new InvalidOperationException("Niedozwolony odnośnik.");
        if (uri.Host != "game-site.example" && uri.Host != "www.game-site.example"
            && !CommunityUrls.Contains(uri.AbsoluteUri))
            throw new InvalidOperationException("Niedozwolony odnośnik.");
        return uri;
    }

    /// <summary>
    /// Links are validated in QA mode too, even though nothing is launched there.
    /// </summary>
    void OpenLink(string value)
    {
        Uri uri = ValidateExternalLink(value);
        // Mono's shell start does not run xdg-open on Unix, so there the URL goes to xdg-open.
        if (qa == null && Environment.OSVersion.Platform == PlatformID.Unix)
        {
            Process.Start(new ProcessStartInfo("xdg-open", uri.AbsoluteUri) { UseShellExecute = false });
            return;
        }
        if (qa == null) Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    /// <summary>
    /// Silently drops messages whose source is not the index page or that exceed 32 KiB. Open,
    /// pause and choose are handled directly on the UI thread. The other actions pass the
    /// allowlist, the QA restriction and the gate before running. Every failure is logged and
    /// answered with ok=false.
    /// </summary>
    async void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!Local(e.Source) || e.WebMessageAsJson.Length > 32 * 1024) return;
        string id = "";
        try
        {
            var message = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
            // A message without an id throws here, before id is assigned, so the error reply
            // carries an empty id.
            id = Convert.ToString(message["id"]);
            // An id that is empty or longer than 64 characters gets no reply at all.
            if (id.Length == 0 || id.Length > 64) return;
            string action = Convert.ToString(message["action"]);
            // A missing data entry becomes an empty dictionary. Data present but not a JSON object
            // becomes null and is rejected.
            var data = message.ContainsKey("data") ? message["data"] as Dictionary<string, object>
                : new Dictionary<string, object>();
            if (data == null) throw new InvalidDataException("Niepoprawne dane operacji.");
            if (action == "startup") startupCalls++;
            if (action == "update") updateCalls++;
            if (action == "open")
            {
                OpenLink(Convert.ToString(data["url"]));
                Reply(id, true, new { });
                return;
            }
            if (action == "pause")
            {
                // Pause bypasses the gate, so it can reach the backend while another action still
                // holds the permit.
                if (backend == null || !backend.RequestPause())
                    throw new InvalidOperationException("Tej operacji nie można teraz wstrzymać.");
                Reply(id, true, new { text = "Wstrzymywanie pobierania…" });
                return;
            }
            if (action == "choose")
            {
                // Both dialogs are modal to the form. Cancelling one replies with an empty path.
                if (busy) throw new InvalidOperationException("Poczekaj na zakończenie operacji.");
                string selected = "";
                string kind = Convert.ToString(data["kind"]);
                if (kind == "exe")
                {
                    using (var dialog = new OpenFileDialog
                    {
                        Filter = "TeltanorOnline.exe|TeltanorOnline.exe",
                        CheckFileExists = true
                    })
                        if (dialog.ShowDialog(this) == DialogResult.OK)
                            selected = dialog.FileName;
                }
                else if (kind == "folder")
                {
                    using (var dialog = new FolderBrowserDialog
                    {
                        Description = "Folder instalacji gry",
                        ShowNewFolderButton = true
                    })
                        if (dialog.ShowDialog(this) == DialogResult.OK)
                            selected = dialog.SelectedPath;
                }
                else throw new InvalidOperationException("Nieznany wybór.");
                Reply(id, true, new { path = selected });
                return;
            }
            string[] allowed = { "state", "startup", "save", "summary", "update", "verify", "repair",
                "history", "launch", "launcher" };
            if (!allowed.Contains(action))
                throw new InvalidOperationException("Nieznana operacja launchera.");
            if (qa != null && new[] { "launch", "update", "repair" }.Contains(action))
                throw new InvalidOperationException("Test UI nie uruchamia ani nie aktualizuje gry.");
            // WaitAsync(0) returns false at once if the single permit is taken.
            if (!await gate.WaitAsync(0))
                throw new InvalidOperationException("Trwa inna operacja. Poczekaj na jej zakończenie.");
            try
            {
                busy = true;
                // The backend call runs on the thread pool so the UI keeps pumping, and the timer
                // keeps posting progress meanwhile.
                object payload = await Task.Run(() => backend.Invoke(action, data));
                if (action == "state") ready = true;
                // A save can change the theme, so the window chrome is refreshed from the stored
                // settings.
                if (action == "save")
                    SetChromeTheme(((Dictionary<string, string>)backend.State()["settings"])["Theme"]);
                Reply(id, true, payload);
            }
            finally
            {
                // Runs even on failure, so a failed action never leaves the launcher stuck busy.
                busy = false;
                gate.Release();
            }
        }
        catch (Exception exception)
        {
            Log(exception);
            // paused tells the page that a cancellation came from a pause rather than an error.
            Reply(id, false, new { message = exception.Message, paused = exception is OperationCanceledException });
        }
    }

    /// <summary>
    /// Snapshots under the lock only the keys Report has set, so before any progress the result
    /// holds just CanPause.
    /// </summary>
    object ProgressData()
    {
        var result = new Dictionary<string, object>();
        lock (progress.SyncRoot)
        {
            foreach (string key in new[] { "Message", "Percent", "Bytes", "Total" })
                if (progress.ContainsKey(key)) result[key] = progress[key];
        }
        result["CanPause"] = backend != null && backend.CanPause;
        return result;
    }

    void Reply(string id, bool ok, object data)
    {
        Post(new { type = "response", id = id, ok = ok, data = data });
    }

    /// <summary>
    /// Messages are dropped while WebView2 is not initialized or after the form is disposed.
    /// </summary>
    void Post(object value)
    {
        if (web.CoreWebView2 != null && !IsDisposed) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(value));
    }

    /// <summary>
    /// Entries use a UTC timestamp in ISO 8601 round-trip format.
    /// </summary>
    void Log(Exception error)
    {
        File.AppendAllText(Path.Combine(root, "launcher.log"),
            DateTime.UtcNow.ToString("o") + " " + error + Environment.NewLine);
    }

    /// <summary>
    /// ExecuteScriptAsync returns the result as JSON, so a boolean true arrives as the string
    /// "true". It polls up to 300 times at 100 ms, about 30 seconds plus script time, then throws.
    /// </summary>
    async Task WaitJS(string expression)
    {
        for (int i = 0; i < 300; i++)
        {
            string value = await web.CoreWebView2.ExecuteScriptAsync(expression);
            if (value == "true") return;
            await Task.Delay(100);
        }
        throw new IOException("Test UI przekroczył czas: " + expression);
    }

    /// <summary>
    /// Any exception here propagates to Initialize, which writes error.txt and closes the window.
    /// </summary>
    async Task RunQA()
    {
        CoreWebView2 core = web.CoreWebView2;
        await WaitJS("!!window.appState && !!window.startupCheckComplete");
        // Once the page reports the startup check complete, exactly one startup message and no
        // update message must have arrived.
        if (startupCalls != 1 || updateCalls != 0)
            throw new IOException("Sprawdzanie startowe musi odbyć się raz bez pobrania gry.");
        foreach (string theme in new[] { "forest", "navy", "black" })
        {
            await core.ExecuteScriptAsync("window.qaSaved=false;native('save',{Theme:'" + theme + "'}).then(s=>{ingest(s);applyTheme(s.settings.Theme);setPage('online');window.qaSaved=true;})");
            await WaitJS("!!window.qaSaved");
            // Fixed delays give the page time to render after each change before the capture.
            await Task.Delay(250);
            using (FileStream stream = File.Create(Path.Combine(qa, "launcher-" + theme + ".png")))
                await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        }
        await core.ExecuteScriptAsync("setPage('updates')");
        await Task.Delay(200);
        using (FileStream stream = File.Create(Path.Combine(qa, "launcher-updates.png")))
            await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        await core.ExecuteScriptAsync("setPage('settings')");
        await Task.Delay(200);
        using (FileStream stream = File.Create(Path.Combine(qa, "launcher-settings.png")))
            await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        // Saving a non-https update URL must be rejected. The flag becomes PASS only when the
        // promise rejects.
        await core.ExecuteScriptAsync("window.qaBoundary='';native('save',{OnlineUpdateUrl:'http://evil.invalid/latest.json'}).then(()=>window.qaBoundary='FAIL').catch(()=>window.qaBoundary='PASS')");
        await WaitJS("window.qaBoundary==='PASS'");
        // Records page text, collected page errors, viewport size and the footer's bottom edge for
        // later layout checks.
        string dom = await core.ExecuteScriptAsync("JSON.stringify({body:document.body.innerText,errors:window.qaErrors||[],width:innerWidth,height:innerHeight,footerBottom:document.querySelector('footer').getBoundingClientRect().bottom})");
        File.WriteAllText(Path.Combine(qa, "dom.json"), dom);
        // passed=true is written only when every earlier step has finished without throwing.
        File.WriteAllText(Path.Combine(qa, "result.json"), json.Serialize(new
        {
            passed = true,
            startupCalls = startupCalls,
            updateCalls = updateCalls,
            source = backend.LastMetadataSource
        }));
        Close();
    }
}
