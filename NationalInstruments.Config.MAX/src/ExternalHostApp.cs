using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Windows;
using System.Windows.Browser;

namespace NationalInstruments.Config.MAX
{
    /// <summary>
    /// A singleton class representing the Silverlight MAX plug-in central controller.
    /// </summary>
    /// <remarks>
    /// The ExternalHostApp implements the portable Silverlight bits the MAX plug-in.
    /// It is started and initialized within the HTML/JavaScript created by MAX.
    /// It provides a scripting interface to MAX so that the Silverlight plug-in can
    /// perform all of the things it would be able to if it were hosted in the
    /// plug-in framework (WIF).
    /// </remarks>
    public sealed class ExternalHostApp
    {
        #region Singleton

        /// <summary>
        /// The global singleton instance.
        /// </summary>
        public static readonly ExternalHostApp Current = new ExternalHostApp();

        /// <summary>
        /// Initializes a new instance of the ExternalHostApp class.
        /// </summary>
        /// <remarks>
        /// Client code must use the <see cref="Current"/> field to get a reference
        /// to the only instance of ExternalHostApp.
        /// </remarks>
        private ExternalHostApp()
        {
            _external = null;
            _scriptableObject = null;
            _sysFramework = new NationalInstruments.SystemApi.mxSysFramework();
            _maxAuthenticator = new MaxAuthenticator();

            // Provide the SysApi mxSysFramework object with the mxAuthenticator
            // for authentication.
            _sysFramework.Authenticator = _maxAuthenticator;

            // Determine the target host the browser provided in the URL.

            string value = null;

            // The scheme used for the redirect target. Since Silverlight
            // applications do not normally have a web scheme, use "http"
            // if the scheme is "file" or empty.

            string scheme = HtmlPage.Document.DocumentUri.Scheme;
            // For example, a page opened from the file system reaches the target over http.
            if (string.IsNullOrEmpty(scheme) || scheme == "file")
            {
                scheme = "http";
            }

            // Look for a TargetMacAddress query parameter. This represents
            // the target to which the reset should be redirected.

            bool hasValue = System.Windows.Browser.HtmlPage.Document.QueryString.TryGetValue("TargetMacAddress", out value);
            // When TargetMacAddress is missing or empty, the field stays null and the framework is
            // not given one.
            if (hasValue && !string.IsNullOrEmpty(value))
            {
                _targetMacAddress = value;
                _sysFramework.TargetMacAddress = _targetMacAddress;
            }

            // Look for a RedirectTarget query parameter. If one is found,
            // we will use it for the target host. Otherwise, assume localhost.
            string host = HtmlPage.Document.DocumentUri.Host;

            hasValue = System.Windows.Browser.HtmlPage.Document.QueryString.TryGetValue("RedirectTarget", out value);
            if (hasValue && !string.IsNullOrEmpty(value))
            {
                host = value;
            }

            if (string.IsNullOrEmpty(host))
            {
                host = "127.0.0.1";
            }

            UriBuilder builder = new UriBuilder(scheme, host);
            // The page's own port is the starting point. A numeric TargetPort query value
            // overrides it below.
            builder.Port = HtmlPage.Document.DocumentUri.Port;

            // Look for a TargetPort query parameter. If one is found,
            // we will use it for the target port.
           
            hasValue = System.Windows.Browser.HtmlPage.Document.QueryString.TryGetValue("TargetPort", out value);
            if (hasValue && !string.IsNullOrEmpty(value))
            {
                int port = 0;
                // A TargetPort that is not numeric is ignored, and the page's port stays.
                if (int.TryParse(value, out port))
                {
                    builder.Port = port;
                }
            }

            _targetUri = builder.Uri;
            // Both fields are written directly rather than through the property setters. The
            // LastWorkingTargetHostUri setter would throw here, because _external is still null
            // and the value differs from the initial null.
            _lastWorkingTargetUri = _targetUri;

            // Look for alternate redirect targets. This includes possible
            // target hosts the browser might use to connect to the client
            // system. This list is semi-colon delimited.

            hasValue = System.Windows.Browser.HtmlPage.Document.QueryString.TryGetValue("AlternateRedirectTargets", out value);
            if (hasValue && !string.IsNullOrEmpty(value))
            {
                string[] hosts = value.Split(';');
                _altTargetUris = new Uri[hosts.Length];
                for (int i = 0; i < hosts.Length; i++)
                {
                    builder.Host = hosts[i];
                    _altTargetUris[i] = builder.Uri;
                }
            }
            else
            {
                // An empty array rather than null, so readers such as the AlternateRedirectTargets
                // getter can enumerate it without a check.
                _altTargetUris = new Uri[0];
            }

            // Configure the use of the default proxy server.

            bool useProxy = HtmlPage.Document.QueryString.TryGetValue("UseProxy", out value);

            // Only the exact lowercase "yes" enables the proxy. Any other value, or no parameter,
            // leaves the framework's defaults and request factory in place.
            if (useProxy && (value == "yes"))
            {
                _sysFramework.UseProxy = true;

               _sysFramework.RequestFactory = new ProxyRequestFactory(_sysFramework);
            }

            // The framework's server port mirrors the resolved target port. The TargetPort
            // scriptable setter keeps the two in step afterwards.
            _sysFramework.ServerPort = _targetUri.Port;
        }

        #endregion // Singleton

        #region Properties

        /// <summary>
        /// Gets the authenticator for logging onto the WebServer
        /// </summary>
        /// <remarks>
        /// Read-only and initialized once at instance creation time.
        /// </remarks>
        [SuppressMessage("Microsoft.Maintainability", "CA1721:PropertyNamesShouldNotMatchGetMethods", Justification = "IAuthenticator from System Api is what we're trying to mirror; we should match that")]
        public MaxAuthenticator Authenticator { get { return _maxAuthenticator; } }

        /// <summary>
        /// Gets or sets a value indicating whether the silverlight app should redirect when,
        /// for example, the Network Interface name has changed.
        /// </summary>
        /// <value>
        /// The default value is <b>false</b>
        /// </value>
        public bool ExternalHostHandlesFailover 
        {
            get { return _externalHostHandlesFailover; }
            set { _externalHostHandlesFailover = value; }
        }

        /// <summary>
        /// Gets the original host URI on which to find the targeted device.
        /// </summary>
        /// <value>The host URI provided by the web browser.</value>
        public Uri TargetHostUri
        {
            get
            {
                return _targetUri;
            }
            private set
            {
                // Null and equal URIs are ignored, so repeated assignments raise no
                // TargetHostUriChanged event.
                if (value != null && !value.Equals(_targetUri))
                {
                    _targetUri = value;
                    OnTargetHostUriChanged();

                   // When the external host handles failover, the last working URI follows the
                   // target, after TargetHostUriChanged has fired. That setter throws unless
                   // IsHostedOutsideWIF is true, so this path needs a completed handshake.
                   if (ExternalHostHandlesFailover)
                   {
                       LastWorkingTargetHostUri = _targetUri;
                   }
                }
            }
        }

        /// <summary>
        /// Gets an array of alternate host URIs on which to find the targeted device
        /// on the network.
        /// </summary>
        /// <remarks>
        /// These URIs can be provided by MAX if the MAX user changes the target host
        /// on the system control panel.
        /// </remarks>
        public Uri[] AlternateTargetHostUris
        {
            get
            {
                return _altTargetUris;
            }
        }

        /// <summary>
        /// Gets or sets the last known target host URI returned by SystemApi.
        /// </summary>
        public Uri LastWorkingTargetHostUri
        {
            get
            {
                return _lastWorkingTargetUri;
            }
            set
            {
                // Cannot reset LastWorkingTargetHostUri when initialized
                // in the browser
                if (value != null && !value.Equals(_lastWorkingTargetUri))
                {
                    // The setter throws only for a new, non-null value. Null or an equal URI is
                    // silently ignored.
                    if (!IsHostedOutsideWIF)
                    {
                        throw new InvalidOperationException("Cannot change the LastWorkingTargetHostUri when configuring the target from the browser.");
                    }

                    _lastWorkingTargetUri = value;

                    // The authenticator is told about the new host only once it reports ready.
                    // Otherwise it is left alone.
                    if(_maxAuthenticator.IsReadyForUse)
                    {
                        _maxAuthenticator.UpdateHostUri();
                    }

                    OnLastWorkingTargetHostUriChanged();
                }
            }
        }

        /// <summary>
        /// Gets the Mac address of the targeted device.
        /// </summary>
        /// <value>The MAC address is provided by the web browser.</value>
        public string TargetMacAddress
        {
            get
            {
                return _targetMacAddress;
            }
        }

        /// <summary>
        /// Starts silverlight communication with an external host, if available.
        /// </summary>
        /// <returns>True if the plugin is communicating with an external host; false otherwise.</returns>
        /// <remarks>
        /// After loading, the Silverlight plugin can be loaded into the plugin framework.
        /// When so, this method starts communication between the plugin and the plugin framework.
        /// </remarks>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "No need for catch on NullReferenceException; handled by if-statement.")]
        public bool StartExternalCommunication()
        {
            // window.external exists only when the page is hosted by the desktop explorer. In a
            // plain browser this is null and the method returns false.
            _external = HtmlPage.Window.GetProperty("external") as ScriptObject;
            if (_external != null)
            {
                // Enable communcation.
                _scriptableObject = new ScriptableObject();
                _scriptableObject.Owner = this;
                // The scriptable object is registered under "DefaultSCS" before ConnectSilverlight
                // is invoked, so the name already exists on the page while the handshake call
                // runs.
                HtmlPage.RegisterScriptableObject("DefaultSCS", _scriptableObject);
                bool? result = false;
                try
                {
                    // A return that is not a boolean yields null through the "as bool?" cast, and
                    // is treated the same as false.
                    result = _external.Invoke("ConnectSilverlight") as bool?;
                }
                catch (InvalidOperationException)
                {
                    // ignore cases where failed calls to external (
                }
                // A failed handshake clears _external, which makes IsHostedOutsideWIF false. Every
                // later bridge call then becomes a no-op. Clearing Owner makes the scriptable
                // members' null-guarded setters and methods do nothing.
                if (result != true)
                {
                    // Initial handshake unsuccessful, unregister scriptable object.
                    _external = null;
                    _scriptableObject.Owner = null;
                    _scriptableObject = null;
                }
                else
                {
                    // Initial handshake successful, setup user credentials
                    UpdateAuthCredentials();
                }
            }
            // The return value reflects the handshake outcome, not just whether window.external
            // exists.
            return IsHostedOutsideWIF;
        }
        
        /// <summary>
        /// Gets the SysAPI framework object
        /// </summary>
        public NationalInstruments.SystemApi.mxSysFramework SysApiFramework { get { return _sysFramework; } }

        /// <summary>
        /// Gets if the Silverlight is being hosted outside the WIF.
        /// </summary>
        public bool IsHostedOutsideWIF { get { return _external != null; } }

        /// <summary>
        /// Gets or sets the isDirty property on the objects it contains.
        /// </summary>
        /// <remarks>IsDirty is automatically updated when this object is hosted inside MAX.</remarks>
        public bool IsDirty
        {
            set
            {
                if (IsHostedOutsideWIF)
                {
                    try
                    {
                        // These setters are write-only mirrors of host state. They do nothing when
                        // not hosted, and bridge failures are swallowed, so the caller is never
                        // told whether the host received the value.
                        this.External.SetProperty("IsDirty", value);
                    }
                    catch(InvalidOperationException)
                    {
                        // ignore cases where failed calls to external (
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the requiresReboot property on the objects it contains.
        /// </summary>
        /// <remarks>RequiresReboot is automatically updated when this object is hosted inside MAX.</remarks>
        public bool RequiresReboot
        {
            set
            {
                if (IsHostedOutsideWIF)
                {
                    try
                    {
                        External.SetProperty("RequiresReboot", value);
                    }
                    catch(InvalidOperationException)
                    {
                        // ignore cases where failed calls to external (this is actually happening
                        // when we're getting the response from the system to apply a change on PXI systems)
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the isValid property on the objects it contains.
        /// </summary>
        /// <remarks>IsValid is automatically updated when this object is hosted inside MAX.</remarks>
        public bool IsValid
        {
            set
            {
                if (IsHostedOutsideWIF)
                {
                    try
                    {
                        this.External.SetProperty("IsValid", value);
                    }
                    catch(InvalidOperationException)
                    {
                        // ignore cases where failed calls to external (
                    }
                }
            }
        }

        /// <summary>
        /// Gets the host's MaxBridge external object, this is needed to call objects within MAXInterop.
        /// </summary>
        public ScriptObject External { get { return _external; } }
        
        #endregion

        #region Public Methods

        /// <summary>
        /// Displays the specified warning message.
        /// </summary>
        /// <param name="message">The message to display.</param>
        public void DisplayWarningMessage(string message)
        {
            this.OnWarningMessageRequested(message);
        }

        /// <summary>
        /// Invokes a simple MessageBox in any environment.
        /// </summary>
        /// <param name="message">The exact message to display in the MessageBox.</param>
        /// <param name="caption">The string to show in the title bar of the MessageBox.</param>
        /// <param name="button">The circumstances that result in the current Microsoft.
        /// silverlight.Windows.MessageBox closing and returning a MaxMessageBoxResult
        /// value to the caller.
        /// </param>
        /// <param name="icon">The image to display within the messagebox. </param>
        /// <returns>The result of the message box selected by the user.</returns>
        /// <remarks>When inside the WIF, this calls the bridge. When outside the WIF,
        /// this takes a best-effort approach to simulate the bridge output with the
        /// silverlight MessageBox.</remarks>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "No doc comment needed since this is only being called in MAX.")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Switch statements in conversion boost complexity beyond CA checks")]
        public MaxMessageBoxResult ShowMessageBox(string message, string caption, MaxMessageBoxButton button, MaxMessageBoxIcon icon)
        {
            bool wasInvokedSuccessfully = false;

            MaxMessageBoxResult result = MaxMessageBoxResult.OK;
            if (this.IsHostedOutsideWIF)
            {
                try
                {
                    object invokeResult = this.External.Invoke("ShowMessageBox", message, caption, (int)button, (int)icon);
                    int mxResult = Convert.ToInt32(invokeResult);
                    // The flag is set only after the call and the conversion both succeed. Any
                    // InvalidOperationException leaves it false and falls through to the
                    // Silverlight box.
                    wasInvokedSuccessfully = true;
                    // The bridge's integer is cast directly, so the host's result numbering must
                    // match MaxMessageBoxResult. Likewise, button and icon are passed as their
                    // enum integers.
                    result = (MaxMessageBoxResult)mxResult;
                }
                catch (InvalidOperationException)
                {
                    // ignore cases where failed calls to external
                }
            }

            if (!wasInvokedSuccessfully)
            {
                MessageBoxButton silverlightMessageBoxButton;
                // The Silverlight MessageBox offers only OK and OKCancel. YesNo and RetryCancel
                // are shown as OK/Cancel and mapped back below.
                switch (button)
                {
                    case MaxMessageBoxButton.OK:
                        {
                            silverlightMessageBoxButton = MessageBoxButton.OK;
                            break;
                        }

                    case MaxMessageBoxButton.OKCancel:
                    case MaxMessageBoxButton.YesNo:
                    case MaxMessageBoxButton.RetryCancel:
                        {
                            silverlightMessageBoxButton = MessageBoxButton.OKCancel;
                            break;
                        }

                    default:
                        {
                            // Other button kinds throw only on the fallback path. A successful
                            // hosted call never reaches this switch.
                            throw new ArgumentOutOfRangeException("button", "The given MessageBoxButton is not supported by the Silverlight MessageBox.");
                        }
                }

                MessageBoxResult messageBoxResult = MessageBox.Show(message, caption, silverlightMessageBoxButton);

                // Mapping: for YesNo, OK gives Yes and Cancel gives No. For RetryCancel, OK gives
                // Retry, and Cancel falls to the cast below.
                if ((messageBoxResult == MessageBoxResult.Cancel) && (button == MaxMessageBoxButton.YesNo))
                {
                    result = MaxMessageBoxResult.No;
                }
                else if ((messageBoxResult == MessageBoxResult.OK) && (button == MaxMessageBoxButton.YesNo))
                {
                    result = MaxMessageBoxResult.Yes;
                }
                else if ((messageBoxResult == MessageBoxResult.OK) && (button == MaxMessageBoxButton.RetryCancel))
                {
                    result = MaxMessageBoxResult.Retry;
                }
                else
                {
                    // This cast assumes MaxMessageBoxResult uses the same numeric values as
                    // MessageBoxResult for OK and Cancel.
                    result = (MaxMessageBoxResult)messageBoxResult;
                }
            }

            return result;
        }

        /// <summary>
        /// Notifies the MaxBridge that the apply has been completed.
        /// </summary>
        /// <param name="hr">The result of apply for bridge and framework purposes.</param>
        /// <param name="message">The result of apply for display purposes.</param>
        /// <remarks>Additionally, this method should be called after this object's
        /// IsDirty and IsValid properties have been set to false.
        /// </remarks>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "No doc comment needed since this is only being called in MAX.")]
        public void NotifyApplyComplete(int hr, string message)
        {
            if (this.IsHostedOutsideWIF)
            {
                try
                {
                    // Null is sent to the host as an empty string.
                    if (message == null)
                    {
                        message = string.Empty;
                    }
                    this.External.Invoke("NotifyApplyComplete", hr, message);
                }
                catch (InvalidOperationException)
                {
                    // ignore cases where failed calls to external (
                }
            }
        }

        /// <summary>
        /// Notifies the MaxBridge that the apply has been completed.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter", Justification = "These methods are called from R-Code")]
        public void NotifyApplyComplete()
        {
            // Reports success with an empty message.
            NotifyApplyComplete(S_OK, null);
        }

        /// <summary>
        /// Notifies the MaxBridge that a revert has been completed.
        /// </summary>
        /// <param name="hr">The result of revert for bridge and framework purposes.</param>
        /// <param name="message">The result of revert for display purposes.</param>
        public void NotifyRevertComplete(int hr, string message)
        {
            if (this.IsHostedOutsideWIF)
            {
                try
                {
                    if (message == null)
                    {
                        message = string.Empty;
                    }
                    this.External.Invoke("NotifyRevertComplete", hr, message);
                }
                catch (InvalidOperationException)
                {
                    // ignore cases where failed calls to external (
                }
            }
        }

        /// <summary>
        /// Notifies the MaxBridge that a revert has been completed.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter", Justification = "These methods are called from R-Code")]
        public void NotifyRevertComplete()
        {
            // Reports success with an empty message.
            NotifyRevertComplete(S_OK, null);
        }

        /// <summary>
        /// Notifies the MaxBridge that the mouse is hovering over a specific control in the plugin.
        /// </summary>
        /// <param name="controlName">The control name the mouse is currently hovering over. Null indicates the user is not hoving over any control.</param>
        public void NotifyHoverOverControl(string controlName)
        {
            if (this.IsHostedOutsideWIF)
            {
                try
                {
                    if (controlName == null)
                    {
                        // An empty string tells the host that no control is under the pointer.
                        controlName = string.Empty;
                    }
                    this.External.Invoke("NotifyHoverOverControl", controlName);
                }
                catch (InvalidOperationException)
                {
                    // ignore cases where failed calls to external 
                }
            }
        }

        /// <summary>
        /// Notifies the MaxBridge that the Plugin initiated a reboot.
        /// </summary>
        public void NotifyRebootStarted()
        {
            // This raises only the local RebootStarted event. Nothing is sent through External.
            if(RebootStarted != null)
            {
                RebootStarted(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Notifies the MaxBridge that the Plugin initiated a reboot.
        /// </summary>
        public void NotifyRebootCompleted()
        {
            // This raises only the local RebootCompleted event. Nothing is sent through External.
            if (RebootCompleted != null)
            {
                RebootCompleted(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Updates the hostname or IP address contained in the TargetHostUri property.
        /// </summary>
        /// <returns>True if the targethost from external com(original) is different than targethosturi; False otherwise</returns>
        /// <remarks>This allows the plugin to match the target host setting in the 
        /// System Control Panel.</remarks>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "No need for catch on NullReferenceException; handled by if-statement.")]
        public bool UpdateTargetHostUri()
        {
            if (IsHostedOutsideWIF)
            {
                try
                {
                    // A reply that is not a string, or is empty, leaves the target unchanged and
                    // returns false.
                    string host = this.External.Invoke("UpdateTargetHost") as string;
                    // Only the host is compared and replaced. Scheme and port come from the
                    // current target.
                    if (!string.IsNullOrEmpty(host) && host != TargetHostUri.Host)
                    {
                        UriBuilder builder = new UriBuilder(TargetHostUri);
                        builder.Host = host;
                        // Going through the property setter raises TargetHostUriChanged, and may
                        // move LastWorkingTargetHostUri when failover is handled externally.
                        TargetHostUri = builder.Uri;
                        return true;
                    }
                }
                catch(InvalidOperationException)
                {
                    // ignore cases where failed calls to external (
                }
            }

            return false;
        }

        #endregion

        #region Events

        /// <summary>
        /// Occurs when the MaxBridge requests the current setting be refreshed.
        /// </summary>
        public event EventHandler RefreshRequested;

        /// <summary>
        /// Occurs when the MaxBridge requests the current setting be applied.
        /// </summary>
        public event EventHandler ApplyRequested;

        /// <summary>
        /// Occurs when the MaxBridge requests the current setting be reverted.
        /// </summary>
        public event EventHandler RevertRequested;

        /// <summary>
        /// Occurs when the DUT is going to reboot.
        /// </summary>
        public event EventHandler RebootStarted;

        /// <summary>
        /// Occurs after the DUT has rebooted.
        /// </summary>
        public event EventHandler RebootCompleted;

        /// <summary>
        /// Occurs when the MaxBridge requests that the current setting focus and go into rename mode.
        /// </summary>
        public event EventHandler FocusRenameRequested;

        /// <summary>
        /// Occurs when the MaxBridge requests that the current setting display its warning message.
        /// </summary>
        public event EventHandler<MessageEventArgs> WarningMessageRequested;

        /// <summary>
        /// Occurs when the MaxBridge asks the plugin to show the NI Auth login page
        /// </summary>
        [Obsolete("Use ExternalHostApp.Current.Authenticator instead of NIAuthenticator.Instance")]
        public event EventHandler NIAuthRecreating;

        /// <summary>
        /// Occurs when the NI Auth session has been created.
        /// </summary>
        [Obsolete("Use ExternalHostApp.Current.Authenticator instead of NIAuthenticator.Instance")]
        public event EventHandler NIAuthRecreated;

        /// <summary>
        /// Occurs when the value of the device connection status has changed in the Silverlight code
        /// </summary>
        public event EventHandler IsConnectedChanged;

        /// <summary>
        /// Occurs when the value of the IsSysWebServerRunning has changed on the Silverlight side.
        /// This only occurs when the value is set from Silverlight via the scriptable object
        /// and does not operate on the mxSys object direct. 
        /// </summary>
        public event EventHandler IsSysWebServerRunningChanged;

        /// <summary>
        /// Occurs when the value of the IsSysWebServerKnown has changed on the Silverlight side.
        /// This only occurs when the value is set from Silverlight via the scriptable object
        /// and does not operate on the mxSys object direct. 
        /// </summary>
        public event EventHandler IsSysWebServerKnownChanged;

        /// <summary>
        /// Occurs when the TargetHostUri has changed on the Silverlight side.
        /// </summary>
        /// <remarks>
        /// This API is called from the backing scriptable object code for settings
        /// pages hosted in the plug-in framework.
        /// </remarks>
        public event EventHandler TargetHostUriChanged;

        /// <summary>
        /// Occurs when the LastWorkingTargetHostUri has changed on the Silverlight side.
        /// </summary>
        public event EventHandler LastWorkingTargetHostUriChanged;

        #endregion

        #region Private Members

        /// <summary>
        /// Non-null from the start of the handshake until a failed handshake clears it.
        /// IsHostedOutsideWIF is derived solely from this field.
        /// </summary>
        private ScriptObject _external;
        private ExternalHostApp.ScriptableObject _scriptableObject;

        private NationalInstruments.SystemApi.mxSysFramework _sysFramework;

        private System.Uri _targetUri;
        /// <summary>
        /// Never null after construction. It is replaced wholesale by the scriptable setter, or
        /// updated in place when the port changes.
        /// </summary>
        private Uri[] _altTargetUris;
        private Uri _lastWorkingTargetUri;
        private string _targetMacAddress;

        private MaxAuthenticator _maxAuthenticator;

        private bool _externalHostHandlesFailover;

        #endregion

        #region Scriptable Object

        /// <summary>
        /// This scriptable object implements the portable Silverlight external API for the MAX plug-in.
        /// </summary>
        public class ScriptableObject 
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="ScriptableObject"/> class.
            /// </summary>
            internal ScriptableObject()
            {
            }

            /// <summary>
            /// Gets or sets the value of host name redirection.
            /// </summary>
            [ScriptableMember]
            public string RedirectTarget
            {
                get
                {
                    return _owner.TargetHostUri.Host;
                }
                set
                {
                    if (_owner != null)
                    {
                        // Only the host is replaced, and scheme and port are kept. The alternates
                        // are not touched.
                        UriBuilder builder = new UriBuilder(_owner.TargetHostUri);
                        builder.Host = value;
                        _owner.TargetHostUri = builder.Uri;
                    }
                }
            }

            /// <summary>
            /// Gets or sets the IP address of host name redirection.
            /// </summary>
            [ScriptableMember]
            public string AlternateRedirectTargets
            {
                get
                {
                    StringBuilder hosts = new StringBuilder();
                    foreach (Uri uri in _owner._altTargetUris)
                    {
                        if (hosts.Length > 0)
                        {
                            // The output is newline-separated, and this setter takes it back as
                            // well as the semicolons of the AlternateRedirectTargets query
                            // parameter. For example, alternates a and b read back as "a\nb".
                            hosts.Append("\n");
                        }

                        hosts.Append(uri.Host);
                    }

                    return hosts.ToString();
                }
                set
                {
                    if (_owner != null)
                    {
                        if (string.IsNullOrEmpty(value))
                        {
                            // Null or empty input clears the list to an empty array, never null.
                            _owner._altTargetUris = new Uri[0];
                        }
                        else
                        {
                            string[] hosts = value.Split(';', '\n');
                            _owner._altTargetUris = new Uri[hosts.Length];
                            // New alternates take scheme and port from the current target, not
                            // from the previous alternates.
                            UriBuilder builder = new UriBuilder(_owner.TargetHostUri);
                            for (int i = 0; i < hosts.Length; i++)
                            {
                                builder.Host = hosts[i];
                                _owner._altTargetUris[i] = builder.Uri;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Gets or sets the port over which to route NISysCfg calls
            /// </summary>
            [ScriptableMember]
            public string TargetPort
            {
                get
                {
                    return _owner.TargetHostUri.Port.ToString();
                }
                set
                {
                    // The value must be decimal integer text, otherwise the parse throws to the
                    // script caller. Zero is ignored and leaves every URI unchanged.
                    int port = int.Parse(value);
                    if (_owner != null && port != 0)
                    {
                        //Update the targetUri with the new port
                        UriBuilder uriBuilder = new UriBuilder(_owner.TargetHostUri);
                        uriBuilder.Port = port;
                        // ServerPort is updated before TargetHostUri is assigned, so
                        // TargetHostUriChanged handlers already see the new port on the framework.
                        _owner._sysFramework.ServerPort = port;
                        _owner.TargetHostUri = uriBuilder.Uri;

                        //Update the altTargetUris with the new port
                        for (int i = 0; i < _owner._altTargetUris.Length; i++)
                        {
                            // All alternates get the same port as the target, keeping their hosts.
                            uriBuilder = new UriBuilder(_owner._altTargetUris[i]);
                            uriBuilder.Port = port;
                            _owner._altTargetUris[i] = uriBuilder.Uri;
                        }

                        //Update the lastWorking uri with the new port as as well
                        uriBuilder = new UriBuilder(_owner.LastWorkingTargetHostUri);
                        uriBuilder.Port = port;
                        // Owner is only non-null while _external is set, from the start of the
                        // handshake until a failed handshake clears both. So the
                        // hosted-outside-WIF check in this setter passes here. If the value
                        // already equals the current last working URI, the setter changes nothing
                        // and raises no event.
                        _owner.LastWorkingTargetHostUri = uriBuilder.Uri;
                    }
                }
            }

            /// <summary>
            /// Gets or sets if the plugin has uninitialized necessary credentials (but not fatal)
            /// </summary>
            /// <remarks>
            /// PXI systems have no web-server and thus no authentication or operation will be valid.
            /// </remarks>
            [ScriptableMember]
            public bool IsConnected
            {
                get
                {
                    return _owner.SysApiFramework.IsTargetConnected;
                }
                set
                {
                    if (_owner != null)
                    {
                        // The change event is raised on every assignment, even when the value is
                        // unchanged.
                        _owner.SysApiFramework.IsTargetConnected = value;
                        _owner.OnIsConnectedChanged();
                    }
                }
            }

            /// <summary>
            /// Gets or sets if the client machine has the web-server running
            /// </summary>
            /// <remarks>
            /// PXI systems have no web-server although they are communicative
            /// and thus contain an authorizationToken
            /// </remarks>
            [ScriptableMember]
            public bool IsSysWebServerRunning
            {
                get
                {
                    return _owner.SysApiFramework.IsWebServerRunning;
                }
                set
                {
                    if (_owner != null)
                    {
                        // The change event is raised on every assignment, even when the value is
                        // unchanged.
                        _owner.SysApiFramework.IsWebServerRunning = value;
                        _owner.OnIsSysWebServerRunningChanged();
                    }
                }
            }

            /// <summary>
            /// Gets or sets if the target device is known to have a running web server.
            /// </summary>
            /// <remarks>
            /// This is necessary to know whether we've checked if the UUT has a running web server or not.
            /// The difference between IsSysWebServerRunning and IsSysWebServerKnown is that the latter
            /// indicates NISysCfg has determined who the web server is, but says whether or not it's running.
            /// PXI systems on the browser have no web-server, so we don't care about this value.
            /// PXI systems in the plugin framework (MAX) are communicative.
            /// </remarks>
            [ScriptableMember]
            public bool IsSysWebServerKnown
            {
                get
                {
                    return _owner.SysApiFramework.IsWebServerKnown;
                }
                set
                {
                    if (_owner != null)
                    {
                        bool oldValue = _owner.SysApiFramework.IsWebServerKnown;
                        // The new value is stored before UpdateAuthCredentials runs, because that
                        // method only reads credentials when IsWebServerKnown is already true.
                        _owner.SysApiFramework.IsWebServerKnown = value;
                        //Now handle the credentials from the unknown -> known transition within the silverlight code
                        if (value && !oldValue)
                        {
                            _owner.UpdateAuthCredentials();
                        }
                        _owner.OnIsSysWebServerKnownChanged();
                    }
                }
            }
            /// <summary>
            /// Creates an authenticated session on the operating system's XSRF system using 
            /// the given username and password. If successful, each page request to the 
            /// operating system session will be accompanied by an X-XSRF-Token header that 
            /// prevents XSRF attacks.
            /// </summary>
            /// <param name="sessionCookie">The X-XSRF-Token preventing XSRF attacks.</param>
            /// <param name="username">The username of the user on the targeted machine.</param>
            /// <param name="password">The password of the user on the targeted machine.</param>
            /// <param name="salt">The salt to use for encrypting the password on the targeted machine.</param>
            /// <param name="key">The encryption key to use for encrypting the password on the targeted machine.</param>
             [ScriptableMember]
             public void CreateNIAuthSession(string sessionCookie, string username, string password, string salt, string key)
            {
                if (_owner != null)
                {
                    // The parameter order differs here: the cookie comes first from script but
                    // third in ChangeCredentials.
                    _owner._maxAuthenticator.ChangeCredentials(username, password, sessionCookie, salt, key);
                }
            }

            /// <summary>
            /// Requests that the current setting be refreshed.
            /// </summary>
             [ScriptableMember]
             public void Refresh()
            {
                if (_owner != null)
                {
                    _owner.OnRefreshRequested();
                }
            }

            /// <summary>
            /// Requests that the current setting be applied.
            /// </summary>
             [ScriptableMember]
             public void BeginApply()
            {
                if (_owner != null)
                {
                    _owner.OnApplyRequested();
                }
            }

            /// <summary>
            /// Requests that the current setting be reverted.
            /// </summary>
             [ScriptableMember]
             public void BeginRevert()
            {
                if (_owner != null)
                {
                    _owner.OnRevertRequested();
                }
            }

            /// <summary>
            /// Requests that the current node go into rename mode and refocus the text box.
            /// </summary>
             [ScriptableMember]
             public void FocusRename()
            {
                if (_owner != null)
                {
                    _owner.OnFocusRenameRequested();
                }
            }

            /// <summary>
            /// Notifies the Silverlight application that there is new data available based on the underlying
            /// model code.
            /// </summary>
             [ScriptableMember]
             public void NotifyNewViewDataAvailable()
             {
                 if (_owner != null)
                 {
                     _owner.OnNewViewDataAvailable();
                 }
             }

            /// <summary>
            /// Gets or sets the owning <see cref="ExternalHostApp"/> instance.
            /// </summary>
            internal ExternalHostApp Owner
            {
                get 
                {
                    return _owner; 
                }

                set 
                {
                    _owner = value; 
                }
            }

            private ExternalHostApp _owner;
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// Raised when the host calls NotifyNewViewDataAvailable on the scriptable object.
        /// </summary>
        internal event EventHandler NewViewDataAvailable;

        /// <summary>
        /// Called when RefreshRequested.
        /// </summary>
        private void OnRefreshRequested()
        {
            if (this.RefreshRequested != null)
            {
                this.RefreshRequested(this, new EventArgs());
            }
        }

        /// <summary>
        /// Called when ApplyRequested.
        /// </summary>
        private void OnApplyRequested()
        {
            if (this.ApplyRequested != null)
            {
                this.ApplyRequested(this, new EventArgs());
            }
            else
            {
                // With no subscriber, S_FALSE is reported at once, so the host still receives an
                // apply completion instead of waiting for one.
                this.NotifyApplyComplete(S_FALSE, string.Empty);
            }
        }

        /// <summary>
        /// Called when RevertRequested.
        /// </summary>
        private void OnRevertRequested()
        {
            if (this.RevertRequested != null)
            {
                this.RevertRequested(this, new EventArgs());
            }
            else
            {
                // With no subscriber, S_FALSE is reported at once, so the host still receives a
                // revert completion.
                this.NotifyRevertComplete(S_FALSE, string.Empty);
            }
        }

        /// <summary>
        /// Called when FocusRenameRequested.
        /// </summary>
        private void OnFocusRenameRequested()
        {
            if (this.FocusRenameRequested != null)
            {
                this.FocusRenameRequested(this, new EventArgs());
            }
        }

        /// <summary>
        /// Called when WarningMessageRequested.
        /// </summary>
        /// <param name="message">The message.</param>
        private void OnWarningMessageRequested(string message)
        {
            if (this.WarningMessageRequested != null)
            {
                this.WarningMessageRequested(this, new MessageEventArgs(message));
            }
        }

        /// <summary>
        /// Invokes the NIAuthRecreated event.
        /// </summary>
        internal void OnNIAuthRecreated()
        {
            if (this.NIAuthRecreated != null)
            {
                this.NIAuthRecreated(this, new EventArgs());
            }
        }

        /// <summary>
        /// Invokes the NIAuthRecreating event.
        /// </summary>
        internal void OnNIAuthRecreating()
        {
            if (this.NIAuthRecreating != null)
            {
                this.NIAuthRecreating(this, new EventArgs());
            }
        }

        /// <summary>
        /// Invokes the IsConnectedChanged event.
        /// </summary>
        private void OnIsConnectedChanged()
        {
            if (this.IsConnectedChanged != null)
            {
                this.IsConnectedChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// Invokes the IsSysWebServerRunningChanged event.
        /// </summary>
        private void OnIsSysWebServerRunningChanged()
        {
            if (this.IsSysWebServerRunningChanged != null)
            {
                this.IsSysWebServerRunningChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// Invokes the IsSysWebServerKnownChanged event.
        /// </summary>
        private void OnIsSysWebServerKnownChanged()
        {
            if (this.IsSysWebServerKnownChanged != null)
            {
                this.IsSysWebServerKnownChanged(this, new EventArgs());
            }
        }

        void OnTargetHostUriChanged()
        {
            if(TargetHostUriChanged != null)
            {
                TargetHostUriChanged(this, new EventArgs());
            }
        }

        void OnLastWorkingTargetHostUriChanged()
        {
            if(LastWorkingTargetHostUriChanged != null)
            {
                LastWorkingTargetHostUriChanged(this, new EventArgs());
            }
        }

        void OnNewViewDataAvailable()
        {
            if (NewViewDataAvailable != null)
            {
                NewViewDataAvailable(this, new EventArgs());
            }
        }

        private string LastSessionCookieString { get; set; }

        #endregion

        #region Other Members

        /// <summary>
        /// Pulls the session credentials from the host into the authenticator. It runs after a
        /// successful handshake and when IsSysWebServerKnown turns true. It does nothing unless
        /// hosted outside WIF and the web server is known.
        /// </summary>
        private void UpdateAuthCredentials()
        {
            //Make sure we possibly have authentication credentials and that we know they have a web-server so we can login!
            if (IsHostedOutsideWIF && _sysFramework.IsWebServerKnown)
            {
                string user = null;
                string cookie = null;
                string pass = null;
                string salt = null;
                string key = null;
                try //Handle potential errors where we could be accessing a setting that doesn't exist because the MAXInteroper had a newer build than the silverlight code
                {
                    user = this.External.GetProperty("NIAuthSessionUsername") as string;
                    cookie = this.External.GetProperty("NIAuthSessionCookie") as string;
                    // Password, salt and key are read only when both username and cookie are
                    // non-empty. Otherwise they stay null.
                    if (!(string.IsNullOrEmpty(user) || string.IsNullOrEmpty(cookie)))
                    {
                        pass = this.External.GetProperty("NIAuthSessionPassword") as string;
                        salt = this.External.GetProperty("NIAuthSessionSalt") as string;
                        key = this.External.GetProperty("NIAuthSessionKey") as string;
                    }
                }
                catch (InvalidOperationException)
                {
                    // ignore cases where failed calls to external (
                }

                // This call is made even when the reads above failed or were skipped, so the
                // authenticator is always updated, possibly with nulls.
                _maxAuthenticator.ChangeCredentials(user, pass, cookie, salt, key);
            }
        }

        #endregion

        #region Result Codes

        /// <summary>
        /// These are COM-style result codes passed to the host as the hr argument. S_FALSE is what
        /// the host receives when no handler answers an apply or revert request.
        /// </summary>
        public const int S_OK = 0;
        public const int S_FALSE = 1;

        /// <summary>
        /// The unchecked cast is needed because these HRESULT values exceed int.MaxValue as
        /// literals and become negative ints.
        /// </summary>
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int E_NOTIMPL = unchecked((int)0x80004001);

        #endregion
    }
}
