/*
 * Registers the Admin area's default route, so a bare Admin URL reaches AdminController's
 * AdminLogin action.
 */
using System.Web.Mvc;

namespace LDAPAuth.Areas.Admin
{
    public class AdminAreaRegistration : AreaRegistration
    {
        public override string AreaName => "Admin";

        public override void RegisterArea(AreaRegistrationContext context)
        {
            // The namespace argument limits matching to controllers in this area's namespace, so
            // same-named controllers elsewhere do not make the route ambiguous.
            context.MapRoute("Admin_default", "Admin/{controller}/{action}/{id}",
                new { controller = "Admin", action = "AdminLogin", id = UrlParameter.Optional },
                new[] { "LDAPAuth.Areas.Admin.Controllers" });
        }
    }
}
