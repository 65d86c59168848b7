using System;
using System.ComponentModel;
using System.Net;
using ni.auth.client;

namespace NationalInstruments.Config.MAX
{
    /// <summary>
    /// Login and logout results; the error is always null and cancellation always false, so callers
    /// must check Code.
    /// </summary>
    public class MaxLoginLogoutEventArgs : AsyncCompletedEventArgs
    {
        public MaxLoginLogoutEventArgs(OpCompletedEventArgs<object> args)
            : base(null, false, args.UserState)
        {
            this.Code = args.Code;
            this.Data = args.Data;
        }

        /// <summary>
        /// Response from the server.
        /// </summary>
        public HttpStatusCode Code
        {
            get;
            protected set;
        }

        /// <summary>
        /// Additional data returned with the response.
        /// May be null.
        /// </summary>
        public object Data
        {
            get;
            protected set;
        }
    }

    /// <summary>
    /// Delegate to handle the LoginCompleted and LogoutCompleted events.
    /// </summary>
    public delegate void MaxLoginLogoutEventHandler(object sender, MaxLoginLogoutEventArgs args);

    public class MaxPermissionsChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The arrays are stored as given; callers get the same instances.
        /// </summary>
        internal MaxPermissionsChangedEventArgs(Permission[] oldPermissions, Permission[] newPermissions)
        {
            _oldPermissions = oldPermissions;
            _newPermissions = newPermissions;
        }

        /// <summary>
        /// Gets the old permissions.
        /// </summary>
        public Permission[] OldPermissions
        {
            get { return _oldPermissions; }
        }

        /// <summary>
        /// Gets the new permissions.
        /// </summary>
        public Permission[] NewPermissions
        {
            get { return _newPermissions; }
        }

        private Permission[] _oldPermissions;
        private Permission[] _newPermissions;
    }

    /// <summary>
    /// Delegate to handle the PermissionsChanged event.
    /// </summary>
    public delegate void MaxPermissionsChangedEventHandler(object sender, MaxPermissionsChangedEventArgs args);
}
