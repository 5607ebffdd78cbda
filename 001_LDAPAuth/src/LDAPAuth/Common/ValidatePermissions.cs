/*
 * Declares an MVC action filter attribute with no members, so it inherits ActionFilterAttribute's
 * behavior unchanged.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using LDAPAuth.Models;
using ControllerContext = System.Web.Mvc.ControllerContext;

namespace LDAPAuth.Common
{
    public class ValidatePermissions: ActionFilterAttribute
    {
    }
}
