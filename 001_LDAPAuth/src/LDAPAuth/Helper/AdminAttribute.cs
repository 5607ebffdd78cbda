/*
 * An MVC authorization filter that guards admin pages using the name stored by
 * AdminSessionHelper.AdminUsername. Actions or controllers marked AllowAnonymous pass through
 * untouched. Without an admin name, a normal request is redirected to the admin login page, while
 * an AJAX request gets a 401 status and a JSON body carrying the login URL.
 */
using ADSelfServicePortal.Helper;
using System.Net;
using System.Web.Mvc;

namespace LDAPAuth.Helper
{
    public class AdminAttribute : AuthorizeAttribute
    {
        public override void OnAuthorization(AuthorizationContext filterContext)
        {
            // Check for the AllowAnonymous attribute
            var actionAttribute = filterContext.ActionDescriptor.IsDefined(typeof(AllowAnonymousAttribute), true)
                           || filterContext.ActionDescriptor.ControllerDescriptor.IsDefined(typeof(AllowAnonymousAttribute), true);

            // The AllowAnonymous lookup checks both the action and its controller, and includes
            // inherited attributes because `true` is passed.
            if (!actionAttribute)
            {
                //not anonymous action, check the admin session..
                if (string.IsNullOrWhiteSpace(AdminSessionHelper.AdminUsername))
                {
                    string uri = "~/AdminLogin";
                    if (!filterContext.HttpContext.Request.IsAjaxRequest())
                    {
                        //Redirect to Login Action
                        filterContext.Result = new RedirectResult(uri);
                        // This return keeps the AJAX branch below from replacing the redirect
                        // result.
                        return;
                    }

                    // 401 response status
                    filterContext.HttpContext.Response.StatusCode = (int)HttpStatusCode.Unauthorized;

                    var result = new JsonResult();
                    result.Data = new
                    {
                        msg = "This action can only be requested by HTTPPOST request.",
                        redirectUrl = System.Web.VirtualPathUtility.ToAbsolute(uri),
                        HttpStatusCode = (int)HttpStatusCode.Unauthorized
                    };
                    // Without AllowGet, MVC refuses to send a JsonResult in reply to a GET
                    // request, which would hide the 401 payload from GET AJAX calls.
                    result.JsonRequestBehavior = JsonRequestBehavior.AllowGet;
                    filterContext.Result = result;
                }
            }
        }
    }
}
