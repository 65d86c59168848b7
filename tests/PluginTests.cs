/*
 * Tests the plug-in's ExternalHostApp against a scripted window.external. PluginHost is an xUnit
 * class fixture, built once for all of PluginTests: it sets the page address and accounts, runs a
 * login and logout through NIAuthenticator.Instance, and only then installs External. Each test's
 * constructor calls Reset to put back the host functions, each of which Function wraps so that it
 * logs to Calls. It then does the handshake, drains the dispatcher and clears Calls, so a test
 * sees only its own calls. ExternalHostApp.Current, HtmlPage and the dispatcher are static and
 * shared, and Run must follow any step that completes later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Browser;
using NationalInstruments.Config.MAX;
using ni.auth.client;
using Xunit;

/// <summary>
/// The page and the desktop host behind window.external, set up once, before the plug-in's first use.
/// </summary>
public class PluginHost
{
    public PluginHost()
    {
        HtmlPage.Document = new HtmlDocument(new Uri("http://localhost:3580/plugin.html?RedirectTarget=localhost&TargetPort=3582&UseProxy=yes"));
        // Each account grants one permission; only auditor holds GetSystemConfiguration, which the
        // test-read cases rely on.
        NIAuthenticator.AddAccount("admin", "secret", "Restart");
        NIAuthenticator.AddAccount("viewer", "view", "ViewSettings");
        NIAuthenticator.AddAccount("auditor", "audit", "GetSystemConfiguration");

        // Before the page is hosted, the plug-in takes the authenticator of the program that loads it, which
        // signs in and out on it.
        NIAuthenticator.Instance = new NIAuthenticator(new Uri("http://localhost:3582/"));
        // The authenticator is expected to be usable before any window.external exists.
        Assert.True(ExternalHostApp.Current.Authenticator.IsReadyForUse);
        ExternalHostApp.Current.Authenticator.LoginCompleted += (sender, e) => Completed.Add("login " + e.Code + " " + e.UserState);
        ExternalHostApp.Current.Authenticator.LogoutCompleted += (sender, e) => Completed.Add("logout " + e.Code + " " + e.UserState);
        // Login with user state 1 and logout with user state 2 only queue their work, and the Run
        // that follows completes both. The handlers on the plug-in's authenticator then record
        // "login OK 1" and "logout OK 2", which shows that the plug-in passes on the completions
        // of the authenticator it was given.
        NIAuthenticator.Instance.Login("admin", "secret", 1);
        NIAuthenticator.Instance.Logout(2);
        Deployment.Current.Dispatcher.Run();
        HtmlPage.Window.SetProperty("external", External);
    }

    public ScriptObject External { get; } = new ScriptObject();

    /// <summary>
    /// The login and logout completions that the plug-in forwarded, as "login Code UserState".
    /// </summary>
    public List<string> Completed { get; } = new List<string>();

    /// <summary>
    /// The host's functions that the plug-in called, as "Name(arguments)".
    /// </summary>
    public List<string> Calls { get; } = new List<string>();

    /// <summary>
    /// Reset sets this back to one expert; TestRead changes it to steer what the target appears to
    /// answer.
    /// </summary>
    public string ProxyReply { get; set; }

    public void Reset()
    {
        ProxyReply = "<?xml version=\"1.0\"?><Experts><Expert Name=\"network\"/></Experts>";
        Function("ConnectSilverlight", arguments => true);
        Function("NotifyApplyComplete", arguments => null);
        Function("NotifyRevertComplete", arguments => null);
        Function("NotifyHoverOverControl", arguments => null);
        // A null body stores null, so until a test sets it, the host has no ShowMessageBox and no
        // UpdateTargetHost.
        Function("ShowMessageBox", null);
        Function("UpdateTargetHost", null);

        // The first call gets a token; the host then says that data is ready and answers the next call.
        Function("RunProxy", arguments =>
        {
            // arguments[1] is the token: 0 on the first call. The notification is queued, so it
            // runs after this call returns, within the same Dispatcher.Run. The next call is
            // expected to carry the returned "7".
            if ((int)arguments[1] == 0)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() => PluginTests.DefaultSCS.NotifyNewViewDataAvailable());
                return "7";
            }

            return ProxyReply;
        });
        // The handshake takes the session from these three values; Reset puts admin back after
        // tests that change them.
        External.SetProperty("NIAuthSessionUsername", "admin");
        External.SetProperty("NIAuthSessionPassword", "secret");
        External.SetProperty("NIAuthSessionCookie", "NIAuthSession=1; path=/");
    }

    public void Function(string name, Func<object[], object> body)
    {
        // Arguments are joined with ", ", and a null argument prints as nothing, so
        // NotifyApplyComplete(1, null) is logged as "NotifyApplyComplete(1, )".
        External.SetProperty(name, (body == null) ? null : new Func<object[], object>(arguments =>
        {
            Calls.Add(name + "(" + string.Join(", ", arguments) + ")");
            return body(arguments);
        }));
    }
}

/// <summary>
/// IClassFixture shares one PluginHost, while xUnit builds a new PluginTests for each test.
/// </summary>
public class PluginTests : IClassFixture<PluginHost>
{
    public PluginTests(PluginHost host)
    {
        _host = host;
        host.Reset();
        // DefaultSCS exists only once the handshake has registered it, so the setters below must
        // come after this call.
        Assert.True(_app.StartExternalCommunication());
        DefaultSCS.IsSysWebServerRunning = true;
        DefaultSCS.IsSysWebServerKnown = true;
        // Run lets the session's permission update and the test read that follows it finish before
        // the test starts.
        Run();
        // Calls is cleared so that handshake calls don't show up in the test's assertions.
        host.Calls.Clear();
    }

    internal static ExternalHostApp.ScriptableObject DefaultSCS
    {
        get { return (ExternalHostApp.ScriptableObject)HtmlPage.ScriptableObjects["DefaultSCS"]; }
    }

    [Fact]
    public void TheHandshakeRegistersTheScriptableObjectAndTakesTheHostsSession()
    {
        // Emptying the registered objects shows that a second handshake registers DefaultSCS
        // again; the getter would throw on a missing key.
        HtmlPage.ScriptableObjects.Clear();
        _host.External.SetProperty("NIAuthSessionUsername", "viewer");
        _host.External.SetProperty("NIAuthSessionPassword", "view");
        Assert.True(_app.StartExternalCommunication());
        Run();
        // The handshake's first host call is ConnectSilverlight, with no arguments.
        Assert.Equal("ConnectSilverlight()", _host.Calls[0]);
        Assert.NotNull(DefaultSCS);
        Assert.Equal("viewer", _app.Authenticator.Username);
        Assert.True(_app.Authenticator.HasPermission("ViewSettings"));
    }

    [Fact]
    public void ARefusedOrFailedHandshakeLeavesThePluginUnhosted()
    {
        // The host answers false in the first pass and has no ConnectSilverlight in the second.
        // Both leave the plug-in unhosted, and NotifyApplyComplete then reaches no host, so only
        // the first pass's wrapped call is logged.
        foreach (Func<object[], object> answer in new Func<object[], object>[] { arguments => false, null })
        {
            _host.Function("ConnectSilverlight", answer);
            Assert.False(_app.StartExternalCommunication());
            Assert.False(_app.IsHostedOutsideWIF);
            _app.NotifyApplyComplete();
        }

        Assert.Equal(new[] { "ConnectSilverlight()" }, _host.Calls);
    }

    [Fact]
    public void TheHostSetsTheTarget()
    {
        List<string> raised = new List<string>();
        EventHandler target = (sender, e) => raised.Add("target");
        EventHandler lastWorking = (sender, e) => raised.Add("last working");
        EventHandler connected = (sender, e) => raised.Add("connected");
        EventHandler running = (sender, e) => raised.Add("running");
        EventHandler known = (sender, e) => raised.Add("known");
        _app.TargetHostUriChanged += target;
        _app.LastWorkingTargetHostUriChanged += lastWorking;
        _app.IsConnectedChanged += connected;
        _app.IsSysWebServerRunningChanged += running;
        _app.IsSysWebServerKnownChanged += known;

        // The expected order puts the last-working change before the connected change, and one
        // more target change after the host's UpdateTargetHost answer; setting the alternates
        // raises nothing.
        DefaultSCS.RedirectTarget = "target-b";
        DefaultSCS.AlternateRedirectTargets = "alpha;beta";
        DefaultSCS.TargetPort = "4000";
        DefaultSCS.IsConnected = true;
        DefaultSCS.IsSysWebServerRunning = false;
        DefaultSCS.IsSysWebServerKnown = true;
        _host.Function("UpdateTargetHost", arguments => "target-c");
        // The host answers "target-c", which changes the target, so the first update is true; the
        // second gets the same answer and is false.
        Assert.True(_app.UpdateTargetHostUri());
        Assert.False(_app.UpdateTargetHostUri());

        _app.TargetHostUriChanged -= target;
        _app.LastWorkingTargetHostUriChanged -= lastWorking;
        _app.IsConnectedChanged -= connected;
        _app.IsSysWebServerRunningChanged -= running;
        _app.IsSysWebServerKnownChanged -= known;
        Assert.Equal(new[] { "target", "target", "last working", "connected", "running", "known", "target" }, raised);
        Assert.Equal("http://target-c:4000/", _app.TargetHostUri.ToString());
        // "alpha;beta" reads back with a newline in place of the semicolon, and each alternate
        // gets the port 4000.
        Assert.Equal("alpha\nbeta", DefaultSCS.AlternateRedirectTargets);
        Assert.Equal(new[] { "http://alpha:4000/", "http://beta:4000/" }, _app.AlternateTargetHostUris.Select(uri => uri.ToString()));
        // The last working target keeps the page's host, localhost, with the new port rather than
        // target-b or target-c, and the authenticator's HostUri follows it.
        Assert.Equal("http://localhost:4000/", _app.LastWorkingTargetHostUri.ToString());
        Assert.Equal(_app.LastWorkingTargetHostUri, _app.Authenticator.HostUri);
        Assert.Equal(4000, _app.SysApiFramework.ServerPort);
        Assert.True(DefaultSCS.IsConnected && DefaultSCS.IsSysWebServerKnown && !DefaultSCS.IsSysWebServerRunning);
    }

    [Fact]
    public void APortOfZeroIsIgnoredAndOneThatIsNoNumberIsRefused()
    {
        Uri target = _app.TargetHostUri;
        // "0" leaves the target as it was, and "port" throws FormatException without changing it.
        DefaultSCS.TargetPort = "0";
        Assert.Throws<FormatException>(() => DefaultSCS.TargetPort = "port");
        Assert.Equal(target, _app.TargetHostUri);
    }

    [Fact]
    public void TheHostsRequestsRaiseTheirEvents()
    {
        List<string> raised = new List<string>();
        EventHandler refresh = (sender, e) => raised.Add("refresh");
        EventHandler apply = (sender, e) => raised.Add("apply");
        EventHandler revert = (sender, e) => raised.Add("revert");
        EventHandler rename = (sender, e) => raised.Add("rename");
        _app.RefreshRequested += refresh;
        _app.ApplyRequested += apply;
        _app.RevertRequested += revert;
        _app.FocusRenameRequested += rename;
        DefaultSCS.Refresh();
        DefaultSCS.BeginApply();
        DefaultSCS.BeginRevert();
        DefaultSCS.FocusRename();
        _app.RefreshRequested -= refresh;
        _app.ApplyRequested -= apply;
        _app.RevertRequested -= revert;
        _app.FocusRenameRequested -= rename;
        Assert.Equal(new[] { "refresh", "apply", "revert", "rename" }, raised);
        // These requests raise only their events; none of them calls the host.
        Assert.Empty(_host.Calls);
    }

    [Fact]
    public void ApplyAndRevertThatNothingHandlesAnswerSFalse()
    {
        // With no handlers, both are answered with 1 (S_FALSE) and no message.
        DefaultSCS.BeginApply();
        DefaultSCS.BeginRevert();
        Assert.Equal(new[] { "NotifyApplyComplete(1, )", "NotifyRevertComplete(1, )" }, _host.Calls);
    }

    [Fact]
    public void ThePluginsAnswersReachTheHost()
    {
        List<string> raised = new List<string>();
        EventHandler<MessageEventArgs> warning = (sender, e) => raised.Add(e.Message);
        EventHandler started = (sender, e) => raised.Add("reboot started");
        EventHandler completed = (sender, e) => raised.Add("reboot completed");
        _app.WarningMessageRequested += warning;
        _app.RebootStarted += started;
        _app.RebootCompleted += completed;
        // E_FAIL and E_NOTIMPL reach the host as -2147467259 and -2147467263; the calls without
        // arguments send 0 and no message.
        _app.NotifyApplyComplete(ExternalHostApp.E_FAIL, "failed");
        _app.NotifyApplyComplete();
        _app.NotifyRevertComplete(ExternalHostApp.E_NOTIMPL, null);
        _app.NotifyRevertComplete();
        _app.NotifyHoverOverControl(null);
        // These three are not calls: they become properties on window.external, which the
        // assertion reads as true, false and true.
        _app.IsDirty = true;
        _app.IsValid = false;
        _app.RequiresReboot = true;
        // The warning and the reboot notices raise events on the plug-in and call nothing on the
        // host.
        _app.DisplayWarningMessage("low disk");
        _app.NotifyRebootStarted();
        _app.NotifyRebootCompleted();
        _app.WarningMessageRequested -= warning;
        _app.RebootStarted -= started;
        _app.RebootCompleted -= completed;

        Assert.Equal(new[] { "NotifyApplyComplete(-2147467259, failed)", "NotifyApplyComplete(0, )", "NotifyRevertComplete(-2147467263, )",
            "NotifyRevertComplete(0, )", "NotifyHoverOverControl()" }, _host.Calls);
        Assert.Equal(new object[] { true, false, true }, new[] { "IsDirty", "IsValid", "RequiresReboot" }.Select(_host.External.GetProperty));
        Assert.Equal(new[] { "low disk", "reboot started", "reboot completed" }, raised);
    }

    [Fact]
    public void TheHostShowsTheMessageBox()
    {
        // The host answers 6 (IDYES), and YesNo and Question go out as the Win32 MessageBox values
        // 4 and 32.
        _host.Function("ShowMessageBox", arguments => 6);
        Assert.Equal(MaxMessageBoxResult.Yes, _app.ShowMessageBox("Restart now?", "Restart", MaxMessageBoxButton.YesNo, MaxMessageBoxIcon.Question));
        Assert.Equal(new[] { "ShowMessageBox(Restart now?, Restart, 4, 32)" }, _host.Calls);
    }

    [Fact]
    public void WithoutTheHostThePagesDialogAnswersInTheCallersButtons()
    {
        TextReader input = Console.In;
        // With no ShowMessageBox on the host, the page's MessageBox reads one line per call.
        // "Cancel" gives No, and OK answers give Yes, then Retry, so each answer follows the
        // caller's buttons; the empty line gives OK. Console.In is process-wide, so it is put back
        // in finally.
        Console.SetIn(new StringReader("Cancel\nOK\nOK\nCancel\n\n"));
        try
        {
            Assert.Equal(MaxMessageBoxResult.No, ShowMessageBox(MaxMessageBoxButton.YesNo));
            Assert.Equal(MaxMessageBoxResult.Yes, ShowMessageBox(MaxMessageBoxButton.YesNo));
            Assert.Equal(MaxMessageBoxResult.Retry, ShowMessageBox(MaxMessageBoxButton.RetryCancel));
            Assert.Equal(MaxMessageBoxResult.Cancel, ShowMessageBox(MaxMessageBoxButton.RetryCancel));
            Assert.Equal(MaxMessageBoxResult.OK, ShowMessageBox(MaxMessageBoxButton.OK));
            Assert.Throws<ArgumentOutOfRangeException>(() => ShowMessageBox(MaxMessageBoxButton.AbortRetryIgnore));
        }
        finally
        {
            Console.SetIn(input);
        }
    }

    [Fact]
    public void TheHostsSessionGivesTheUserAndPermissions()
    {
        string[] granted = null;
        MaxPermissionsChangedEventHandler changed = (sender, e) => granted = e.NewPermissions.Select(permission => permission.Name).ToArray();
        _app.Authenticator.PermissionsChanged += changed;
        // The base64 salt is of the two bytes 1 and 2, and the key is null; the permissions arrive
        // only when Run drains the dispatcher.
        DefaultSCS.CreateNIAuthSession("NIAuthSession=2", "viewer", "view", Convert.ToBase64String(new byte[] { 1, 2 }), null);
        Run();
        _app.Authenticator.PermissionsChanged -= changed;

        Assert.Equal("viewer", _app.Authenticator.Username);
        Assert.True(_app.Authenticator.PermissionsAreKnown);
        Assert.Equal(new[] { "ViewSettings" }, granted);
        Assert.True(_app.Authenticator.HasPermission("ViewSettings"));
        Assert.False(_app.Authenticator.HasPermission("Restart"));
    }

    [Fact]
    public void ASessionThatDoesNotHoldGrantsNothing()
    {
        // A cookie string that yields no session leaves no user and no permission. A wrong
        // password keeps the user name but grants nothing.
        DefaultSCS.CreateNIAuthSession("=unparsed", "admin", "secret", null, null);
        Run();
        Assert.Null(_app.Authenticator.Username);
        Assert.False(_app.Authenticator.HasPermission("Restart"));

        DefaultSCS.CreateNIAuthSession("NIAuthSession=3", "admin", "wrong", null, null);
        Run();
        Assert.Equal("admin", _app.Authenticator.Username);
        Assert.False(_app.Authenticator.HasPermission("Restart"));
        Assert.Throws<ArgumentNullException>(() => _app.Authenticator.HasPermission(null));
    }

    [Fact]
    public void LoginAndLogoutCompletionIsForwarded()
    {
        // These completions were recorded in the fixture's constructor, before window.external was
        // set.
        Assert.Equal(new[] { "login OK 1", "logout OK 2" }, _host.Completed);
    }

    [Fact]
    public void WebRequestsCarryTheSessionToTheTargetAlone()
    {
        // No Run is needed here: the session is used as soon as the request is created.
        DefaultSCS.CreateNIAuthSession("NIAuthSession=5", "admin", "secret", null, null);
        Uri host = _app.Authenticator.HostUri;
        WebRequest byUri = _app.Authenticator.CreateWebRequest(new Uri(host, "/nisyscfg"));
        // A path alone resolves against HostUri, to the same address as the full URI.
        HttpWebRequest byPath = (HttpWebRequest)_app.Authenticator.CreateWebRequest("/nisyscfg");
        Assert.Equal(new Uri(host, "/nisyscfg"), byUri.RequestUri);
        Assert.Equal(byUri.RequestUri, byPath.RequestUri);
        Assert.Equal("NIAuthSession=5", byPath.CookieContainer.GetCookieHeader(byPath.RequestUri));
        // Another host, even on the same port, throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => _app.Authenticator.CreateWebRequest(new Uri("http://elsewhere:" + host.Port + "/nisyscfg")));
    }

    [Fact]
    public void TheEncryptKeyOpensEncryptsAndCloses()
    {
        MaxAuthenticator authenticator = _app.Authenticator;
        IAsyncResult opened = null;
        IAsyncResult closed = null;
        authenticator.BeginOpenEncryptKey(result => opened = result, "open");
        // The callback waits for the dispatcher, so nothing has arrived yet; AsyncState carries
        // "open" through.
        Assert.Null(opened);
        Run();
        Assert.Equal("open", opened.AsyncState);
        byte[] key = authenticator.EndOpenEncryptKey(opened);
        Assert.Equal(key, authenticator.EncryptKey);

        byte[] data = Encoding.UTF8.GetBytes("secret");
        byte[] cipherText = authenticator.Encrypt(key, data);
        Assert.NotEqual(data, cipherText);
        Assert.Equal(data, authenticator.Decrypt(key, cipherText));

        authenticator.BeginCloseEncryptKey(result => closed = result, null);
        Run();
        authenticator.EndCloseEncryptKey(closed);
        Assert.Null(authenticator.EncryptKey);
        // A Task that the Begin methods did not return is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => authenticator.EndOpenEncryptKey(Task.CompletedTask));
        Assert.Throws<ArgumentException>(() => authenticator.EndCloseEncryptKey(Task.CompletedTask));

        // Without a session the server refuses the key, and its response code becomes a WebException.
        DefaultSCS.CreateNIAuthSession("=unparsed", "admin", "secret", null, null);
        authenticator.BeginOpenEncryptKey(result => opened = result, null);
        authenticator.BeginCloseEncryptKey(result => closed = result, null);
        Run();
        Assert.Equal(WebExceptionStatus.UnknownError, Assert.Throws<WebException>(() => authenticator.EndOpenEncryptKey(opened)).Status);
        Assert.Equal(WebExceptionStatus.UnknownError, Assert.Throws<WebException>(() => authenticator.EndCloseEncryptKey(closed)).Status);
    }

    [Fact]
    public void TheTestReadGoesThroughThePage()
    {
        _app.Authenticator.BeginUpdatePermissions();
        Run();
        // The post starts with RequireEncryption=0 and names the escaped "//host/nisyscfg"
        // resource. It goes out twice: first with token 0, then with the fixture's "7".
        string post = "RequireEncryption=0&Function=EnumSystemExperts&Resource=" + Uri.EscapeDataString("//" + _app.Authenticator.HostUri.Host + "/nisyscfg");
        Assert.Equal(new[] { "RunProxy(" + post + ", 0)", "RunProxy(" + post + ", 7)" }, _host.Calls);
        // Admin's account lacks GetSystemConfiguration, so it comes from the test read's
        // successful answer.
        Assert.True(_app.Authenticator.HasPermission("GetSystemConfiguration"));
    }

    [Fact]
    public void TheTestReadDecidesGetSystemConfigurationUnlessItIsGranted()
    {
        // A ConnectionFailed code refuses the permission, the other code grants it, and an empty
        // reply refuses it. Auditor is granted it outright, so even the empty reply keeps it.
        Assert.False(TestRead("<?xml version=\"1.0\"?><Experts Code=\"ConnectionFailed\"/>"));
        Assert.True(TestRead("<?xml version=\"1.0\"?><Experts Code=\"-2147220621\"/>"));
        Assert.False(TestRead(string.Empty));

        DefaultSCS.CreateNIAuthSession("NIAuthSession=4", "auditor", "audit", null, null);
        Assert.True(TestRead(string.Empty));
    }

    private bool TestRead(string reply)
    {
        _host.ProxyReply = reply;
        _app.Authenticator.BeginUpdatePermissions();
        Run();
        return _app.Authenticator.HasPermission("GetSystemConfiguration");
    }

    private MaxMessageBoxResult ShowMessageBox(MaxMessageBoxButton button)
    {
        return _app.ShowMessageBox("Apply the change?", "Network", button, MaxMessageBoxIcon.Warning);
    }

    private static void Run()
    {
        // Drains the shared dispatcher queue, including actions queued while it runs.
        Deployment.Current.Dispatcher.Run();
    }

    private readonly PluginHost _host;
    /// <summary>
    /// The same ExternalHostApp.Current in every test, so state one test leaves behind carries over
    /// unless Reset or the constructor sets it again.
    /// </summary>
    private readonly ExternalHostApp _app = ExternalHostApp.Current;
}
