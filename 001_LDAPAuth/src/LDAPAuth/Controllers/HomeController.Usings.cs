using System.DirectoryServices.AccountManagement;
using System.Web.Mvc;
using LDAPAuth.Common;
using LDAPAuth.Models;
using Newtonsoft.Json.Linq;
using System.Web;
using ADSelfServicePortal.Helper;
using System.Web.Security;
using Google.Authenticator;
using ADSelfServicePortal.Models;
using LDAPAuth.Helper;
using System.Net.Mail;
using System.Drawing.Imaging;
using System.DirectoryServices;
using System.Security;
using System.DirectoryServices.ActiveDirectory;

namespace LDAPAuth.Controllers
{
    public partial class HomeController : ClientControllerBase
    {
    }
}
