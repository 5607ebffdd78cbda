/*
 * Picks the session-state behavior for each MVC request from an ActionSessionStateAttribute on the
 * target action method, and otherwise leaves the choice to the default factory, which decides from
 * the controller type. The action is found by the route's "action" value, first as a single public
 * instance method. When overloads make that lookup ambiguous, it is found by matching the request
 * verb to an HttpPost or HttpGet attribute.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.SessionState;

namespace ADSelfServicePortal.Helper
{
    public class CustomControllerFactory : DefaultControllerFactory
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override SessionStateBehavior GetControllerSessionBehavior(RequestContext requestContext, Type controllerType) {
            if (controllerType == null) {
                return SessionStateBehavior.Default;
            }

            // The route must carry an action value. The name is matched ignoring case below, so
            // "login" finds a method named Login.
            string actionName = requestContext.RouteData.Values["action"].ToString();

            MethodInfo mi;

            try {
                // find the action method by name and  case-insensitive (coz In ASP.Net MVC it is.)
                mi = controllerType.GetMethod(actionName,
                                                BindingFlags.Public
                                               | BindingFlags.Instance
                                               | BindingFlags.IgnoreCase);
            } catch (AmbiguousMatchException) {

                // see if it's a post.
                var httpRequestTypeAttr = requestContext.HttpContext.Request.RequestType.Equals("POST") ? typeof(HttpPostAttribute) : typeof(HttpGetAttribute);

                // Overloads land here. For example, with Login() marked [HttpGet] and Login(model)
                // marked [HttpPost], a POST selects the second. Only the exact text "POST" selects
                // HttpPost, and every other verb looks for HttpGet; with no match, mi stays null.
                mi = controllerType.GetMethods().FirstOrDefault(m =>
                                                                    m.Name.Equals(actionName,
                                                                                    StringComparison
                                                                                        .CurrentCultureIgnoreCase) &&
                                                                    m.GetCustomAttributes(httpRequestTypeAttr, false)
                                                                        .Length > 0);
            }

            if (mi != null) {
                // get our attribute from the action method
                var i = mi.GetCustomAttributes(typeof(ActionSessionStateAttribute), false)
                    .OfType<ActionSessionStateAttribute>().FirstOrDefault();
                if (i != null) {
                    return i.Behavior;
                }
            }

            // Reached when no method or no attribute was found, so the base factory decides from
            // the controller type.
            return base.GetControllerSessionBehavior(requestContext, controllerType);
        }
    }
}
