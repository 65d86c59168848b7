// Stand-in for the sign-in client (ni.auth.client), which no package serves. The sign-in service is not
// rebuilt: a table of accounts that the host's part fills stands in for its user store, and every
// operation finishes later, on the plug-in's dispatcher.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;

namespace ni.auth.client
{
    public class Permission
    {
        public Permission(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public override bool Equals(object obj)
        {
            Permission other = obj as Permission;
            return other != null && other.Name == Name;
        }

        public override int GetHashCode()
        {
            return (Name == null) ? 0 : Name.GetHashCode();
        }
    }

    public class PermissionsChangedEventArgs : EventArgs
    {
        public PermissionsChangedEventArgs(Permission[] permissions)
        {
            Permissions = permissions;
        }

        public Permission[] Permissions { get; private set; }
    }

    public class OpCompletedEventArgs<T> : EventArgs
    {
        public OpCompletedEventArgs(HttpStatusCode code, T data, object userState)
        {
            Code = code;
            Data = data;
            UserState = userState;
        }

        public HttpStatusCode Code { get; private set; }

        public T Data { get; private set; }

        public object UserState { get; private set; }
    }

    public class LoginCompletedEventArgs : OpCompletedEventArgs<object>
    {
        public LoginCompletedEventArgs(HttpStatusCode code, object userState)
            : base(code, null, userState)
        {
        }
    }

    public class LogoutCompletedEventArgs : OpCompletedEventArgs<object>
    {
        public LogoutCompletedEventArgs(HttpStatusCode code, object userState)
            : base(code, null, userState)
        {
        }
    }

    public class NIAuthenticator
    {
        /// <summary>
        /// The shared authenticator, set by the program that loads the plug-in.
        /// </summary>
        public static NIAuthenticator Instance { get; set; }

        /// <summary>
        /// Adds a user to the table that stands in for the service's user store.
        /// </summary>
        public static void AddAccount(string username, string password, params string[] permissions)
        {
            _accounts[username] = new KeyValuePair<string, string[]>(password, permissions);
        }

        public NIAuthenticator(Uri host)
        {
            Host = host;
            Permissions = new Permission[0];
        }

        public NIAuthenticator(Uri host, string cookie, bool isNetscapeFormat, string username, string password, string base64Salt, string base64Key)
            : this(host)
        {
            CookieContainer cookies = new CookieContainer();
            cookies.SetCookies(host, cookie);
            if (cookies.Count == 0)
            {
                throw new CookieException();
            }

            SessionCookie = cookies.GetCookies(host)[0];
            Username = username;
            Password = password;
            Salt = (base64Salt == null) ? null : Convert.FromBase64String(base64Salt);
            Key = (base64Key == null) ? null : Convert.FromBase64String(base64Key);
        }

        public Uri Host { get; private set; }

        public string Username { get; private set; }

        public string Password { get; private set; }

        public Cookie SessionCookie { get; private set; }

        public byte[] Salt { get; private set; }

        public byte[] Key { get; private set; }

        public Permission[] Permissions { get; private set; }

        public byte[] EncryptKey { get; private set; }

        public event EventHandler<PermissionsChangedEventArgs> PermissionsChanged;

        public event EventHandler<LoginCompletedEventArgs> LoginCompleted;

        public event EventHandler<LogoutCompletedEventArgs> LogoutCompleted;

        public void Login(string username, string password, object userState)
        {
            _operationInProgress = true;
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                _operationInProgress = false;
                HttpStatusCode code = HttpStatusCode.Unauthorized;
                if (Grants(username, password) != null)
                {
                    Username = username;
                    Password = password;
                    SessionCookie = new Cookie("NIAuthSession", Guid.NewGuid().ToString("N"));
                    code = HttpStatusCode.OK;
                }

                if (LoginCompleted != null)
                {
                    LoginCompleted(this, new LoginCompletedEventArgs(code, userState));
                }
            });
        }

        public void Logout(object userState)
        {
            _operationInProgress = true;
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                _operationInProgress = false;
                Username = null;
                Password = null;
                SessionCookie = null;
                if (LogoutCompleted != null)
                {
                    LogoutCompleted(this, new LogoutCompletedEventArgs(HttpStatusCode.OK, userState));
                }
            });
        }

        public void UpdatePermissions()
        {
            if (_operationInProgress)
            {
                throw new OperationInProgressException();
            }

            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                string[] names = (SessionCookie == null) ? null : Grants(Username, Password);
                Permissions = Array.ConvertAll(names ?? new string[0], name => new Permission(name));
                if (PermissionsChanged != null)
                {
                    PermissionsChanged(this, new PermissionsChangedEventArgs(Permissions));
                }
            });
        }

        /// <summary>
        /// An HTTP request to the address that carries the session cookie.
        /// </summary>
        public WebRequest CreateWebRequest(Uri uri)
        {
#pragma warning disable SYSLIB0014 // the plug-in's callers take a WebRequest
            HttpWebRequest request = WebRequest.CreateHttp(uri);
#pragma warning restore SYSLIB0014
            request.CookieContainer = new CookieContainer();
            if (SessionCookie != null)
            {
                request.CookieContainer.Add(uri, SessionCookie);
            }

            return request;
        }

        public static void Encrypt(byte[] key, byte[] data, out byte[] result)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                byte[] cipherText = aes.EncryptCbc(data, aes.IV);
                result = new byte[aes.IV.Length + cipherText.Length];
                aes.IV.CopyTo(result, 0);
                cipherText.CopyTo(result, aes.IV.Length);
            }
        }

        public static void Decrypt(byte[] key, byte[] cipherText, out byte[] result)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                int ivLength = aes.BlockSize / 8;
                result = aes.DecryptCbc(cipherText.AsSpan(ivLength), cipherText.AsSpan(0, ivLength));
            }
        }

        public IAsyncResult BeginOpenEncryptKey(AsyncCallback callback, object state)
        {
            return CompleteLater(() => EncryptKey = RandomNumberGenerator.GetBytes(32), callback, state);
        }

        public byte[] EndOpenEncryptKey(IAsyncResult result)
        {
            return ((Task<byte[]>)result).GetAwaiter().GetResult();
        }

        public IAsyncResult BeginCloseEncryptKey(AsyncCallback callback, object state)
        {
            return CompleteLater(() => EncryptKey = null, callback, state);
        }

        public void EndCloseEncryptKey(IAsyncResult result)
        {
            ((Task<byte[]>)result).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The key service answers only a signed-in session; else the call ends with its response code.
        /// </summary>
        private IAsyncResult CompleteLater(Func<byte[]> operation, AsyncCallback callback, object state)
        {
            Task<byte[]> task = new Task<byte[]>(unused => (SessionCookie != null) ? operation() : throw new RequestFailedException(HttpStatusCode.Unauthorized), state);
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                task.RunSynchronously();
                if (callback != null)
                {
                    callback(task);
                }
            });
            return task;
        }

        private static string[] Grants(string username, string password)
        {
            KeyValuePair<string, string[]> account;
            return (username != null && _accounts.TryGetValue(username, out account) && account.Key == password) ? account.Value : null;
        }

        private static readonly Dictionary<string, KeyValuePair<string, string[]>> _accounts = new Dictionary<string, KeyValuePair<string, string[]>>();

        private bool _operationInProgress;

        public class OperationInProgressException : Exception
        {
        }

        private class RequestFailedException : Exception
        {
            public RequestFailedException(HttpStatusCode code)
                : base("The server answered " + code)
            {
                Code = code;
            }

            public HttpStatusCode Code { get; private set; }
        }
    }
}
