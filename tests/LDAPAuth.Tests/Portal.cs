using System;
using System.IO;
using System.Web;
using System.Web.SessionState;

// One test at a time: Mono's registry drops a key's values for every reader when one reader closes
// it, so the data layer's concurrent reads of the installation path would fail at random.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LDAPAuth.Tests
{
    /// <summary>
    /// What a request of the portal gives the data layer: an HTTP context with a session, and the
    /// web root as the folder its message files are read from. The database is the one
    /// scripts/setup.sh configured.
    /// </summary>
    public static class Portal
    {
        public static readonly string WebRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "001_LDAPAuth", "src", "LDAPAuth"));

        public static HttpContext Request(string userName = "admin")
        {
            Directory.SetCurrentDirectory(WebRoot + Path.DirectorySeparatorChar);
            var context = new HttpContext(new HttpRequest("", "http://127.0.0.1/", ""), new HttpResponse(new StringWriter()));
            var session = new HttpSessionStateContainer(Guid.NewGuid().ToString(), new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false);
            SessionStateUtility.AddHttpSessionStateToContext(context, session);
            HttpContext.Current = context;
            context.Session["username"] = userName;
            return context;
        }

        /// <summary>Enrols a directory user of the domain "Corp", as an enrolment that passed the licence check leaves them.</summary>
        public static void Enrol(string userPrincipalName)
        {
            Request();
            var enrollments = new LDAPAuth.BusinessLayer.EnrollmentBuisnessLayer();
            if (enrollments.GetEnrollmentDetailsByUserName(userPrincipalName, 1) == null)
                enrollments.AddEnrollment(new LDAPAuth.Models.User { UserPrincipalName = userPrincipalName, Email = userPrincipalName, DCid = 1, IpAddress = "127.0.0.1", MFAType = ADSelfServicePortal.Models.MfaTypes.SystemDefinedQuestion });
        }

        /// <summary>A name no other test uses.</summary>
        public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
    }
}
