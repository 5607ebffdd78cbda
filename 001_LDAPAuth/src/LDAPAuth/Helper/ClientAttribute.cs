using System.Net;
using System.Web.Mvc;

namespace LDAPAuth.Helper
{
    /// <summary>
    /// The user side's counterpart of AdminAttribute: an action needs a signed-in user unless it or
    /// its controller allows anonymous callers.
    /// </summary>
    public class ClientAttribute : AuthorizeAttribute
    {
        public override void OnAuthorization(AuthorizationContext filterContext)
        {
            var actionAttribute = filterContext.ActionDescriptor.IsDefined(typeof(AllowAnonymousAttribute), true)
                           || filterContext.ActionDescriptor.ControllerDescriptor.IsDefined(typeof(AllowAnonymousAttribute), true);

            if (!actionAttribute && string.IsNullOrWhiteSpace(SessionHelper.Username))
            {
                string uri = "~/Home/Login";
                if (!filterContext.HttpContext.Request.IsAjaxRequest())
                {
                    filterContext.Result = new RedirectResult(uri);
                    return;
                }

                filterContext.HttpContext.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                filterContext.Result = new JsonResult
                {
                    Data = new { redirectUrl = System.Web.VirtualPathUtility.ToAbsolute(uri), HttpStatusCode = (int)HttpStatusCode.Unauthorized },
                    JsonRequestBehavior = JsonRequestBehavior.AllowGet
                };
            }
        }
    }
}
