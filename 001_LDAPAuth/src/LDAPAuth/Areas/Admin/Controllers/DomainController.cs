/*
 * Serves the admin pages and AJAX endpoints for registering directories: on-premises domain
 * controllers reached over LDAP, and Office 365 domains. Records are read and written through
 * _dcBL, and failures are logged through _eLogsBL. The LDAP endpoints first call SetSecureFlags
 * with the upper-cased security type, and only then build DirectoryEntry objects with OAuthType,
 * so that call must come first. Organizational units load lazily. GetOUTree sends the root request
 * ("#") to GetDomainChildNodes and each expanded node's distinguished name to
 * GetChildNodesOfSelectedNode. The chosen OUs are then saved, listed and removed through the OU
 * permission actions.
 */
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;
using DAT.Common.Models;
using SyriNor.Controllers;
using LDAPAuth.BusinessLayer;
using LDAPAuth.Controllers;
using LDAPAuth.Helper;
using LDAPAuth.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web.Mvc;

namespace LDAPAuth.Areas.Admin.Controllers
{
    /// <summary>
    /// Admin-area controller whose actions each hand off to a business-layer call or a directory
    /// query. Each returns either a partial view or a JSON object for client-side scripts.
    /// </summary>
    [Admin]
    public class DomainController : ControllerBase
    {
        #region [Index/domain list page]

        /// <summary>
        /// Methos to get domain controller list with status.
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ActionResult Index()
        {
            // The view model only wraps the list; status and ordering come from
            // GetDomainControllersList as it returns them.
            var dcList = _dcBL.GetDomainControllersList();

            var model = new DomainControllerViewModel
            {
                DomainControllerList = dcList
            };

            return PartialView(model);
        }

        #endregion [Index/domain list page]

        #region [Add/Edit Domain controller]

        /// <summary>
        /// Methos to get the add/edit domain view.
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ActionResult AddDomain(DomainControllerType dcType, int dcId=0)
        {
            // One action serves both directory types and both modes. A dcId of 0 means "add" and
            // returns an empty form; any other id loads the stored record for editing.
            DomainControllerModel dcDetails = null;
            try
            {
                switch (dcType)
                {
                    case DomainControllerType.LocalDc:
                        // ViewBag.DcType tells the shared AddDomain view which directory type it
                        // is rendering, since the model class is the same for both.
                        ViewBag.DcType = DomainControllerType.LocalDc;

                        if (dcId == 0)
                            return PartialView(new DomainControllerModel());

                        break;

                    case DomainControllerType.Office365:
                        ViewBag.DcType = DomainControllerType.Office365;

                        if (dcId == 0)
                        {
                            // The view name is given explicitly because the Office 365 form reuses
                            // the AddDomain view. Domain and SecurityType are prefilled with "NA".
                            return PartialView("AddDomain", new DomainControllerModel
                            {
                                Domain = "NA",
                                SecurityType = "NA"
                            });
                        }

                        break;

                    default:
                        // An unknown enum value throws here and is caught below, so control still
                        // reaches the session check and record lookup.
                        throw new ArgumentOutOfRangeException(nameof(dcType), dcType, null);
                }
            }
            catch (Exception ex)
            {
                // On failure the admin session is disposed, so the username check that follows
                // fails and the user is sent to log out.
                AdminSessionHelper.Dispose(true);
                var currentMethod = MethodInfo.GetCurrentMethod();
                _eLogsBL.AddError(ExceptionType.Controller, string.Format("",currentMethod.ReflectedType.Name, currentMethod.Name, ex.Message));
            }

            // Reached for edits, and after any exception in the switch. An empty admin username
            // ends the request with a redirect instead of a form.
            if (string.IsNullOrWhiteSpace(AdminSessionHelper.AdminUsername))
            {
                return RedirectToAction("LogOut", "Account");
            }

            dcDetails = _dcBL.GetDomain(dcId);
            // The stored password is blanked before the model reaches the view, so the edit form
            // never carries it back to the browser.
            dcDetails.Password = string.Empty;

            // A local DC uses the view matching the action name; every other type uses the named
            // AddDomain view.
            if (dcType == DomainControllerType.LocalDc)
            {
                return PartialView(dcDetails);
            }

            return PartialView("AddDomain", dcDetails);
        }

        /// <summary>
        /// Methos to check DC connection status.
        /// </summary>
        /// <param name="dcDetails"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public JsonResult CheckConnection(string dcName, string admin, string password, string securityType)
        {
            // Two flags record how far the connection got before any exception. The first is set
            // once the LDAP bind succeeds, the second once the domain itself is resolved. The
            // catch block uses them to tell a partial success from a failure.
            var proceedWithPartialConnection = false;
            var partialConnectionStatus = false;
            var adsPath = "";
            DirectoryContext context;
            Domain domain = null;
            System.DirectoryServices.ActiveDirectory.DomainController dc = null;
            var dcFQDN = "";

            JsonResult json;

            // securityType must be non-null, because it is upper-cased here outside the try block.
            // SetSecureFlags must run before OAuthType is read below.
            SetSecureFlags(securityType.ToUpper());
            adsPath = $"LDAP://{dcName}";

            try
            {
                // Reading NativeObject forces DirectoryEntry to actually bind with the given
                // credentials. Without it the constructor alone would not contact the server, and
                // bad credentials would go unnoticed here.
                using (var entry = new DirectoryEntry(adsPath, admin, password, OAuthType))
                {
                    var nativeObject = entry.NativeObject;
                }
                proceedWithPartialConnection = true;
                // The same name and credentials are reused as a domain-level DirectoryContext, so
                // the domain and one of its controllers can be located.
                context = new DirectoryContext(DirectoryContextType.Domain, dcName, admin, password);
                domain = Domain.GetDomain(context);
                partialConnectionStatus = true;

                if (domain != null)
                {
                    dc = System.DirectoryServices.ActiveDirectory.DomainController.FindOne(context);
                    dcFQDN = GetFQDNOfDC(adsPath, admin, password, OAuthType);
                    // On full success the client gets the controller's name from FindOne and the
                    // FQDN derived from the bound entry's name.
                    json = Json(new { success = true, value = dc.Name, fqdn = dcFQDN }, JsonRequestBehavior.AllowGet);
                }
                else
                {
                    json = Json(new { success = false, errorReason = LanguageManager.GetErrorDesc("DomainNotFound") }, JsonRequestBehavior.AllowGet);
                }
            }
            catch (Exception ex)
            {
                // A bind that succeeded while Domain.GetDomain failed is still reported as
                // success, with a disclaimer warning. For example, valid credentials against a
                // host whose domain cannot be resolved land here. An exception before the bind, or
                // after the domain is resolved, is logged and returned as a failure carrying the
                // raw exception message.
                if (proceedWithPartialConnection && !partialConnectionStatus)
                {
                    json = Json(new { success = true, warning = LanguageManager.GetErrorDesc("Txt_Disclaimer_Failed") }, JsonRequestBehavior.AllowGet);
                    return json;
                }

                var currentMethod = MethodInfo.GetCurrentMethod();
                _eLogsBL.AddError(ExceptionType.Controller, string.Format("Class: {0}, Method: {1} Message: {2}", currentMethod.ReflectedType.Name, currentMethod.Name, ex.Message));
                json = Json(new { success = false, errorReason = ex.Message }, JsonRequestBehavior.AllowGet);
            }

            return json;
        }

        /// <summary>
        /// this method used to check connection for office 365 domain
        /// </summary>
        /// <param name="dcDetails"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public JsonResult CheckOffice365Connection(string domainName,string admin, string password)
        {
            // The Office365 helper is built from the admin credentials and disposed right after
            // validation. The error text comes back through the ref parameter.
            var office365 = new Office365(admin, password);

            var error = string.Empty;
            var status = office365.ValidateCredentials(domainName, ref error);
            office365.Dispose();

            // The error is cut to its first 150 characters and "..." is always appended. A
            // 400-character error becomes 153 characters, and an empty error becomes just "...".
            var retError = new string(error.Take(150).ToArray())+"...";
            // The value field is a localized message chosen by the status: the "success" key when
            // valid, otherwise the "fail" key.
            return Json(new {success= status, value= LanguageManager.GetErrorDesc((status)?"success":"fail"), errorReason= retError }, JsonRequestBehavior.AllowGet);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [HttpPost]
        public JsonResult CheckDomainDisplayName(DomainControllerModel domainDetails)
        {
            // The business layer decides whether a domain with this data is already registered. A
            // null error message is sent as an empty string so the client always gets a string.
            var result = _dcBL.CheckDcAlreadyExist(domainDetails);

            return Json(new { success = result.IsSuccess, dcExist = result.DcAlreadyExist, error = result.ErrorMessage ?? "" }, JsonRequestBehavior.AllowGet);
        }

        #region [Private methods]

        /// <summary>
        /// Returns the value after the first '=' in the bound entry's Name. For example, "DC=corp"
        /// has '=' at index 2 and yields "corp". A name with no '=' is returned whole, and any
        /// exception is logged and yields an empty string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetFQDNOfDC(string dc, string adminName, string password, AuthenticationTypes authType)
        {
            int eqIndex;
            string retVal = string.Empty;

            try
            {
                using (var de = new DirectoryEntry(dc, adminName, password, authType))
                {
                    retVal = de.Name;
                    eqIndex = retVal.IndexOf('=');

                    if (de != null)
                        de.Dispose();
                }

                // The check is eqIndex > 0, so a name starting with '=' is left unchanged.
                if (eqIndex > 0)
                {
                    retVal = retVal.Substring(eqIndex + 1);
                }

            }
            catch (Exception ex)
            {
                var currentMethod = MethodInfo.GetCurrentMethod();
                _eLogsBL.AddError(ExceptionType.Controller, string.Format("Class: {0}, Method: {1} Message: {2}", currentMethod.ReflectedType.Name, currentMethod.Name, ex.Message));
            }

            
            return retVal;
        }

        #endregion

        /// <summary>
        /// Methos to submit DC credentials for validation.
        /// </summary>
        /// <param name="dcManagement"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [HttpPost]
        public JsonResult AddDomain(DomainControllerModel dcData)
        {
            DomainControllerModel result = null;

            // A non-zero Id means an existing record is being edited. The audit action then
            // depends on whether it is a local DC or an Office 365 domain.
            if (dcData.Id != 0)
            {
                dcData.AuditAction = dcData.ControllerType == DomainControllerType.LocalDc ? AuditAction.EditDC : AuditAction.EditOfficeDomain;
                result = _dcBL.EditDomain(dcData);
            }
            else
            {

                // A new record is marked as default only when no domain controller exists yet, so
                // the first one added becomes the default.
                if (_dcBL.IsNoDCAvailable())
                    dcData.IsDefault = 1;

                result = _dcBL.AddDcRecord(dcData);
            }

            // The business-layer error code is returned as is, along with its localized text.
            return Json(new StatusModel()
            {
                IsSuccess = result.IsSuccess,
                ErrorReason = LanguageManager.GetErrorDesc(result.ErrorCode),
                ErrorCode = result.ErrorCode
            });
        }
        #endregion [Add/Edit Domain controller]

        #region [DomainController configuration]

        /// <summary>
        /// Methos to get domain controller configurations.
        /// </summary>
        /// <param name="dcDetails"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public JsonResult DomainControllerConfiguration(int dcId)
        {
            // Configurations holds a JSON string, which is deserialized into DCConfigurations. The
            // client also receives how many users are stored for this dcId.
            var dcConfigJson = _dcBL.GetDomain(dcId).Configurations;
            var dcConfigurations = JsonConvert.DeserializeObject<DCConfigurations>(dcConfigJson);
            var userList = _userBL.GetAllUsers(dcId);
            var userCount = userList.Count;

            return Json(new 
            {
                userCount,
                dcConfigurations
            },
            JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Methos to delete Domain controller record.
        /// </summary>
        /// <param name="adId"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [HttpPost]
        public JsonResult DeleteDomain(int dcId)
        {
            // Deletion and its rules are handled by the business layer; the error code is
            // translated to localized text before it is returned.
            var result = _dcBL.DeleteDcRecord(dcId);
            return Json(new { success = result.IsSuccess, errorCode = LanguageManager.GetErrorDesc(result.ErrorCode) }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Methos to change DC as default DC.
        /// </summary>
        /// <param name="dcId"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [HttpPost]
        public JsonResult ChangeDefaultDC(int dcId)
        {
            // Changing the default is delegated to the business layer; the response carries only
            // the success flag and the localized error text.
            var result = _dcBL.ChangeDefaultDC(dcId);
            return Json(new { success = result.IsSuccess, errorCode = LanguageManager.GetErrorDesc(result.ErrorCode) }, JsonRequestBehavior.AllowGet);
        }

        #endregion [DomainController configuration]

        #region OU permissions

        /// <summary>
        /// Methos to get domain OU Permissions.
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ActionResult OUPermissions(int dcId, DomainControllerType dcType)
        {
            try
            {
                // The stored record supplies the display name for both types, and for Office 365
                // also the credentials and domain used to query the live domain list.
                DomainControllerModel dcDetails = _dcBL.GetDomain(dcId);

                switch (dcType)
                {
                    case DomainControllerType.LocalDc:
                        ViewBag.DomainId = dcId;
                        ViewBag.DisplayName = dcDetails.DisplayName;
                        return PartialView();

                    case DomainControllerType.Office365:
                        // The Office 365 page combines the accepted domains already saved for this
                        // dcId with the domain list fetched live through the Office365 helper. The
                        // helper is disposed once the list is filled.
                        var acceptedDomains = _dcBL.GetAllAcceptedDomains(dcId);
                        var dmnList = new List<AcceptedDomains>();
                        var office365 = new Office365(dcDetails.UserName, dcDetails.Password);

                        office365.GetOffice365Domains(dcDetails.Domain, ref dmnList);
                        office365.Dispose();

                        var viewModel = new Office365EnrollPermissionViewModel
                        {
                            OfficeDomainId = dcId,
                            AcceptedDomainList = acceptedDomains,
                            DomainList = dmnList,
                            OfficeDomainName = dcDetails.DisplayName
                        };


                        return PartialView("OUPermissions_O365", viewModel);

                    default:
                        // An unknown type is logged in the catch block, like any other exception.
                        // The session is disposed and the action returns null instead of a view.
                        throw new ArgumentOutOfRangeException(nameof(dcType), dcType, null);
                }
            }
            catch (Exception ex)
            {
                AdminSessionHelper.Dispose(true);
                var currentMethod = MethodInfo.GetCurrentMethod();
                _eLogsBL.AddError(ExceptionType.Controller, string.Format("Class: {0}, Method: {1} Message: {2}", currentMethod.ReflectedType.Name, currentMethod.Name, ex.Message));
            }

            return null;
        }

        /// <summary>
        /// OU Permission list
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [HttpPost]
        public JsonResult GetAllSelectedOus(int dcId, DataTableParams model)
        {
            // The request follows the DataTables server-side format. With no order entry, the sort
            // falls back to ascending on column 0.
            var order = model.Order.FirstOrDefault();

            var direction = order != null ? order.Dir : null;

            direction = direction ?? "asc";

            var draw = model.Draw;
            var start = model.Start;
            var len = model.Length;
            // The sort field is the Name of the ordered column, so the column names sent by the
            // client must be fields that GetAllSelectedOusDetails can sort on.
            var columnName = model.Columns[order?.Column ?? 0].Name;

            var searchValue = model.Search.Value;

            // StartPage receives the DataTables start offset and PageSize the page length. For
            // example, start 20 and length 10 ask for the third page of ten.
            var list = _dcBL.GetAllSelectedOusDetails(dcId, new PaginationDto
            {
                PageSize = len,
                StartPage = start,
                SortField = columnName,
                SortOrder = direction,
                SearchValue = searchValue
            });

            // Both totals are the number of matching rows, not only this page's.
            var total = _dcBL.GetAllSelectedOusDetails(dcId, new PaginationDto { PageSize = int.MaxValue, SearchValue = searchValue }).Count;

            // draw is echoed back unchanged so DataTables can match this response to its request.
            return Json(new
            {
                draw,
                recordsTotal = total,
                recordsFiltered = total,
                data = list
            }, JsonRequestBehavior.AllowGet);
        }
        #endregion

        #region [Browse Ou Methods]

        /// <summary>
        /// Method to browse ou
        /// </summary>
        /// <param name="dcId"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [HttpGet]
        public ActionResult BrowseOus(int dcId)
        {
            // The view only needs the domain id. Its tree loads nodes later through GetOUTree.
            ViewBag.DomainId = dcId;
            return PartialView();
        }

        /// <summary>
        /// Method to get OU tree nodes
        /// </summary>
        /// <param name="nodeDetails"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [HttpGet]
        public JsonResult GetOUTree(JsTreeNodeParams nodeDetails)
        {
            List<JsTreeModel> jsTrees;
            // jsTree sends "#" as the id when it asks for the root level; any other non-blank id
            // is the distinguished name of the node being expanded. A blank id yields an empty
            // list.
            if (nodeDetails.Id == "#")
            {
                jsTrees = GetDomainChildNodes(nodeDetails.DcId);
            }else if (!string.IsNullOrWhiteSpace(nodeDetails.Id))
            {
                jsTrees = GetChildNodesOfSelectedNode(nodeDetails);
            }
            else
            {
                jsTrees = new List<JsTreeModel>();
            }


            return Json(jsTrees, JsonRequestBehavior.AllowGet);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<JsTreeModel> GetChildNodesOfSelectedNode(JsTreeNodeParams nodeDetails)
        {
            DirectoryEntry directoryEntry = null;
            var nodes = new List<JsTreeModel>();

            try
            {
                var dc = _dcBL.GetDomain(nodeDetails.DcId);
                // The security flags are set from this DC's stored security type before OAuthType
                // is used to bind.
                SetSecureFlags(dc.SecurityType.ToUpper());

                var dcName = "LDAP://" + dc.DCName + "/" + nodeDetails.Id;

                directoryEntry = new DirectoryEntry(dcName, dc.UserName, dc.Password, OAuthType);

                // The children are treated as covered either when the client already marked the
                // parent that way, or when a stored permission on this parent includes its
                // sub-OUs.
                var disableNode = nodeDetails.DisableNode || _dcBL.CheckIfSubOusAreIncluded(nodeDetails.DcId, nodeDetails.Id);

                // OneLevel returns only the direct child OUs. The filter keeps organizationalUnit
                // objects and drops the two Exchange system OUs by name.
                var search = new DirectorySearcher(directoryEntry)
                {
                    SearchScope = SearchScope.OneLevel,
                    Filter = "(&(objectclass=organizationalUnit)(!ou=Microsoft Exchange Security Groups)(!ou=Microsoft Exchange System Objects))"
                };

                // When disableNode is true, every child is sent in the selected state with
                // data.disable true; otherwise it is sent disabled with data.disable false. Every
                // node in one response shares the same state.
                var jsSelectedict =  disableNode ? (object) new { selected = true} : new { disabled = true};
                var optionsdict = disableNode? new {disable = true}: new {disable= false};

                using (search)
                using (SearchResultCollection searchResults = search.FindAll())
                foreach (SearchResult searchResult in searchResults)
                {
                    // children = true makes jsTree show every node as expandable, which triggers
                    // another GetOUTree call on expand. The id comes from distinguishedName and
                    // the label from the OU attribute.
                    nodes.Add(new JsTreeModel
                    {
                        id = searchResult.Properties["distinguishedName"][0]?.ToString(),
                        text = searchResult.Properties["OU"][0]?.ToString(),
                        children = true,
                        icon = "glyphicon glyphicon-folder-close",
                        state = jsSelectedict,
                        data = optionsdict
                    });
                }

                var any = nodes.Any();

                if (any)
                {
                    // Nodes are sorted by label so the tree lists OUs alphabetically, whatever
                    // order the directory returned them in.
                    nodes = nodes.OrderBy(c => c.text).ToList();
                }

                // The entry is closed on both the normal path and in the catch block. After an
                // error, the nodes collected so far are still returned.
                directoryEntry?.Close();
                directoryEntry?.Dispose();
            }
            catch (Exception ex)
            {
                directoryEntry?.Close();
                directoryEntry?.Dispose();
                var currentMethod = MethodInfo.GetCurrentMethod();
                _eLogsBL.AddError(ExceptionType.Controller, string.Format("Common function", currentMethod.ReflectedType.Name, currentMethod.Name, ex.Message));
            }

            return nodes;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<JsTreeModel> GetDomainChildNodes(int dcId)
        {
            DirectoryEntry directoryEntry = null;
            var nodes = new List<JsTreeModel>();

            try
            {
                var dc = _dcBL.GetDomain(dcId);
                SetSecureFlags(dc.SecurityType.ToUpper());

                // With no path after the server name, the search starts at the domain root, so
                // only the top-level OUs are returned.
                var dcName = "LDAP://" + dc.DCName;

                directoryEntry = new DirectoryEntry(dcName, dc.UserName, dc.Password, OAuthType);

                if (directoryEntry != null)
                {
                    var search = new DirectorySearcher(directoryEntry)
                    {
                        SearchScope = SearchScope.OneLevel, Filter = "(&(objectclass=organizationalUnit)(!ou=Microsoft Exchange Security Groups)(!ou=Microsoft Exchange System Objects))"
                    };

                    using (search)
                    using (SearchResultCollection searchResults = search.FindAll())
                    foreach (SearchResult searchResult in searchResults)
                    {
                        nodes.Add(new JsTreeModel
                        {
                            id = searchResult.Properties["distinguishedName"][0]?.ToString(),
                            text = searchResult.Properties["OU"][0]?.ToString(),
                            children = true,
                            icon = "glyphicon glyphicon-folder-close",
                            state = new { disabled = true }
                        });
                    }

                    var any = nodes.Any();

                    if (any)
                    {
                        nodes = nodes.OrderBy(c => c.text).ToList();
                    }

                    directoryEntry?.Close();
                    directoryEntry?.Dispose();
                }
            }
            catch (Exception ex)
            {
                directoryEntry?.Close();
                directoryEntry?.Dispose();
                var currentMethod = MethodInfo.GetCurrentMethod();
                _eLogsBL.AddError(ExceptionType.Controller, string.Format("Class: {0}, Method: {1} Message: {2}", currentMethod.ReflectedType.Name, currentMethod.Name, ex.Message));
            }

            return nodes;
        }



        #endregion

        /// <summary>
        /// Method to save OU permission
        /// </summary>
        /// <param name="ouPermission"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [HttpPost]
        public JsonResult SaveOUPermission(OUPermissionModel ouPermission)
        {
            StatusModel status;

            // Here IsSuccess true means a matching permission already exists. The save is refused
            // with that status's localized error, and nothing is written.
            status = _dcBL.CheckIfOUPermissionAlreadyExist(ouPermission);

            if (status.IsSuccess)
                return Json(new StatusModel { IsSuccess = false, ErrorReason = LanguageManager.GetErrorDesc(status.ErrorCode) }, JsonRequestBehavior.AllowGet);

            // The save result goes to the client as returned by the business layer, without
            // localizing its error code.
            var result = _dcBL.SaveOUPermission(ouPermission);
            return Json(result, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Delete OU permission
        /// </summary>
        /// <param name="ouPermissionId"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [HttpPost]
        public JsonResult DeleteOUPermission(int ouPermissionId)
        {
            // Only the success flag and the localized error text go back to the client.
            var result = _dcBL.DeleteOUPermission(ouPermissionId);
            return Json(new StatusModel { IsSuccess = result.IsSuccess, ErrorReason = LanguageManager.GetErrorDesc(result.ErrorCode) }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Includes sub OU's
        /// </summary>
        /// <param name="ouPermissionId"></param>
        /// <param name="includeSubOUs"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [HttpPost]
        public JsonResult IncludeSubOus(int ouPermissionId, bool includeSubOUs)
        {
            // Sets the include-sub-OUs flag on one stored permission. Once set,
            // GetChildNodesOfSelectedNode returns that OU's children as selected.
            var result = _dcBL.IncludeSubOus(ouPermissionId, includeSubOUs);
            return Json(new StatusModel { IsSuccess = result.IsSuccess, ErrorReason = LanguageManager.GetErrorDesc(result.ErrorCode) }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Method to save accepted domains against OO365.
        /// </summary>
        /// <param name="domains"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [HttpPost]
        public JsonResult SaveAcceptedDomains(AcceptedDomains domains)
        {
            // The accepted domain is saved as is, and the business-layer result is returned
            // unchanged.
            var result = _dcBL.SaveAcceptedDomain(domains);
            return Json(result, JsonRequestBehavior.AllowGet);
        }



    }
}
