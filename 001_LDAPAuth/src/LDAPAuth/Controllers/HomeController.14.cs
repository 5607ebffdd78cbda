using System.DirectoryServices.AccountManagement;
using System.Web.Mvc;
using LDAPAuth.Common;
using LDAPAuth.Models;
using Newtonsoft.Json.Linq;
using System.Web;
using ADSelfServicePortal.Helper;
using System.Web.Security;
using ADSelfServicePortal.Entities;
using Google.Authenticator;
using ADSelfServicePortal.Models;
using LDAPAuth.Helper;
using LDAPAuth.Services;
using System.Net.Mail;
using U2F.Core.Crypto;
using U2F.Core.Models;
using U2F.Core.Utils;
using System.Drawing.Imaging;
using System.DirectoryServices;
using System.Security;
using System.DirectoryServices.ActiveDirectory;
using System.Linq.Dynamic;
using MailKit.Net.Smtp;
using MimeKit;
using ADSelfServicePortal.Helper.Filters;

namespace LDAPAuth.Controllers
{
    public partial class HomeController : ClientControllerBase
    {
    }
}
