// Stand-in for the WebView2 SDK, used on machines without the WebView2 runtime.
// There is no browser: a navigation checks the mapped folder or does a plain HTTP GET, and
// the page's side is played from standard input, one action a line (see RunAction).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2
{
    private static readonly List<CoreWebView2> Live = new List<CoreWebView2>();
    private static bool readerStarted;
    private readonly Control owner;
    private readonly SynchronizationContext context = SynchronizationContext.Current;
    private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    internal CoreWebView2(Control owner, CoreWebView2Environment environment)
    {
        this.owner = owner;
        Environment = environment;
        lock (Live)
        {
            if (!readerStarted)
            {
                readerStarted = true;
                new Thread(ReadStandardInput) { IsBackground = true, Name = "WebView2 stand-in stdin" }.Start();
            }

            Live.Add(this);
        }
    }

    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    public CoreWebView2Environment Environment { get; }
    public string Source { get; private set; } = "about:blank";

    /// <summary>The newest core whose control is not disposed, or null.</summary>
    public static CoreWebView2 Newest
    {
        get { lock (Live) return Live.Count == 0 ? null : Live[Live.Count - 1]; }
    }

    internal void Close()
    {
        lock (Live) Live.Remove(this);
    }

    /// <summary>
    /// Here NavigationStarting, the load and NavigationCompleted all happen before Navigate
    /// returns, and the outcome is printed. The real Navigate returns at once and raises these
    /// events later.
    /// </summary>
    public void Navigate(string uri) => NavigateFromPage(uri, false);

    public void Reload() => NavigateFromPage(Source, false);

    /// <summary>Only "document.hasFocus()" is understood; any other script gives "null".</summary>
    public Task<string> ExecuteScriptAsync(string javaScript) =>
        Task.FromResult(javaScript?.Trim() != "document.hasFocus()" ? "null"
                        : owner.ContainsFocus || owner.Focused ? "true" : "false");

    /// <summary>
    /// accessKind is ignored, and any existing file or folder under the mapping counts as found. In
    /// the real SDK, accessKind decides whether pages of other origins may reach the mapped
    /// content.
    /// </summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
        folders[hostName] = folderPath;

    /// <summary>
    /// No page receives the message; it is only written to standard output. The real method
    /// delivers it to the page's web message listeners.
    /// </summary>
    public void PostWebMessageAsJson(string webMessageAsJson) => Print("page <= " + webMessageAsJson);

    // The page's side: these run on the caller's thread and return the outcome.

    public void PostWebMessageFromPage(string json) => PostWebMessageFrom(Source, json);

    public void PostWebMessageFrom(string source, string json) =>
        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = json });

    /// <summary>Navigates and prints the outcome; false when NavigationStarting cancelled it.</summary>
    public bool NavigateFromPage(string uri, bool userInitiated)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var target))
        {
            throw new ArgumentException("Not an absolute URI: " + uri);
        }

        var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri, IsUserInitiated = userInitiated };
        NavigationStarting?.Invoke(this, starting);
        // As the real runtime, a cancelled navigation completes with OperationCanceled.
        var done = new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled };
        if (!starting.Cancel)
        {
            Source = uri;
            owner.Invalidate();
            done = Load(target);
        }

        Print("navigation " + uri + " : " + (starting.Cancel ? "cancelled"
            : done.IsSuccess ? "completed (success)"
            : "failed (" + done.WebErrorStatus + (done.HttpStatusCode != 0 ? ", HTTP " + done.HttpStatusCode : "") + ")"));
        NavigationCompleted?.Invoke(this, done);
        return !starting.Cancel;
    }

    /// <summary>Raises NewWindowRequested; returns Handled.</summary>
    public bool RequestNewWindow(string uri, bool userInitiated)
    {
        var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri, IsUserInitiated = userInitiated };
        NewWindowRequested?.Invoke(this, e);
        return e.Handled;
    }

    /// <summary>Raises LaunchingExternalUriScheme; returns Cancel.</summary>
    public bool LaunchExternalScheme(string uri)
    {
        var e = new CoreWebView2LaunchingExternalUriSchemeEventArgs { Uri = uri };
        LaunchingExternalUriScheme?.Invoke(this, e);
        return e.Cancel;
    }

    /// <summary>Raises PermissionRequested for the current Source; returns the State set.</summary>
    public CoreWebView2PermissionState RequestPermission(CoreWebView2PermissionKind kind)
    {
        var e = new CoreWebView2PermissionRequestedEventArgs { Uri = Source, PermissionKind = kind };
        PermissionRequested?.Invoke(this, e);
        return e.State;
    }

    public void FailProcess(CoreWebView2ProcessFailedKind kind)
    {
        var hung = kind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive;
        ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs
        {
            ProcessFailedKind = kind,
            Reason = hung ? CoreWebView2ProcessFailedReason.Unresponsive : CoreWebView2ProcessFailedReason.Crashed,
            ExitCode = hung ? 0 : 1
        });
    }

    /// <summary>
    /// Runs one action line on the newest live core and prints what came of it. False for an
    /// unknown line, a failing action (the exception is printed) or when no core is live.
    /// </summary>
    public static bool RunAction(string line)
    {
        line = (line ?? "").Trim();
        var core = Newest;
        if (core == null)
        {
            Print("no webview: " + line);
            return false;
        }

        var parts = line.Split(new[] { ' ' }, 2);
        var arg = parts.Length > 1 ? parts[1].Trim() : "";
        try
        {
            switch (parts[0])
            {
                case "post":
                case "post-from":
                    var from = parts[0] == "post" ? new[] { core.Source, arg } : arg.Split(new[] { ' ' }, 2);
                    core.PostWebMessageFrom(from[0], from.Length > 1 ? from[1].Trim() : "");
                    Print("message from " + from[0] + ": delivered");
                    return true;
                case "navigate":
                case "click":
                    core.NavigateFromPage(arg, parts[0] == "click");
                    return true;
                case "popup":
                case "open":
                    Print("new window " + arg + ": " + (core.RequestNewWindow(arg, parts[0] == "open") ? "handled" : "not handled"));
                    return true;
                case "scheme":
                    Print("scheme " + arg + ": " + (core.LaunchExternalScheme(arg) ? "cancelled" : "allowed"));
                    return true;
                case "permission":
                    var kind = (CoreWebView2PermissionKind)Enum.Parse(typeof(CoreWebView2PermissionKind), arg, true);
                    Print("permission " + kind + ": " + core.RequestPermission(kind));
                    return true;
                case "crash" when arg == "browser" || arg == "renderer" || arg == "unresponsive":
                    core.FailProcess(arg == "browser" ? CoreWebView2ProcessFailedKind.BrowserProcessExited
                                     : arg == "renderer" ? CoreWebView2ProcessFailedKind.RenderProcessExited
                                     : CoreWebView2ProcessFailedKind.RenderProcessUnresponsive);
                    Print("crash " + arg + ": raised");
                    return true;
            }
        }
        catch (Exception ex)
        {
            Print("action failed: " + line + ": " + ex.GetType().Name + ": " + ex.Message.Replace('\n', ' '));
            return false;
        }

        Print("unknown action: " + line);
        return false;
    }

    // Each line goes to the UI thread of the newest live core (or runs here when it has none).
    private static void ReadStandardInput()
    {
        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            var text = line;
            if (text.Trim().Length == 0) continue;
            var ui = Newest?.context;
            if (ui != null) ui.Post(_ => RunAction(text), null);
            else RunAction(text);
        }
    }

    private CoreWebView2NavigationCompletedEventArgs Load(Uri target)
    {
        var done = new CoreWebView2NavigationCompletedEventArgs { IsSuccess = target.Scheme == "about" };
        if (folders.TryGetValue(target.Host, out var folder))
        {
            var path = Path.Combine(folder, Uri.UnescapeDataString(target.AbsolutePath).TrimStart('/'));
            done.IsSuccess = File.Exists(path) || Directory.Exists(path);
            done.HttpStatusCode = done.IsSuccess ? 200 : 404;
            return done;
        }

        if (done.IsSuccess) return done;
        try
        {
            // The page is fetched only to learn its status. Nothing is rendered and no script
            // runs, so a page never posts messages by itself here; those messages come from
            // standard input lines instead.
            var request = WebRequest.Create(target);
            request.Timeout = 5000;
            using (var response = request.GetResponse())
            {
                done.IsSuccess = true;
                done.HttpStatusCode = (int)((response as HttpWebResponse)?.StatusCode ?? 0);
            }
        }
        catch (WebException ex) when (ex.Response is HttpWebResponse http)
        {
            done.HttpStatusCode = (int)http.StatusCode;
            http.Close();
        }
        catch (WebException ex)
        {
            done.WebErrorStatus = ex.Status switch
            {
                WebExceptionStatus.NameResolutionFailure => CoreWebView2WebErrorStatus.HostNameNotResolved,
                WebExceptionStatus.ConnectFailure => CoreWebView2WebErrorStatus.CannotConnect,
                WebExceptionStatus.Timeout => CoreWebView2WebErrorStatus.Timeout,
                WebExceptionStatus.ConnectionClosed => CoreWebView2WebErrorStatus.ConnectionAborted,
                WebExceptionStatus.ReceiveFailure or WebExceptionStatus.SendFailure => CoreWebView2WebErrorStatus.ConnectionReset,
                WebExceptionStatus.TrustFailure or WebExceptionStatus.SecureChannelFailure => CoreWebView2WebErrorStatus.CertificateIsInvalid,
                _ => CoreWebView2WebErrorStatus.Unknown
            };
        }
        catch (Exception)
        {
            // Unsupported scheme and the like: a failure with Unknown status.
        }

        return done;
    }

    internal static void Print(string line)
    {
        lock (Live)
        {
            Console.Out.WriteLine(line);
            Console.Out.Flush();
        }
    }
}

public class CoreWebView2Environment
{
    private const string Version = "0.0.0.0-standin";

    internal CoreWebView2Environment() { }

    public string BrowserVersionString => Version;

    /// <summary>Prints "webview2 environment: userData=... args=..." and succeeds.</summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
    {
        // browserExecutableFolder is ignored and no runtime is looked for, so this always
        // succeeds. The real CreateAsync throws WebView2RuntimeNotFoundException when no runtime
        // is installed.
        CoreWebView2.Print("webview2 environment: userData=" + userDataFolder + " args=" + options?.AdditionalBrowserArguments);
        return Task.FromResult(new CoreWebView2Environment());
    }

    public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null) => Version;
}

public class CoreWebView2EnvironmentOptions
{
    public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) => AdditionalBrowserArguments = additionalBrowserArguments;

    public string AdditionalBrowserArguments { get; set; }
}

public class WebView2RuntimeNotFoundException : Exception
{
    public WebView2RuntimeNotFoundException() { }
    public WebView2RuntimeNotFoundException(string message) : base(message) { }
    public WebView2RuntimeNotFoundException(string message, Exception inner) : base(message, inner) { }
}

public class CoreWebView2Settings
{
    internal CoreWebView2Settings() { }
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool AreHostObjectsAllowed { get; set; } = true;
    /// <summary>
    /// Nothing in this stub reads these settings. Turning IsWebMessageEnabled off still lets
    /// PostWebMessageFrom raise WebMessageReceived, whereas the real control then delivers no web
    /// messages.
    /// </summary>
    public bool IsWebMessageEnabled { get; set; } = true;
    public bool IsScriptEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool IsPinchZoomEnabled { get; set; } = true;
    public bool IsSwipeNavigationEnabled { get; set; } = true;
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsNonClientRegionSupportEnabled { get; set; }
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs() { }
    public string Uri { get; internal set; }
    public bool IsUserInitiated { get; internal set; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs() { }
    public bool IsSuccess { get; internal set; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    public int HttpStatusCode { get; internal set; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs() { }
    public string Uri { get; internal set; }
    public bool IsUserInitiated { get; internal set; }
    public bool Handled { get; set; }
}

public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs
{
    internal CoreWebView2LaunchingExternalUriSchemeEventArgs() { }
    public string Uri { get; internal set; }
    public bool Cancel { get; set; }
}

public class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    internal CoreWebView2PermissionRequestedEventArgs() { }
    public string Uri { get; internal set; }
    public CoreWebView2PermissionKind PermissionKind { get; internal set; }
    public CoreWebView2PermissionState State { get; set; }
}

public class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    internal CoreWebView2ProcessFailedEventArgs() { }
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    public CoreWebView2ProcessFailedReason Reason { get; internal set; }
    public int ExitCode { get; internal set; }
    public string ProcessDescription => "";
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs() { }
    public string Source { get; internal set; }
    public string WebMessageAsJson { get; internal set; }

    /// <summary>The message if it is a JSON string, else ArgumentException (as the real SDK).</summary>
    public string TryGetWebMessageAsString()
    {
        var json = (WebMessageAsJson ?? "").Trim();
        if (json.Length < 2 || json[0] != '"' || json[json.Length - 1] != '"')
        {
            throw new ArgumentException("The web message is not a string.");
        }

        var text = new StringBuilder();
        for (var i = 1; i < json.Length - 1; i++)
        {
            var c = json[i];
            if (c == '\\')
            {
                c = json[++i];
                var at = "bfnrt".IndexOf(c);
                if (at >= 0) c = "\b\f\n\r\t"[at];
                else if (c == 'u') { c = (char)Convert.ToInt32(json.Substring(i + 1, 4), 16); i += 4; }
            }

            text.Append(c);
        }

        return text.ToString();
    }
}

public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

public enum CoreWebView2PermissionState { Default, Allow, Deny }

public enum CoreWebView2PermissionKind
{
    UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead,
    MultipleAutomaticDownloads, FileReadWrite, Autoplay, LocalFonts, MidiSystemExclusiveMessages, WindowManagement
}

public enum CoreWebView2ProcessFailedKind
{
    BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive, FrameRenderProcessExited,
    UtilityProcessExited, SandboxHelperProcessExited, GpuProcessExited, PpapiPluginProcessExited,
    PpapiBrokerProcessExited, UnknownProcessExited
}

public enum CoreWebView2ProcessFailedReason { Unexpected, Unresponsive, Terminated, Crashed, LaunchFailed, OutOfMemory, ProfileDeleted }

// Values as the real enum (0, 1, 2... in this order).
public enum CoreWebView2WebErrorStatus
{
    Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors,
    CertificateRevoked, CertificateIsInvalid, ServerUnreachable, Timeout, ErrorHttpInvalidServerResponse,
    ConnectionAborted, ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved, OperationCanceled,
    RedirectFailed, UnexpectedError, ValidAuthenticationCredentialsRequired, ValidProxyAuthenticationRequired
}
