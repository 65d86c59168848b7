using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using ni.auth.client;
using NationalInstruments.SystemApi;

namespace NationalInstruments.Config.MAX
{
    /// <summary>
    /// Wrapper for NIAuthenticator, providing compatibility with the NIAuthenticator
    /// version distributed with LabVIEW 2009.
    /// </summary>
    public class MaxAuthenticator : IAuthenticator2, IAuthenticator
    {
        /// <summary>
        /// This constructor is internal so ExternalHostApp.Current can have ownership
        /// of the instance.
        /// </summary>
        internal MaxAuthenticator()
        {
        }

        /// <inheritdoc/>
        public Uri HostUri
        {
            get { return CurrentAuthenticator.Host; }
        }

        /// <inheritdoc/>
        public Uri RequiredBaseUri
        {
            get { return HostUri; }
        }

        /// <summary>
        /// Updates the authenticator's HostUri to the target of the
        /// ExternalHostApp, but only if the values are different.
        /// </summary>
        internal void UpdateHostUri()
        {
            // Rebuilding keeps the current credentials, cookie, salt and key, but the cookie is
            // passed in non-Netscape format (false) because it comes from the cookie object's
            // ToString.
            if (CurrentAuthenticator.Host != ExternalHostApp.Current.LastWorkingTargetHostUri)
            {
                string username = CurrentAuthenticator.Username;
                string password = CurrentAuthenticator.Password;
                string cookieString = CurrentAuthenticator.SessionCookie == null ?
                    string.Empty : CurrentAuthenticator.SessionCookie.ToString();
                string base64Salt = (CurrentAuthenticator.Salt == null) ? null : Convert.ToBase64String(CurrentAuthenticator.Salt);
                string base64Key = (CurrentAuthenticator.Key == null) ? null : Convert.ToBase64String(CurrentAuthenticator.Key);
                CreateNIAuth(username, password, cookieString, false, base64Salt, base64Key);
            }
        }

        #region Login

        /// <inheritdoc/>
        public string Username
        {
            get { return CurrentAuthenticator.Username; }
        }

        /// <inheritdoc/>
        public string Password
        {
            get { return CurrentAuthenticator.Password; }
        }

        /// <inheritdoc/>
        public bool IsReadyForUse
        {
            get
            {
                EnsureInitialized();
                return _currentNIAuthenticator != null;
            }
        }

        internal void ChangeCredentials(string username, string password, string netscapeCookieString, string base64Salt, string base64Key)
        {
            // Comparison ignores case for the username alone, so a username differing only in
            // case does not rebuild the authenticator; permissions are refreshed either way.
            if (!CredentialsMatchCurrent(username, password, netscapeCookieString))
            {
                CreateNIAuth(username, password, netscapeCookieString, true, base64Salt, base64Key);
                _currentCookieString = netscapeCookieString;
            }

            BeginUpdatePermissions();
        }

        private bool CredentialsMatchCurrent(string username, string password, string netscapeCookie)
        {
            return _currentNIAuthenticator != null
                && string.Equals(_currentNIAuthenticator.Username, username, StringComparison.InvariantCultureIgnoreCase)
                && string.Equals(_currentNIAuthenticator.Password, password, StringComparison.Ordinal)
                && string.Equals(_currentCookieString, netscapeCookie, StringComparison.Ordinal);
        }

        private NIAuthenticator CurrentAuthenticator
        {
            get
            {
                EnsureInitialized();
                return _currentNIAuthenticator;
            }
            set
            {
                // Handlers move from the authenticator being replaced to the new one, so an old
                // instance raises no events into this object.
                if (_currentNIAuthenticator != null)
                {
                    _currentNIAuthenticator.PermissionsChanged -= Authenticator_PermissionsChanged;
                    _currentNIAuthenticator.LoginCompleted -= Authenticator_LoginCompleted;
                    _currentNIAuthenticator.LogoutCompleted -= Authenticator_LogoutCompleted;
                }

                value.PermissionsChanged += Authenticator_PermissionsChanged;
                value.LoginCompleted += Authenticator_LoginCompleted;
                value.LogoutCompleted += Authenticator_LogoutCompleted;

                _currentNIAuthenticator = value;
            }
        }

        private void EnsureInitialized()
        {
            // The shared instance is adopted only when not hosted outside WIF; otherwise the
            // authenticator stays null until CreateNIAuth runs, and members using it see null.
            if (_currentNIAuthenticator == null && (!ExternalHostApp.Current.IsHostedOutsideWIF)
                && (NIAuthenticator.Instance != null))
            {
                _permissions = new List<Permission>(NIAuthenticator.Instance.Permissions);
                PermissionsAreKnown = true;
                CurrentAuthenticator = NIAuthenticator.Instance;
            }
        }

        private void CreateNIAuth(string username, string password, string cookieString, bool isNetscapeFormat,
            string base64Salt, string base64Key)
        {
            // The host is notified before and after the swap so it can react to the authenticator
            // being replaced.
            ExternalHostApp.Current.OnNIAuthRecreating();

            NIAuthenticator newAuthenticator = null;
            // A username and a cookie are both needed to restore a session; otherwise, or if
            // construction throws, an anonymous authenticator for the same host is used.
            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(cookieString))
            {
                try
                {
                    newAuthenticator = new NIAuthenticator(ExternalHostApp.Current.LastWorkingTargetHostUri, cookieString, isNetscapeFormat,
                        username, password, base64Salt, base64Key);
                }
                catch (Exception)
                {
                    // It is safe to swallow the exception here - the authenticator will remain supplied
                    // with null credentials, and the newAuthenticator reference will be reverted back
                    // to the default constructor below.
                }
            }
            if (newAuthenticator == null)
            {
                newAuthenticator = new NIAuthenticator(ExternalHostApp.Current.LastWorkingTargetHostUri);
            }

            CurrentAuthenticator = newAuthenticator;
            ExternalHostApp.Current.OnNIAuthRecreated();
        }
        #endregion

        #region Permissions

        /// <inheritdoc/>
        public bool PermissionsAreKnown
        {
            get
            {
                EnsureInitialized();
                return _permissionsAreKnown;
            }
            private set
            {
                _permissionsAreKnown = value;
            }
        }

        /// <inheritdoc/>
        public bool HasPermission(string permissionString)
        {
            if (permissionString == null)
            {
                throw new ArgumentNullException("permissionString");
            }

            bool isSysApiReadPermission = (permissionString == SysApiReadPermissionString);
            // Once a SysApi test read has finished, its result overrides the listed permissions,
            // but only for the read permission.
            if (isSysApiReadPermission && _sysapiReadSucceeded.HasValue) // Only infer sysapi success in specific cases
            {
                return _sysapiReadSucceeded.Value;
            }
            else if (PermissionsAreKnown && ContainsPermission(_permissions, permissionString))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // Starts an async call to update the permissions, but does not wait.
        // Since this call is async, we need a reliable way to tell when it's done. 
        // (But note: PermissionsAreKnown is set even if no response is received!)
        // When complete, a PermissionsChanged event is raised.

        /// <inheritdoc/>
        public void BeginUpdatePermissions()
        {
            // Skips the call when the web server is unknown or stopped; PermissionsAreKnown and
            // the events stay unchanged in that case.
            if (!(ExternalHostApp.Current.SysApiFramework.IsWebServerKnown && ExternalHostApp.Current.SysApiFramework.IsWebServerRunning))
            {
                return; // Simulator or webserver off - connection will not succeed, don't attempt
            }

            try
            {
                CurrentAuthenticator.UpdatePermissions();
                SysApiTestConnection();
            }
            catch (NIAuthenticator.OperationInProgressException)
            {
                // At most one login or logout operation can be in progress at a time.
                // The UI should always initiate new login/logout operations from the 
                // *Completed event handlers, to prevent this from happening.
                return;
            }
            catch (CookieException)
            {
                // At startup, the host is not yet set up for webserver communications, 
                // the cookie isn't in the correct format, and creating the NIAuth fails.
                // It should be OK to suppress this execption, but flag that we don't have new information
                return;
            }
        }

        /// <summary>
        /// Attempts an asynchronous SysApi read, to see if a connection is really possible.
        /// </summary>
        /// <remarks>SysApi isn't needed for most MAX functionality, so this is not invoked
        /// automatically (e.g., using AutoEnumReactor as in the SEP).  However, if an application
        /// detects that SysApi is being used (e.g., on a SystemDataProviderHandle), it can
        /// call this method and the application view will be updated appropriately if there
        /// are connectivity problems.</remarks>
        private void SysApiTestConnection()
        {
            // At most one test read runs at a time; calls made meanwhile are dropped, not queued.
            if (!_sysapiReadInProgress)
            {
                _sysapiReadInProgress = true;
                ExternalHostApp.Current.SysApiFramework.EnumSystemExperts(
                    "//" + HostUri.Host + "/nisyscfg",
                    SysApiTestConnectionCallback,
                    null);
            }
        }

        private void SysApiTestConnectionCallback(System.Collections.Generic.IEnumerable<mxSysExpertInfo> experts, mxSysErrorCode result, object userData)
        {
            _sysapiReadInProgress = false;
            bool? oldSysapiReadSucceeded = _sysapiReadSucceeded;

            // Any non-negative result counts as success; the invalid-expert-name error also does,
            // since the server did answer the request.
            _sysapiReadSucceeded = ((int)result >= 0 || (int)result == ExpertNameInvalidErrorCode);

            if (PermissionsAreKnown && (_sysapiReadSucceeded != oldSysapiReadSucceeded))
            {
                // Raised with the same list as old and new so listeners re-query HasPermission
                // after the read result changes.
                OnPermissionsChanged(_permissions, _permissions);
            }
        }

        /// <inheritdoc/>
        public event MaxPermissionsChangedEventHandler PermissionsChanged;

        protected void OnPermissionsChanged(List<Permission> oldPermissions, List<Permission> newPermissions)
        {
            // The listed read permission replaces the test-read result whenever it is present in
            // either list, so a permission update can reset the inferred value.
            bool sysApiReadSucceeded = ContainsPermission(newPermissions, SysApiReadPermissionString);
            if (sysApiReadSucceeded || ContainsPermission(oldPermissions, SysApiReadPermissionString))
            {
                _sysapiReadSucceeded = sysApiReadSucceeded;
            }

            if (PermissionsChanged != null)
            {
                MaxPermissionsChangedEventArgs args = new MaxPermissionsChangedEventArgs(oldPermissions.ToArray(), newPermissions.ToArray());
                PermissionsChanged(this, args);
            }
        }

        private static bool ContainsPermission(List<Permission> permissions, string permissionName)
        {
            foreach (Permission perm in permissions)
            {
                if (permissionName == perm.Name)
                {
                    return true;
                }
            }
            return false;
        }

        private void Authenticator_PermissionsChanged(object sender, PermissionsChangedEventArgs args)
        {
            bool permissionsChanged = false;
            // Lists are compared as sets by Permission equality; order and duplicates do not count
            // as a change.
            List<Permission> newPermissions = new List<Permission>(args.Permissions);
            if (PermissionsAreKnown)
            {
                // Check for new permissions
                foreach (Permission permission in newPermissions)
                {
                    if (!_permissions.Contains(permission))
                    {
                        permissionsChanged = true;
                        break;
                    }
                }
                // Check for removed permissions
                if (!permissionsChanged)
                {
                    foreach (Permission permission in _permissions)
                    {
                        if (!newPermissions.Contains(permission))
                        {
                            permissionsChanged = true;
                            break;
                        }
                    }
                }
            }
            else
            {
                permissionsChanged = true;
                // The first update after permissions were unknown always raises
                // PermissionsChanged, even if the list is empty.
                PermissionsAreKnown = true; // As soon as we receive an update, we know the permissions
            }

            if (permissionsChanged)
            {
                List<Permission> oldPermissions =
                    (_permissions == null) ? new List<Permission>() : _permissions;    // needed for backwards compatibility w/ 10.0
                _permissions = newPermissions;
                OnPermissionsChanged(oldPermissions, newPermissions);
            }
        }
        #endregion

        #region LoginLogout

        /// <inheritdoc/>
        public event MaxLoginLogoutEventHandler LoginCompleted;

        private void Authenticator_LoginCompleted(object sender, LoginCompletedEventArgs args)
        {
            if (LoginCompleted != null)
            {
                MaxLoginLogoutEventArgs maxArgs = new MaxLoginLogoutEventArgs(args);
                LoginCompleted(this, maxArgs);
            }

            SysApiTestConnection();
        }

        /// <inheritdoc/>
        public event MaxLoginLogoutEventHandler LogoutCompleted;

        private void Authenticator_LogoutCompleted(object sender, LogoutCompletedEventArgs args)
        {
            if (LogoutCompleted != null)
            {
                MaxLoginLogoutEventArgs maxArgs = new MaxLoginLogoutEventArgs(args);
                LogoutCompleted(this, maxArgs);
            }

            SysApiTestConnection();
        }
        #endregion

        #region WebRequest

        /// <inheritdoc/>
        public WebRequest CreateWebRequest(Uri uri)
        {
            Uri target = HostUri;
            // Scheme, host and port must match HostUri, case-insensitively; the path may differ.
            if (Uri.Compare(uri, target, UriComponents.SchemeAndServer | UriComponents.Port,
                UriFormat.Unescaped, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                throw new InvalidOperationException("Cannot create the authenticated web request. The scheme, server, and port must match the authenticator's HostUri");
            }

            return CurrentAuthenticator.CreateWebRequest(uri);
        }

        /// <inheritdoc/>
        public WebRequest CreateWebRequest(string resourcePath)
        {
            UriBuilder uriBuilder = new UriBuilder(HostUri);
            // Replaces only the path of HostUri; scheme, host and port always come from the
            // authenticator.
            uriBuilder.Path = resourcePath;
            return CurrentAuthenticator.CreateWebRequest(uriBuilder.Uri);
        }
        #endregion

        #region Encryption

        public byte[] EncryptKey
        {
            get
            {
                LoadEncryptionMembers();
                return (byte[])_encryptKeyInfo.GetValue(_currentNIAuthenticator, null);
            }
        }

        public byte[] Decrypt(byte[] key, byte[] cipherText)
        {
            LoadEncryptionMembers();
            object[] arguments = new object[] { key, cipherText, null };
            // The result comes back through the third, by-ref argument, which reflection writes
            // into the array.
            _decryptInfo.Invoke(null, arguments);
            return (byte[])arguments[2];
        }

        public byte[] Encrypt(byte[] key, byte[] data)
        {
            LoadEncryptionMembers();
            object[] arguments = new object[] { key, data, null };
            _encryptInfo.Invoke(null, arguments);
            return (byte[])arguments[2];
        }

        public void BeginOpenEncryptKey(AsyncCallback callback, object state)
        {
            LoadEncryptionMembers();

            // We need to provide the correct IAsyncResult to the callers.
            EncryptKeyState arguments = new EncryptKeyState
            {
                OriginalAuthenticator = _currentNIAuthenticator,
                Callback = callback,
                State = state
            };

            // The caller's callback is wrapped so it receives an AsyncResultWrapper, which
            // EndOpenEncryptKey requires.
            AsyncCallback wrappedCallback = arguments.DoWrappedCallback;
            _beginOpenInfo.Invoke(_currentNIAuthenticator, new object[] { wrappedCallback, arguments });
        }

        public byte[] EndOpenEncryptKey(IAsyncResult result)
        {
            LoadEncryptionMembers();
            AsyncResultWrapper wrapper = result as AsyncResultWrapper;
            if (wrapper == null)
            {
                throw new ArgumentException("EndOpenEncryptKey was called with the wrong IAsyncResult", "result");
            }

            try
            {
                // Ends on the authenticator that began the call, even if CreateNIAuth has since
                // replaced the current one.
                return (byte[])_endOpenInfo.Invoke(wrapper.InternalState.OriginalAuthenticator, new object[] { wrapper.NIAuthResult });
            }
            catch (Exception ex)
            {
                // NIAuthenticator throws a non-public exception that
                // includes the response code. Re-throw a WebException
                // based on that information.
                ThrowWebExceptionIfOperationFailed(ex);
                // Reached only when the exception has no Code property; it is then rethrown
                // unchanged.
                throw;
            }
        }

        public void BeginCloseEncryptKey(AsyncCallback callback, object state)
        {
            LoadEncryptionMembers();

            // We need to provide the correct IAsyncResult to the callers.
            EncryptKeyState arguments = new EncryptKeyState
            {
                OriginalAuthenticator = _currentNIAuthenticator,
                Callback = callback,
                State = state
            };

            AsyncCallback wrappedCallback = arguments.DoWrappedCallback;
            _beginCloseInfo.Invoke(_currentNIAuthenticator, new object[] { wrappedCallback, arguments });
        }

        public void EndCloseEncryptKey(IAsyncResult result)
        {
            LoadEncryptionMembers();
            AsyncResultWrapper wrapper = result as AsyncResultWrapper;
            if (wrapper == null)
            {
                throw new ArgumentException("EndCloseEncryptKey was called with the wrong IAsyncResult", "result");
            }

            try
            {
                _endCloseInfo.Invoke(wrapper.InternalState.OriginalAuthenticator, new object[] { wrapper.NIAuthResult });
            }
            catch (Exception ex)
            {
                // NIAuthenticator throws a non-public exception that
                // includes the response code. Re-throw a WebException
                // based on that information.
                ThrowWebExceptionIfOperationFailed(ex);
                throw;
            }
        }

        /// <summary>
        /// Encryption members are looked up by reflection once per process, because the loaded
        /// NIAuthenticator may lack them. Every later call throws NotSupportedException if
        /// EncryptKey was not found.
        /// </summary>
        private static void LoadEncryptionMembers()
        {
            if (!_encryptionMembersInitialized)
            {
                // Set before the lookup, so a failed lookup is never retried.
                _encryptionMembersInitialized = true;

                Type authType = typeof(NIAuthenticator);
                _encryptKeyInfo = authType.GetProperty("EncryptKey", typeof(byte[]));
                if (_encryptKeyInfo != null)
                {
                    _decryptInfo = authType.GetMethod("Decrypt",
                        BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod,
                        null,
                        new[] { typeof(byte[]), typeof(byte[]), typeof(byte[]).MakeByRefType() },
                        null);

                    _encryptInfo = authType.GetMethod("Encrypt",
                        BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod,
                        null,
                        new[] { typeof(byte[]), typeof(byte[]), typeof(byte[]).MakeByRefType() },
                        null);

                    _beginOpenInfo = authType.GetMethod("BeginOpenEncryptKey",
                        new[] { typeof(AsyncCallback), typeof(object) });

                    _endOpenInfo = authType.GetMethod("EndOpenEncryptKey",
                        new[] { typeof(IAsyncResult) });

                    _beginCloseInfo = authType.GetMethod("BeginCloseEncryptKey",
                        new[] { typeof(AsyncCallback), typeof(object) });

                    _endCloseInfo = authType.GetMethod("EndCloseEncryptKey",
                        new[] { typeof(IAsyncResult) });
                }
            }

            if (_encryptKeyInfo == null)
            {
                throw new NotSupportedException("The currently loaded version of NIAuthenticator does not support encryption.");
            }
        }

        private void ThrowWebExceptionIfOperationFailed(Exception ex)
        {
            // Only GetServerPublicKey requests will hit this point,
            // and any response code other than 200 is a failure.
            // The reflected call wraps what it throws, so the coded exception is the inner one.
            if (ex is TargetInvocationException)
            {
                ex = ex.InnerException;
            }

            Type exceptionType = ex.GetType();
            PropertyInfo codeInfo = exceptionType.GetProperty("Code", typeof(HttpStatusCode));
            if (codeInfo != null)
            {
                HttpStatusCode code = (HttpStatusCode)codeInfo.GetValue(ex, null);
                // A 404 is reported as ConnectFailure; every other status becomes UnknownError.
                throw new WebException(ex.Message,
                    code == HttpStatusCode.NotFound ? WebExceptionStatus.ConnectFailure : WebExceptionStatus.UnknownError);
            }
        }

        /// <summary>
        /// Gives callers their own AsyncState while keeping the inner result needed to end the
        /// call.
        /// </summary>
        private class AsyncResultWrapper : IAsyncResult
        {
            public AsyncResultWrapper(IAsyncResult niAuthResult, EncryptKeyState internalState)
            {
                _niAuthResult = niAuthResult;
                _internalState = internalState;
            }

            public object AsyncState
            {
                get { return _internalState.State; }
            }

            public System.Threading.WaitHandle AsyncWaitHandle
            {
                get { return _niAuthResult.AsyncWaitHandle; }
            }

            public bool CompletedSynchronously
            {
                get { return _niAuthResult.CompletedSynchronously; }
            }

            public bool IsCompleted
            {
                get { return _niAuthResult.IsCompleted; }
            }

            internal EncryptKeyState InternalState
            {
                get { return _internalState; }
            }

            internal IAsyncResult NIAuthResult
            {
                get { return _niAuthResult; }
            }

            private IAsyncResult _niAuthResult;
            private EncryptKeyState _internalState;
        }

        private class EncryptKeyState
        {
            public NIAuthenticator OriginalAuthenticator { get; set; }
            public AsyncCallback Callback { get; set; }
            public object State { get; set; }

            public void DoWrappedCallback(IAsyncResult niAuthResult)
            {
                if (Callback != null)
                {
                    IAsyncResult wrapper = new AsyncResultWrapper(niAuthResult, this);
                    Callback(wrapper);
                }
            }
        }
        #endregion

        #region HelperMembers
        private const string SysApiReadPermissionString = "GetSystemConfiguration";
        /// <summary>
        /// An error code from the SysApi expert enumeration that is still treated as a successful
        /// connection.
        /// </summary>
        private const int ExpertNameInvalidErrorCode = -2147220621;

        private static bool _encryptionMembersInitialized;
        private static PropertyInfo _encryptKeyInfo;
        private static MethodInfo _encryptInfo;
        private static MethodInfo _decryptInfo;
        private static MethodInfo _beginOpenInfo;
        private static MethodInfo _endOpenInfo;
        private static MethodInfo _beginCloseInfo;
        private static MethodInfo _endCloseInfo;

        private NIAuthenticator _currentNIAuthenticator;
        private string _currentCookieString;
        private List<Permission> _permissions;
        private bool _permissionsAreKnown;
        private bool _sysapiReadInProgress;
        private bool? _sysapiReadSucceeded = null;

        #endregion
    }
}
