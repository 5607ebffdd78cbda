using System;
using System.DirectoryServices;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using LDAPAuth.Helper;
using LDAPAuth.Models;
using ADSelfServicePortal.Models;
using System.Windows.Forms;

namespace ADSelfServicePortal.Helper
{
    /// <summary>
    /// Sets the <see cref="T:SessionState"/> of the controller method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed class ActionSessionStateAttribute : Attribute
    {
        /// <summary>
        /// Gets the session set on the controller method.
        /// </summary>
        public System.Web.SessionState.SessionStateBehavior Behavior { get; private set; }

        /// <summary>
        /// Sets the controller <see cref="T:SessionStateBehavior"/> to the <paramref name="behavior"/> value.
        /// </summary>
        /// <param name="behavior"></param>
        public ActionSessionStateAttribute(System.Web.SessionState.SessionStateBehavior behavior)
        {
            // Only stores the value; whatever reads this attribute decides how the action's
            // session is handled.
            Behavior = behavior;
        }
    }
}
