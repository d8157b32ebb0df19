// Stand-in for Microsoft.Web.WebView2.Core: the Edge WebView2 runtime is a Windows-only browser
// host, so this hands the page to Debian's Chromium (headless) over the DevTools protocol. Only the
// members the launcher uses are here; events are raised on the UI thread, as WebView2 does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public sealed class CoreWebView2Environment
    {
        internal string UserDataFolder { get; private set; }
        CoreWebView2Environment() { }
        /// <summary>
        /// browserExecutableFolder is ignored and Chromium is always started by the name chromium.
        /// WebView2 uses that folder to find a fixed-version runtime. A null userDataFolder gives a
        /// fixed folder under the temp path.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = Path.GetFullPath(userDataFolder ?? Path.Combine(Path.GetTempPath(), "webview2-profile")) });
        }
    }

    /// <summary>
    /// Nothing in this stub reads these values, so turning off dev tools, context menus,
    /// accelerator keys or autofill changes nothing here. In WebView2, each of these settings
    /// changes what the page allows.
    /// </summary>
    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; private set; }
        public string WebMessageAsJson { get; private set; }
    }

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    /// <summary>
    /// One Chromium page driven over the DevTools protocol. The page's chrome.webview object is
    /// injected into every document and talks to the host through two runtime bindings.
    /// </summary>
    public sealed class CoreWebView2 : IDisposable
    {
        const string Bridge = @"(function(){
if (window.chrome && window.chrome.webview) return;
var listeners = [];
window.chrome = window.chrome || {};
window.chrome.webview = {
  postMessage: function(message){ __webviewPost(JSON.stringify(message)); },
  addEventListener: function(type, listener){ if (type === 'message') listeners.push(listener); },
  removeEventListener: function(type, listener){ listeners = listeners.filter(function(l){ return l !== listener; }); },
  __receive: function(data){ listeners.slice().forEach(function(l){ l({ data: data, source: window.chrome.webview }); }); }
};
window.open = function(url){ __webviewOpen(String(new URL(String(url), location.href))); return null; };
})();";
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 };
        readonly Action<Action> post;
        readonly Process browser;
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);
        readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending = new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int nextId;
        volatile bool disposed, closing;
        string documentUrl = "about:blank";
        internal event Action<byte[]> Frame;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        /// <summary>
        /// PermissionRequested and DownloadStarting are never raised in this stub. Downloads are
        /// denied outright at start, while WebView2 raises DownloadStarting and lets the handler
        /// decide.
        /// </summary>
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        /// <summary>
        /// Raised with empty arguments whenever Chromium exits unless Dispose started the close.
        /// WebView2's arguments carry ProcessFailedKind, which tells which process failed and why.
        /// </summary>
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        CoreWebView2(Process browser, Action<Action> post) { this.browser = browser; this.post = post; }

        /// <summary>
        /// Starts Chromium with the environment's profile folder, connects to its page and sets up
        /// the bridge, the request interception and the screencast.
        /// </summary>
        internal static async Task<CoreWebView2> StartAsync(CoreWebView2Environment environment, int width, int height, Action<Action> post)
        {
            string profile = environment.UserDataFolder;
            Directory.CreateDirectory(profile);
            string portFile = Path.Combine(profile, "DevToolsActivePort");
            if (File.Exists(portFile)) File.Delete(portFile);
            string arguments = "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking --disable-component-update --disable-sync --remote-debugging-port=0 --user-data-dir=\"" + profile + "\" --window-size=" + width + "," + height + " " + (Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") ?? "") + " about:blank";
            var browser = Process.Start(new ProcessStartInfo("chromium", arguments) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            browser.OutputDataReceived += delegate { };
            browser.ErrorDataReceived += delegate { };
            browser.BeginOutputReadLine();
            browser.BeginErrorReadLine();
            var core = new CoreWebView2(browser, post);
            try
            {
                string port = null;
                for (int i = 0; i < 300 && port == null; i++)
                {
                    if (browser.HasExited) throw new IOException("Chromium zakończył się przy starcie.");
                    try { if (File.Exists(portFile)) port = File.ReadAllLines(portFile).FirstOrDefault(); } catch (IOException) { }
                    if (string.IsNullOrEmpty(port)) { port = null; await Task.Delay(100).ConfigureAwait(false); }
                }
                if (port == null) throw new TimeoutException("Chromium nie udostępnił protokołu DevTools.");
                string page = null;
                using (var http = new HttpClient())
                    for (int i = 0; i < 100 && page == null; i++)
                    {
                        var targets = Json.Deserialize<List<Dictionary<string, object>>>(await http.GetStringAsync("http://127.0.0.1:" + port + "/json/list").ConfigureAwait(false));
                        page = targets.Where(t => (string)t["type"] == "page").Select(t => (string)t["webSocketDebuggerUrl"]).FirstOrDefault();
                        if (page == null) await Task.Delay(100).ConfigureAwait(false);
                    }
                if (page == null) throw new IOException("Chromium nie otworzył strony.");
                await core.socket.ConnectAsync(new Uri(page), CancellationToken.None).ConfigureAwait(false);
                var receiving = Task.Run(core.Receive);
                browser.EnableRaisingEvents = true;
                browser.Exited += delegate { if (!core.closing) core.post(() => { var failed = core.ProcessFailed; if (failed != null) failed(core, new CoreWebView2ProcessFailedEventArgs()); }); };
                await core.Send("Page.enable").ConfigureAwait(false);
                await core.Send("Runtime.enable").ConfigureAwait(false);
                await core.Send("Runtime.addBinding", new { name = "__webviewPost" }).ConfigureAwait(false);
                await core.Send("Runtime.addBinding", new { name = "__webviewOpen" }).ConfigureAwait(false);
                await core.Send("Page.addScriptToEvaluateOnNewDocument", new { source = Bridge }).ConfigureAwait(false);
                await core.Send("Page.setDownloadBehavior", new { behavior = "deny" }).ConfigureAwait(false);
                await core.Send("Fetch.enable", new { patterns = new[] { new { urlPattern = "*", requestStage = "Request" } } }).ConfigureAwait(false);
                await core.Resize(width, height).ConfigureAwait(false);
                await core.Send("Page.startScreencast", new { format = "jpeg", quality = 85, maxWidth = 4096, maxHeight = 4096, everyNthFrame = 1 }).ConfigureAwait(false);
                return core;
            }
            catch
            {
                core.Dispose();
                throw;
            }
        }

        internal Task Resize(int width, int height)
        {
            return Send("Emulation.setDeviceMetricsOverride", new { width = Math.Max(1, width), height = Math.Max(1, height), deviceScaleFactor = 1, mobile = false });
        }

        /// <summary>
        /// accessKind is ignored, so every mapped host is served to any page. In WebView2, Deny and
        /// DenyCors limit which origins may load from the folder.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            lock (hosts) hosts[hostName] = Path.GetFullPath(folderPath);
        }

        public void Navigate(string uri) { Fire("Page.navigate", new { url = uri }); }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Fire("Runtime.evaluate", new { expression = "window.chrome && window.chrome.webview && window.chrome.webview.__receive(" + webMessageAsJson + ")" });
        }

        /// <summary>
        /// Answers the JSON of the script's value; undefined and thrown errors answer "null".
        /// </summary>
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var reply = await Send("Runtime.evaluate", new { expression = javaScript, returnByValue = true }).ConfigureAwait(false);
            if (reply.ContainsKey("exceptionDetails")) return "null";
            var result = (Dictionary<string, object>)reply["result"];
            object value;
            return result.TryGetValue("value", out value) ? Json.Serialize(value) : "null";
        }

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            var reply = await Send("Page.captureScreenshot", new { format = imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? "png" : "jpeg" }).ConfigureAwait(false);
            byte[] image = Convert.FromBase64String((string)reply["data"]);
            await imageStream.WriteAsync(image, 0, image.Length).ConfigureAwait(false);
        }

        internal void Input(string method, object parameters) { Fire(method, parameters); }

        void Fire(string method, object parameters)
        {
            Send(method, parameters).ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }

        async Task<Dictionary<string, object>> Send(string method, object parameters = null)
        {
            if (disposed) throw new ObjectDisposedException("CoreWebView2");
            int id = Interlocked.Increment(ref nextId);
            var reply = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending[id] = reply;
            byte[] message = Encoding.UTF8.GetBytes(Json.Serialize(new { id = id, method = method, @params = parameters ?? new { } }));
            await sending.WaitAsync().ConfigureAwait(false);
            try { await socket.SendAsync(new ArraySegment<byte>(message), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
            catch { TaskCompletionSource<Dictionary<string, object>> removed; pending.TryRemove(id, out removed); throw; }
            finally { sending.Release(); }
            return await reply.Task.ConfigureAwait(false);
        }

        async Task Receive()
        {
            var buffer = new byte[1 << 16];
            var message = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (part.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, part.Count);
                    if (!part.EndOfMessage) continue;
                    var value = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    message.SetLength(0);
                    object id;
                    if (value.TryGetValue("id", out id))
                    {
                        TaskCompletionSource<Dictionary<string, object>> reply;
                        if (!pending.TryRemove(Convert.ToInt32(id), out reply)) continue;
                        object error;
                        if (value.TryGetValue("error", out error)) reply.TrySetException(new InvalidOperationException(Json.Serialize(error)));
                        else reply.TrySetResult(value.ContainsKey("result") ? (Dictionary<string, object>)value["result"] : new Dictionary<string, object>());
                    }
                    else Event((string)value["method"], value.ContainsKey("params") ? (Dictionary<string, object>)value["params"] : new Dictionary<string, object>());
                }
            }
            catch (Exception) when (disposed) { }
            catch (WebSocketException) { }
            foreach (var id in pending.Keys.ToArray())
            {
                TaskCompletionSource<Dictionary<string, object>> reply;
                if (pending.TryRemove(id, out reply)) reply.TrySetException(new IOException("Połączenie z Chromium zostało zamknięte."));
            }
        }

        void Event(string method, Dictionary<string, object> parameters)
        {
            switch (method)
            {
                case "Page.frameNavigated":
                    var frame = (Dictionary<string, object>)parameters["frame"];
                    if (!frame.ContainsKey("parentId")) documentUrl = (string)frame["url"];
                    break;
                case "Runtime.bindingCalled":
                    string name = (string)parameters["name"], payload = (string)parameters["payload"], source = documentUrl;
                    if (name == "__webviewPost") post(() => { var received = WebMessageReceived; if (received != null) received(this, new CoreWebView2WebMessageReceivedEventArgs(source, payload)); });
                    else if (name == "__webviewOpen") post(() => { var requested = NewWindowRequested; if (requested != null) requested(this, new CoreWebView2NewWindowRequestedEventArgs(payload)); });
                    break;
                case "Page.screencastFrame":
                    Fire("Page.screencastFrameAck", new { sessionId = parameters["sessionId"] });
                    var frameReady = Frame;
                    if (frameReady != null) frameReady(Convert.FromBase64String((string)parameters["data"]));
                    break;
                case "Fetch.requestPaused":
                    post(() => Intercept(parameters));
                    break;
            }
        }

        /// <summary>
        /// A document request is first offered to NavigationStarting; requests for a mapped host
        /// are answered from its folder, all others go on to the network.
        /// </summary>
        void Intercept(Dictionary<string, object> parameters)
        {
            string requestId = (string)parameters["requestId"];
            string url = (string)((Dictionary<string, object>)parameters["request"])["url"];
            if ((string)parameters["resourceType"] == "Document")
            {
                var starting = new CoreWebView2NavigationStartingEventArgs(url);
                var handler = NavigationStarting;
                if (handler != null) handler(this, starting);
                if (starting.Cancel) { Fire("Fetch.failRequest", new { requestId = requestId, errorReason = "BlockedByClient" }); return; }
            }
            Uri uri = new Uri(url);
            string folder;
            lock (hosts) if (!hosts.TryGetValue(uri.Host, out folder)) folder = null;
            if (folder == null) { Fire("Fetch.continueRequest", new { requestId = requestId }); return; }
            string path = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
            bool found = path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(path);
            Fire("Fetch.fulfillRequest", new
            {
                requestId = requestId,
                responseCode = found ? 200 : 404,
                responseHeaders = new[] { new { name = "Content-Type", value = found ? ContentType(path) : "text/plain" } },
                body = Convert.ToBase64String(found ? File.ReadAllBytes(path) : new byte[0])
            });
        }

        /// <summary>
        /// Extensions outside this table, such as .json or .woff, are served as
        /// application/octet-stream. WebView2 picks a type from the file extension more widely.
        /// </summary>
        static string ContentType(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".html": return "text/html; charset=utf-8";
                case ".js": return "text/javascript; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".png": return "image/png";
                case ".svg": return "image/svg+xml";
                default: return "application/octet-stream";
            }
        }

        /// <summary>
        /// Closes the browser, and ends that Chromium by its own process if it lingers.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            closing = true;
            try { if (socket.State == WebSocketState.Open) Send("Browser.close").Wait(2000); } catch (Exception) { }
            disposed = true;
            try { if (!browser.WaitForExit(3000)) browser.Kill(); } catch (InvalidOperationException) { }
            socket.Dispose();
        }
    }
}
