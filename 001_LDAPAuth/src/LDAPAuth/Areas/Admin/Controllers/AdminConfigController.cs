/*
 * Admin configuration endpoints for a directory self-service portal. Read actions load stored
 * settings through the business-layer objects and return partial views, and post actions validate
 * input, save it through those objects and answer with JSON that pairs IsSuccess with a localized
 * message. Two actions check or change passwords against a domain controller over LDAP. Several
 * actions read, edit, create or delete language XML files under the site's XML folder. The
 * licensing actions create a licensing object from a fixed class id, call one operation on it and
 * redirect, and ActivatedLicense then redirects to Activation.
 */
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;
using DAT.Common.Models;
using ElvoTra;
using LDAPAuth.BusinessLayer;
using LDAPAuth.Helper;
using LDAPAuth.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Mvc;
using System.Xml;

namespace LDAPAuth.Areas.Admin.Controllers
{
    /// <summary>
    /// The Helper.Admin attribute on the class applies to every action below. GET actions render
    /// partial views; POST actions return JSON built from a StatusModel or a model's IsSuccess and
    /// ErrorCode, with the code turned into text by LanguageManager.GetErrorDesc.
    /// </summary>
    [Helper.Admin]
    public class AdminConfigController : ControllerBase
    {
        /// <summary>
        /// Index, GeneralSettings and DisplaySettings all read the stored admin configuration, and
        /// the last two also load the login attributes or the language list that their views need.
        /// </summary>
        public ActionResult Index()
        {
            AdminConfigViewModel model = new AdminConfigViewModel
            {
                AdminConfiguration = _dcBL.GetAdminConfig()
            };
            return PartialView(model);
        }
        
        public ActionResult GeneralSettings()
        {
            AdminConfigViewModel model = new AdminConfigViewModel
            {
                LoginAttributes = _dcBL.GetAllLoginAttributes(),
                AdminConfiguration = _dcBL.GetAdminConfig()
            };
            return PartialView(model);
        }
        
        public ActionResult DisplaySettings()
        {
            AdminConfigViewModel model = new AdminConfigViewModel
            {
                AdminConfiguration = _dcBL.GetAdminConfig(),
                Languages = _eLangBL.GetAllLanguage()
            };
            return PartialView(model);
        }

        public ActionResult CaptchaSettings()
        {
            // The captcha settings are stored in the admin configuration as a JSON array of
            // CaptchaConfiguration entries, one per captcha type.
            AdminConfiguration config = _dcBL.GetAdminConfig();
            string captchaConfigData = config.CaptchaConfiguration;
            List<CaptchaConfiguration> captchaConfigs = Newtonsoft.Json.JsonConvert.DeserializeObject<List<CaptchaConfiguration>>(captchaConfigData);
            // Only the first entry with IsEnabled set is used. If no entry is enabled, a new
            // SystemCaptcha entry is used instead, so the view always has a selected type.
            CaptchaConfiguration enabled = captchaConfigs.FirstOrDefault(c => c.IsEnabled);
            if (enabled == null)
            {
                enabled = new CaptchaConfiguration();
                enabled.CaptchaType = CaptchaTypes.SystemCaptcha;
            }
            // The Google entry is passed separately so its keys can be shown even when another
            // type is enabled. It is null when no Google entry is stored.
            CaptchaConfiguration googleCaptchaKey = captchaConfigs.FirstOrDefault(a => a.CaptchaType == CaptchaTypes.GoogleCaptcha);
            AdminConfigViewModel model = new AdminConfigViewModel
            {
                AdminConfiguration = config,
                CaptchaKeyConfiguration = googleCaptchaKey,
                EnabledCaptchaType = enabled.CaptchaType
            };
            return PartialView(model);
        }

        public ActionResult ExceptionList()
        {
            return PartialView();
        }

        /// <summary>
        ///get list of logs as per user selection
        /// </summary>
        /// <param name="model"></param>
        /// <returns>list of logs</returns>
        public JsonResult GetExceptionLogs(DataTableParams model)
        {

            // These values come from the DataTables server-side request: Draw is echoed back
            // unchanged, Start is the row offset and Length is the page size.
            int filteredCount, drawCount, startIndex;
            string sortFieldName, sortOrder, searchValue;
            drawCount = model.Draw;
            startIndex = model.Start;
            int pageSize = model.Length;
            // Only the first sort instruction is used, and its column index selects the column
            // name to sort on. The direction falls back to "DESC" when the order entry has none.
            DataOrder getOrder = model.Order.FirstOrDefault();
            sortFieldName = model.Columns[getOrder.Column].Name;
            sortOrder = (getOrder != null ? getOrder.Dir : null) ?? "DESC";
            searchValue = model.Search.Value;
            List<ErrorLogs> errorLogslist;
            // DateTime.Parse throws on text it cannot read, and nothing in this action catches
            // that. Taking .Date drops the time part, so the range runs from midnight to midnight.
            PaginationDto dto = new PaginationDto { PageSize = pageSize, StartPage = startIndex, SortField = sortFieldName, SortOrder = sortOrder, SearchValue = searchValue, StartDate = DateTime.Parse(model.StartDate).Date, EndDate = DateTime.Parse(model.EndDate).Date };
            ErrorLogList apiResponse = _eLogsBL.GetUserErrorLogs(dto);
            filteredCount = apiResponse.TotalRecords;
            errorLogslist = apiResponse.ErrorLogs;
            // recordsTotal and recordsFiltered both carry TotalRecords, so the grid reports the
            // same count before and after filtering.
            return Json(new
            {
                draw = drawCount,
                recordsTotal = filteredCount,
                recordsFiltered = filteredCount,
                Data = errorLogslist
            }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// get smtp settings
        /// </summary>
        /// <returns>partial view</returns>
        public ActionResult SmtpSettings()
        {
            MFASMTP model = _userBL.GetSMTPSettings();
            return PartialView(model);
        }

        /// <summary>
        /// Sends a test email with the given smtp settings
        /// </summary>
        /// <param name="smtpSettings"></param>
        /// <returns>JsonResult</returns>
        [HttpPost]
        public ActionResult SendTestEmail(MFASMTP smtpSettings)
        {
            string subject, messageBody;
            MailMessage mail;
            SmtpClient SmtpServer;
            // The subject and body are resource keys, not display text, and are sent as they are.
            subject = "AdminSMTPConfig";
            messageBody = "TestAdminSMTPMessage";
            mail = new MailMessage(smtpSettings.Email, smtpSettings.TargetEmail, subject, messageBody);
            mail.IsBodyHtml = true;
            // The client is created before the try block so the finally block can dispose it on
            // every path, including the early return from the catch.
            SmtpServer = new SmtpClient();
            try
            {
                SmtpServer.EnableSsl = smtpSettings.IsSSL;
                SmtpServer.UseDefaultCredentials = false;
                // The sender address doubles as the SMTP user name, and default credentials are
                // turned off so that these explicit credentials are the ones used.
                SmtpServer.Credentials = new System.Net.NetworkCredential(smtpSettings.Email, smtpSettings.Password);
                SmtpServer.Host = smtpSettings.Server;
                SmtpServer.Port = smtpSettings.Port;
                SmtpServer.DeliveryMethod = SmtpDeliveryMethod.Network;
                SmtpServer.Send(mail);
                // A successful send is logged with a null error; the catch logs the same addresses
                // with the exception message instead.
                _userBL.AddEmailLogs(smtpSettings.Email, smtpSettings.TargetEmail, subject, null);
            }
            catch (Exception ee)
            {
                MethodBase methodObj = MethodInfo.GetCurrentMethod();
                _eLogsBL.AddError(ExceptionType.Controller, string.Format("{0}.{1}.{2}", methodObj.ReflectedType.Name, methodObj.Name, ee.Message));
                _userBL.AddEmailLogs(smtpSettings.Email, smtpSettings.TargetEmail, subject, ee.Message);
                // Before the settings are put into the audit log, the password is replaced with
                // the result of SecurePasswordString. The same is done on the success path below.
                smtpSettings.Password = PasswordHelper.SecurePasswordString(smtpSettings.Password);
                AuditLogs(AuditAction.SendTestEmail, "FailedToSendMail", false, new
                {
                    smtpSettings
                });
                // The client gets status 500 with the exception message as its description, not
                // the JSON shape that the success path returns.
                return new HttpStatusCodeResult(500, ee.Message);
            }
            finally
            {
                if (SmtpServer != null)
                {
                    SmtpServer.Dispose();
                }
            }
            smtpSettings.Password = PasswordHelper.SecurePasswordString(smtpSettings.Password);
            AuditLogs(AuditAction.SendTestEmail, "SMTPTestEmailSent", true, new
            {
                smtpSettings
            });
            return Json(new
            {
                IsSuccess = true,
                ErrorCode = LanguageManager.GetErrorDesc("SMTPTestEmailSent")
            }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Adds or edits the smtp settings
        /// </summary>
        /// <param name="smtpSettings"></param>
        /// <returns>JsonResult</returns>
        [HttpPost]
        public JsonResult AddSmtpSettings(MFASMTP smtpSettings)
        {
            // Id 0 marks settings that have not been saved yet and leads to AddSMTPConfig; any
            // other Id edits the existing record. The returned model supplies IsSuccess and
            // ErrorCode.
            smtpSettings = smtpSettings.Id == 0 ? _userBL.AddSMTPConfig(smtpSettings) : _userBL.EditSMTPConfig(smtpSettings);
            return Json(new
            {
                IsSuccess = smtpSettings.IsSuccess,
                ErrorCode = LanguageManager.GetErrorDesc(smtpSettings.ErrorCode)
            }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Partial view for receiving password expiry settings from the admin
        /// </summary>
        /// <returns>Partial view response</returns>
        public ActionResult PasswordExpirySettings()
        {
            AdminConfiguration adminConfiguration = _dcBL.GetAdminConfig();
            // GetPwdConfigObj returns null when nothing is stored yet, so the view must cope with
            // a null PasswordExpiryConfig.
            PasswordExpiryConfig configobj = GetPwdConfigObj(adminConfiguration.PasswordExpiryConfig);
            MFASMTP smtpSettings = _userBL.GetSMTPSettings();
            PasswordExpiryViewModel model = new PasswordExpiryViewModel
            {
                PasswordExpiryConfig = configobj,
                SmtpSettingsEnable = !string.IsNullOrWhiteSpace(smtpSettings.Server)
            };

            return PartialView(model);
        }

        /// <summary>
        /// Partial view for the admin authentication settings.
        /// </summary>
        /// <returns>partial view</returns>
        public ActionResult AdminAuthSettings()
        {
            AdminConfigViewModel model = new AdminConfigViewModel
            {
                AdminConfiguration = _dcBL.GetAdminConfig()
            };
            // Only domain controllers of type LocalDc are offered for admin authentication.
            model.DomainControllerList = _dcBL.GetDomainControllersList().Where(c => c.ControllerType == DomainControllerType.LocalDc).ToList();
            return PartialView(model);
        }

        /// <summary>
        /// This post method is used to save the admin security credentials.
        /// </summary>
        /// <param name="adminAuthSettings"></param>
        /// <returns>Json result</returns>
        [HttpPost]
        public JsonResult SaveAdminAuthSettings(AdminAuthSettings adminAuthSettings)
        {
            try
            {
                DomainControllerModel dc = _dcBL.GetDomain(adminAuthSettings.DcId);
                // The directory check runs only when the built-in admin is turned off. With the
                // built-in admin on, the settings are saved without contacting the domain
                // controller.
                if (!adminAuthSettings.DefaultAdminEnabled)
                {
                    string domainUrl = "LDAP://" + dc.DCName;
                    // SetSecureFlags is given the upper-cased security type of the chosen
                    // controller before the entry is built, and the entry then uses OAuthType as
                    // its authentication type.
                    SetSecureFlags(dc.SecurityType.ToUpper());
                    DirectoryEntry entry = new DirectoryEntry(domainUrl, dc.UserName, dc.Password, OAuthType);

                    try
                    {
                        DirectorySearcher directorySearcher = new DirectorySearcher(entry);
                        // The group name is escaped before being placed in the filter, so
                        // characters such as parentheses or asterisks in it match literally
                        // instead of changing the filter.
                        string groupName = EscapeLdapFilterValue(adminAuthSettings.SecurityGroupName);
                        // The filter matches any entry that either lists the group in memberOf or
                        // has the group name as its CN. For example, the group name Admins gives
                        // (|(memberOf=Admins)(CN=Admins)).
                        directorySearcher.Filter = "(|(memberOf=" + groupName + ")(CN=" + groupName + "))";
                        var securityResult = directorySearcher.FindOne();
                        // No match means the group cannot be found with the controller's
                        // credentials, so the settings are refused and nothing is saved.
                        if (securityResult == null)
                        {
                            AuditLogs(AuditAction.EditAdminAuthSettings, "InvalidAdminUsername", false, new
                            {
                                adminAuthSettings
                            });
                            return Json(new StatusModel { IsSuccess = false, ErrorReason = LanguageManager.GetErrorDesc("InvalidAdminUsername") });
                        }
                    }
                    finally
                    {
                        // The finally block disposes the entry on the early return as well as on
                        // normal exit.
                        if (entry != null)
                        {
                            entry.Dispose();
                        }
                    }
                }
                // The settings are saved only after the group check passes, or when the built-in
                // admin is enabled.
                StatusModel status = _dcBL.SaveAdminAuthSettings(adminAuthSettings);
                return Json(new StatusModel { IsSuccess = status.IsSuccess, ErrorReason = LanguageManager.GetErrorDesc(status.ErrorCode) });
            }
            catch (Exception ee)
            {
                // Any exception, including one from the LDAP connection or search, is logged and
                // reported as EdirAdminAuthInvalid.
                MethodBase methodObj = MethodInfo.GetCurrentMethod();
                _eLogsBL.AddError(ExceptionType.Controller, string.Format("{0} {1}.{2}", methodObj.ReflectedType.Name, methodObj.Name, ee.Message));
                AuditLogs(AuditAction.EditAdminAuthSettings, "EdirAdminAuthInvalid", false, new
                {
                    adminAuthSettings
                });
                return Json(new StatusModel { IsSuccess = false, ErrorReason = LanguageManager.GetErrorDesc("EdirAdminAuthInvalid") }, JsonRequestBehavior.AllowGet);
            }

        }

        /// <summary>
        /// Escapes the special characters of a value used in an LDAP filter.
        /// </summary>
        /// <param name="value"></param>
        /// <returns>escaped value</returns>
        private static string EscapeLdapFilterValue(string value)
        {
            // A null value stays null, so the filter built from it contains no group text.
            if (value == null)
            {
                return null;
            }
            // Each special character is replaced by a backslash and its two-digit hex code, which
            // is the escape form used in LDAP filters. For example, Sales*(EU) becomes
            // Sales\2a\28EU\29, and all other characters are copied unchanged.
            StringBuilder builder = new StringBuilder();
            foreach (char character in value)
            {
                switch (character)
                {
                    case '\\':
                        builder.Append("\\5c");
                        break;
                    case '*':
                        builder.Append("\\2a");
                        break;
                    case '(':
                        builder.Append("\\28");
                        break;
                    case ')':
                        builder.Append("\\29");
                        break;
                    case '\0':
                        builder.Append("\\00");
                        break;
                    default:
                        builder.Append(character);
                        break;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Deserializes the stored password expiry settings
        /// </summary>
        /// <param name="passwordExpiryConfig"></param>
        /// <returns>password expiry settings</returns>
        private PasswordExpiryConfig GetPwdConfigObj(string passwordExpiryConfig)
        {
            // Null, empty or whitespace-only text returns null instead of being passed to the JSON
            // parser.
            if (string.IsNullOrWhiteSpace(passwordExpiryConfig))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<PasswordExpiryConfig>(passwordExpiryConfig);
        }
      
        /// <summary>
        /// Methods use to save password expiry configured data
        /// </summary>
        /// <returns>JsonResult</returns>
        [HttpPost]
        public JsonResult SavePasswordExpiryConfig(int adminId, PasswordExpiryConfig config)
        {
            // The StatusModel is returned as it is, so its ErrorCode is not translated here as it
            // is in the other actions.
            StatusModel Status = _userBL.SavePasswordExpiryConfig(adminId, config);
            return Json(Status, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Manage localization
        /// </summary>
        /// <param name="languageId"></param>
        /// <param name="page"></param>
        /// <returns>Partial result</returns>
        [HttpGet]
        public PartialViewResult ManageLocalization(int languageId, int page = 1)
        {
            Dictionary<string, string> GridItems;
            AdLanguage obj;
            GridItems = new Dictionary<string, string>();
            obj = _eLangBL.GetLanguageDetails(languageId);

            try
            {
                // FilePath is stored relative to the XML folder, for example Name\file.xml. A
                // missing language record or file raises an exception, which the catch below logs.
                string xmlPath = Server.MapPath("~/XML/") + obj.FilePath;
                string data = System.IO.File.ReadAllText(xmlPath);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(data);

                // Entries come from two element types, english first and then mapping, and each
                // one adds its id attribute as the key and its text as the value.
                XmlNodeList elemList = doc.SelectNodes("//english");
                foreach (XmlNode node in elemList)
                {
                    if (node.Attributes == null)
                    {
                        continue;
                    }
                    // Dictionary.Add throws on a repeated id. The catch then logs the error, and
                    // the grid shows only the entries added before the repeat.
                    GridItems.Add(node.Attributes["id"].Value, node.InnerText);
                }

                XmlNodeList elemList1 = doc.SelectNodes("//mapping");
                foreach (XmlNode node in elemList1)
                {
                    if (node.Attributes == null)
                    {
                        continue;
                    }
                    GridItems.Add(node.Attributes["id"].Value, node.InnerText);
                }
            }
            catch (Exception ee)
            {
                MethodBase methodObj = MethodInfo.GetCurrentMethod();
                _eLogsBL.AddError(ExceptionType.Controller, string.Format("{0}.{1}.{2}", methodObj.ReflectedType.Name, methodObj.Name, ee.Message));
            }
            // Pages hold ten entries and page numbers start at 1. For example, page 3 skips 20
            // entries and takes the next 10, and TotalRecords still counts every entry.
            LocalizationViewModel model = new LocalizationViewModel
            {
                Translations = GridItems.Skip((page - 1) * 10).Take(10).ToList(),
                TotalRecords = GridItems.Count,
                LanguageId = languageId,
                PageNo = page
            };
            return PartialView(model);
        }

        /// <summary>
        /// Change access of administrator by changing password
        /// </summary>
        /// <param name="id"></param>
        /// <param name="firstLogin"></param>
        /// <returns>Partial result</returns>
        [HttpGet]
        public ActionResult ChangePassword(int id, bool firstLogin)
        {
            // The id and first-login flag go to the view through ViewBag for the form that posts
            // to the POST overload below.
            ViewBag.id = id;
            ViewBag.firstlogin = firstLogin;
            return PartialView();
        }

        /// <summary>
        /// Post method for updating administrator password
        /// </summary>
        /// <param name="adminConfiguration"></param>
        /// <returns>JsonResult</returns>
        [HttpPost]
        public JsonResult ChangePassword(AdminConfiguration adminConfiguration)
        {
            // The comparison is exact and case-sensitive. On a mismatch both values are replaced
            // with the result of SecurePasswordString before the audit entry is written, and
            // nothing is changed.
            if (!adminConfiguration.Password.Equals(adminConfiguration.ConfirmPassword))
            {
                adminConfiguration.Password = PasswordHelper.SecurePasswordString(adminConfiguration.Password);
                adminConfiguration.ConfirmPassword = PasswordHelper.SecurePasswordString(adminConfiguration.ConfirmPassword);
                AuditLogs(AuditAction.ChangePassword,
                      "PasswordMismatch", false,
                      new
                      {
                          adminConfiguration
                      });
                return Json(new { IsSuccess = false, ErrorCode = LanguageManager.GetErrorDesc("PasswordMismatch"), ErrorReason = "PasswordMismatch" }, JsonRequestBehavior.AllowGet);
            }
            AdminConfiguration config = _dcBL.GetAdminConfig();
            // The stored configuration decides where the password is changed. With the built-in
            // admin off it is changed in the directory, using the stored auth settings rather than
            // any posted with the request; otherwise the business layer changes it.
            if (!config.AdminAuthSettings.DefaultAdminEnabled)
            {
                adminConfiguration.AdminAuthSettings = config.AdminAuthSettings;
                adminConfiguration = UpdatePasswordInAD(adminConfiguration);
            }
            else
            {
                adminConfiguration = _dcBL.ChangePassword(adminConfiguration);
            }
            // ErrorCode goes back both translated and raw, so the client can show the text and
            // still test the raw key.
            return Json(new
            {
                IsSuccess = adminConfiguration.IsSuccess,
                ErrorCode = LanguageManager.GetErrorDesc(adminConfiguration.ErrorCode),
                ErrorReason = adminConfiguration.ErrorCode
            }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// To update password in AD
        /// </summary>
        /// <param name="adminConfiguration"></param>
        /// <returns>AdminConfiguration object</returns>
        private AdminConfiguration UpdatePasswordInAD(AdminConfiguration adminConfiguration)
        {

            // The controller id comes from the stored auth settings that ChangePassword copied
            // onto the model before calling this method.
            AdminAuthSettings edirConf = adminConfiguration.AdminAuthSettings;
            try
            {
                DomainControllerModel dc = _dcBL.GetDomain(edirConf.DcId);
                SetSecureFlags(dc.SecurityType.ToUpper());
                string domainUrl = string.Format("LDAP://{0}/{1}", dc.DCName, AdminSessionHelper.AdminDistinguishName);
                DirectoryEntry entry = new DirectoryEntry(domainUrl, dc.UserName, dc.Password, OAuthType);
                try
                {
                    // The password encoding is set on the entry before SetPassword is invoked,
                    // because the setting affects how that call sends the new password.
                    entry.Options.PasswordEncoding = PasswordEncodingMethod;
                    var ldapParams = new List<Object> { adminConfiguration.Password };
                    // SetPassword takes the new password as its only argument. CommitChanges is
                    // called afterwards, and IsSuccess is set only if neither call throws.
                    entry.Invoke("SetPassword", ldapParams.ToArray());
                    entry.CommitChanges();
                    adminConfiguration.IsSuccess = true;
                }
                finally
                {
                    if (entry != null)
                    {
                        entry.Dispose();
                    }
                }
                // On success the passwords are replaced with the result of SecurePasswordString
                // before being logged, and the method returns here.
                if (adminConfiguration.IsSuccess)
                {
                    adminConfiguration.ErrorCode = "SuccessfullyChangedPassword";
                    adminConfiguration.Password = PasswordHelper.SecurePasswordString(adminConfiguration.Password);
                    adminConfiguration.ConfirmPassword = PasswordHelper.SecurePasswordString(adminConfiguration.ConfirmPassword);
                    _auditLogBL.SaveLogs(new AuditLogs
                    {
                        Action = AuditAction.ChangePassword,
                        Description = LanguageManager.GetErrorDesc(adminConfiguration.ErrorCode),
                        Username = SessionWrapper.UserName,
                        UserDistinguishName = SessionWrapper.UserDistinguishName,
                        LogType = LogType.Success,
                        InputParams = new
                        {
                            Data = adminConfiguration,
                        },
                        IPAddress = _generalHelper.GetIpAddress()
                    });
                    return adminConfiguration;
                }
            }
            catch (Exception ee)
            {
                // After an exception is logged, control reaches the failure block below, which
                // records ChangePwdFailed and writes a failed audit entry.
                MethodBase methodObj = MethodInfo.GetCurrentMethod();
                _eLogsBL.AddError(ExceptionType.Controller, string.Format("{0}.{1}.{2}", methodObj.ReflectedType.Name, methodObj.Name, ee.Message));
            }

            adminConfiguration.ErrorCode = "ChangePwdFailed";
            adminConfiguration.Password = PasswordHelper.SecurePasswordString(adminConfiguration.Password);
            adminConfiguration.ConfirmPassword = PasswordHelper.SecurePasswordString(adminConfiguration.ConfirmPassword);
            _auditLogBL.SaveLogs(new AuditLogs
            {
                Action = AuditAction.ChangePassword,
                Description = LanguageManager.GetErrorDesc(adminConfiguration.ErrorCode),
                Username = SessionWrapper.UserName,
                UserDistinguishName = SessionWrapper.UserDistinguishName,
                LogType = LogType.Failed,
                InputParams = new
                {
                    Data = adminConfiguration,
                },
                IPAddress = _generalHelper.GetIpAddress()
            });

            return (adminConfiguration);
        }

        /// <summary>
        /// The action result for automatically generating a password.
        /// </summary>
        /// <returns>JsonResult</returns>
        [HttpPost]
        public JsonResult GeneratePassword()
        {
            const string chars = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789@!#$%";
            // Every generated password is 8 characters long, and four fresh random bytes are drawn
            // for each character.
            char[] buffer = new char[8];
            byte[] randomBytes = new byte[4];
            using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider())
            {
                for (int index = 0; index < buffer.Length; index++)
                {
                    random.GetBytes(randomBytes);
                    // The four random bytes are read as an unsigned value and reduced modulo the
                    // character count to pick one character. For example, 12 % 62 = 12 selects the
                    // thirteenth. This repeats for each of the 8 positions.
                    buffer[index] = chars[(int)(BitConverter.ToUInt32(randomBytes, 0) % (uint)chars.Length)];
                }
            }
            var result = new string(buffer);
            // JsonRequestBehavior.AllowGet is not passed here; the action accepts only POST, so it
            // is not needed.
            return Json(new { password = result });
        }

        /// <summary>
        /// The ajax action for changing controls access settings
        /// </summary>
        /// <param name="adminConfiguration"></param>
        /// <returns>JsonResult</returns>
        [HttpPost]
        public JsonResult ChangeRestrictAccessSettings(AdminConfiguration adminConfiguration)
        {
            // The checkbox flag is stored as an integer: 1 when enabled and 0 when disabled.
            adminConfiguration.RestrictAccess = adminConfiguration.IsEnable ? 1 : 0;
            AdminConfiguration responseStatus = _dcBL.ChangeRestrictAccessSettings(adminConfiguration);
            return Json(new { IsSuccess = responseStatus.IsSuccess, ErrorCode = LanguageManager.GetErrorDesc(responseStatus.ErrorCode) }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// The ajax action for changing the date format
        /// </summary>
        /// <param name="adminId"></param>
        /// <param name="dateFormat"></param>
        /// <returns>JsonResult</returns>
        [HttpPost]
        public JsonResult ChangeDateFormat(int adminId, string dateFormat)
        {
            StatusModel responseStatus = _dcBL.ChangeDateFormat(adminId, dateFormat);
            if (responseStatus.IsSuccess)
            {
                // The session copy of the date format changes only after the save succeeds, so the
                // session keeps the same value as the stored one.
                AdminSessionHelper.DateFormat = dateFormat;
            }
            return Json(new { IsSuccess = responseStatus.IsSuccess, ErrorCode = LanguageManager.GetErrorDesc(responseStatus.ErrorCode) }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Ajax to edit the translation
        /// </summary>
        /// <param name="languageId"></param>
        /// <param name="itemKey"></param>
        /// <param name="newValue"></param>
        /// <returns>JsonResult</returns>
        [HttpPost]
        public JsonResult EditTranslation(int languageId, string itemKey, string newValue)
        {
            bool isChanged = false;
            AdLanguage obj;

            obj = _eLangBL.GetLanguageDetails(languageId);
            try
            {
                var xmlPath = Server.MapPath("~/XML/") + obj.FilePath;
                var data = System.IO.File.ReadAllText(xmlPath);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(data);
                // The english elements are searched first, and every one whose id matches is
                // updated, not only the first.
                XmlNodeList elemList = doc.SelectNodes("//english");

                foreach (XmlNode node in elemList)
                {
                    // An element whose id attribute is missing makes the indexer return null, and
                    // reading Value from it throws. The catch then reports the edit as failed.
                    if (node.Attributes != null && node.Attributes["id"].Value == itemKey)
                    {
                        node.InnerText = newValue;
                        isChanged = true;
                    }
                }

                // The mapping elements are searched only when no english element matched the key.
                if (!isChanged)
                {
                    XmlNodeList elemList1 = doc.SelectNodes("//mapping");
                    foreach (XmlNode node in elemList1)
                    {
                        if (node.Attributes == null)
                        {
                            continue;
                        }
                        if (node.Attributes["id"].Value == itemKey)
                        {
                            node.InnerText = newValue;
                            isChanged = true;
                        }
                    }
                }
                // The file is rewritten whether or not a key matched. When nothing matched, the
                // content is unchanged and isChanged stays false, so the client is told the edit
                // failed.
                System.IO.File.WriteAllText(xmlPath, doc.InnerXml);
            }
            catch (Exception ee)
            {
                // Setting isChanged to false here covers an exception thrown after a node was
                // already updated in memory, so the success audit below is skipped.
                isChanged = false;
                MethodBase methodObj = MethodInfo.GetCurrentMethod();
                _eLogsBL.AddError(ExceptionType.Controller, string.Format("{0}.{1}.{2}", methodObj.ReflectedType.Name, methodObj.Name, ee.Message));
                AuditLogs(AuditAction.EditTranslation,
                      "TranslationOperationFailed", false,
                      new
                      {
                          languageId,
                          itemKey,
                          newValue
                      });
            }
            if (isChanged)
            {
                AuditLogs(AuditAction.EditTranslation, "TranslationOperationSuccess", true, new
                {
                    languageId,
                    itemKey,
                    newValue
                });
            }
            return Json(new { IsSuccess = isChanged, ErrorCode = LanguageManager.GetErrorDesc(isChanged?"TranslationOperationSuccess":"TranslationOperationFailed") }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Ajax action for deleting a language.
        /// </summary>
        /// <param name="languageId"></param>
        /// <returns>JsonResult</returns>
        [HttpPost]
        public JsonResult DeleteLanguage(int languageId)
        {
            try
            {
                // The file and its folder are removed before the database record. Any failure on
                // the disk returns early, so the record is kept whenever the files could not be
                // removed.
                AdLanguage obj = _eLangBL.GetLanguageDetails(languageId);
                string xmlpath = Server.MapPath("~/XML/") + obj.FilePath;
                System.IO.File.Delete(xmlpath);
                // The folder is the one holding the file. For example, "XML\French\caption.xml"
                // gives "XML\French".
                string path = Path.GetDirectoryName(xmlpath);
                // Directory.Delete without the recursive flag throws when the folder still holds
                // other files, and that is reported as LanguageDeletionFailed.
                Directory.Delete(path);
            }
            catch (Exception ee)
            {
                MethodBase methodObj = MethodInfo.GetCurrentMethod();
                _eLogsBL.AddError(ExceptionType.Controller, string.Format("{0}.{1}.{2}", methodObj.ReflectedType.Name, methodObj.Name, ee.Message));
                AuditLogs(AuditAction.DeleteLanguage,
                      "LanguageDeletionFailed", false,
                      new
                      {
                          languageId
                      });

                return Json(new { IsSuccess = false, ErrorCode = LanguageManager.GetErrorDesc("LanguageDeletionFailed") }, JsonRequestBehavior.AllowGet);
            }
            StatusModel Status = _eLangBL.DeleteLanguage(languageId);
            return Json(new { IsSuccess = Status.IsSuccess, ErrorCode = LanguageManager.GetErrorDesc(Status.ErrorCode) }, JsonRequestBehavior.AllowGet);
        }


        /// <summary>
        /// Ajax for adding a language
        /// </summary>
        /// <param name="languageName"></param>
        /// <param name="isRtl"></param>
        /// <returns>JsonResult</returns>
        [HttpPost]
        public JsonResult AddLanguage(string languageName, bool isRtl)
        {
            // Names that are null, empty or only whitespace are refused before any file or
            // database work is done.
            if (string.IsNullOrWhiteSpace(languageName))
            {
                AuditLogs(AuditAction.AddLanguage,
                      "LanguageNameCanNotBeEmpty", false,
                      new
                      {
                          languageName,
                          isRtl
                      });
                return Json(new { IsSuccess = false, ErrorCode = LanguageManager.GetErrorDesc("LanguageNameCanNotBeEmpty") }, JsonRequestBehavior.AllowGet);
            }
            string path;
            StatusModel Status;
            int languageId;
            List<AdLanguage> LanguageList = _eLangBL.GetAllLanguage();
            // The duplicate check ignores case. For example, french is refused when French already
            // exists.
            string langChk = languageName.ToUpperInvariant();
            bool languageExists = LanguageList.Any(a => a.Language.ToUpperInvariant() == langChk);
            if (languageExists)
            {
                AuditLogs(AuditAction.AddLanguage,
                      "LanguageAlreadyExist", false,
                      new
                      {
                          languageName,
                          isRtl
                      });
                return Json(new { IsSuccess = false, ErrorCode = LanguageManager.GetErrorDesc("LanguageAlreadyExist") }, JsonRequestBehavior.AllowGet);
            }
            try
            {
                // A new language starts as a copy of the default language file, written into a
                // folder named after the language.
                string sourceLoc = Server.MapPath("~/XML/") + XMLConst.DefaultLanguageFileName;
                string sourceFileContents = System.IO.File.ReadAllText(sourceLoc);
                // GetLanguageFolderPath throws when the name would place the folder outside the
                // XML folder. Like any other failure in this block, that is reported as
                // LanguageAlreadyExist.
                path = GetLanguageFolderPath(Server.MapPath("~/XML/"), languageName);
                System.IO.Directory.CreateDirectory(path);
                System.IO.File.WriteAllText(path + "\\" + XMLConst.LanguageFileName, sourceFileContents);
            }
            catch (Exception ee)
            {
                MethodBase methodObj = MethodInfo.GetCurrentMethod();
                _eLogsBL.AddError(ExceptionType.Controller, string.Format("{0}.{1}.{2}", methodObj.ReflectedType.Name, methodObj.Name, ee.Message));
                AuditLogs(AuditAction.AddLanguage,
                      "LanguageAlreadyExist", false,
                      new
                      {
                          languageName,
                          isRtl
                      });
                return Json(new { IsSuccess = false, ErrorCode = LanguageManager.GetErrorDesc("LanguageAlreadyExist") }, JsonRequestBehavior.AllowGet);
            }
            // The stored path is relative to the XML folder, which is the form ManageLocalization
            // and EditTranslation expect when they add it to the folder path.
            Status = _eLangBL.AddLanguage(new AdLanguage { Language = languageName, FilePath = string.Format("{0}\\{1}", languageName, XMLConst.LanguageFileName), IsRTL = isRtl });
            List<AdLanguage> languages = _eLangBL.GetAllLanguage();
            // The new id is found again by an exact, case-sensitive name match, and 0 is returned
            // when no matching record is found.
            AdLanguage addedLanguage = languages != null ? languages.FirstOrDefault(a => a.Language == languageName) : null;
            languageId = addedLanguage != null ? addedLanguage.Id : 0;
            return
                Json(
                    new
                    {
                        IsSuccess = Status.IsSuccess, LanguageId = languageId, ErrorCode = LanguageManager.GetErrorDesc(Status.ErrorCode)
                    }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Resolves the folder of a language inside the XML folder
        /// </summary>
        /// <param name="baseFolder"></param>
        /// <param name="languageName"></param>
        /// <returns>full path of the language folder</returns>
        private static string GetLanguageFolderPath(string baseFolder, string languageName)
        {
            // The base path is made absolute and given a trailing separator. Without the
            // separator, a sibling folder such as C:\site\XMLother would pass the prefix check for
            // C:\site\XML.
            string basePath = Path.GetFullPath(baseFolder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            // Relative parts in the name are resolved before the check. For example, ..\bin
            // resolves to C:\site\bin, which does not start with C:\site\XML\, so it throws.
            string fullPath = Path.GetFullPath(Path.Combine(basePath, languageName));
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The language folder must be inside the XML folder.", "languageName");
            }
            return fullPath;
        }

        /// <summary>
        /// The action method for saving captcha settings.
        /// </summary>
        /// <param name="adminId"></param>
        /// <param name="onLogin"></param>
        /// <param name="onReset"></param>
        /// <param name="captchaConfiguration"></param>
        /// <returns>Json result</returns>
        [HttpPost]
        public JsonResult ChangeCaptchaSettings(int adminId, int onLogin, int onReset, CaptchaConfiguration captchaConfiguration)
        {
            // The posted entry is always marked enabled, and every stored entry is switched off
            // below, which leaves the posted type as the only enabled one.
            captchaConfiguration.IsEnabled = true;
            AdminConfiguration config = _dcBL.GetAdminConfig();
            string listStr = config.CaptchaConfiguration;
            List<CaptchaConfiguration> captchaConfigList =
                Newtonsoft.Json.JsonConvert.DeserializeObject<List<CaptchaConfiguration>>(listStr);
            captchaConfigList.ForEach(c => c.IsEnabled = false);
            // When an entry of the same type exists, it is replaced at its own position so the
            // list keeps its order. For example, posting the Google type into [System, Google]
            // replaces index 1. Otherwise the entry is added at the end.
            int index = captchaConfigList.FindIndex(c => c.CaptchaType == captchaConfiguration.CaptchaType);
            if (index > -1)
            {
                captchaConfigList.RemoveAt(index);
                captchaConfigList.Insert(index, captchaConfiguration);
            }
            else
            {
                captchaConfigList.Add(captchaConfiguration);
            }
            // The whole list is written back as one JSON string together with the on-login and
            // on-reset values.
            string captchaConfigStr = Newtonsoft.Json.JsonConvert.SerializeObject(captchaConfigList);
            var status = _dcBL.ChangeCaptchaSettings(adminId, onLogin, onReset, captchaConfigStr);
            return Json(new { status.IsSuccess, ErrorCode = LanguageManager.GetErrorDesc(status.ErrorCode) }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// License page
        /// </summary>
        /// <returns>action result</returns>
        [HttpGet]
        public ActionResult LicenseIndex()
        {
            return PartialView();
        }

        /// <summary>
        /// License settings of this server
        /// </summary>
        /// <returns>action result</returns>
        [HttpGet]
        public ActionResult LicenseSettings()
        {
            ElvoTra.Licensing licensing;
            LicenseActivation licenseDetails;
            // Each licensing action creates its licensing object from the same fixed class id,
            // checks the key for this server's id, and releases the object with
            // LicensingClass.Release when it is done.
            licensing = (ElvoTra.Licensing)Activator.CreateInstance(ElvoTra.LicensingClass.FromClsid(new Guid("ACB954F0-D2F2-42B3-B3C0-3FF2D0A29E19")));
            licensing.CheckLicenseKey(_licenseBL.GetServerGuid());
            // When GetLicenseKey returns "-1", the request goes to ActivatedLicense; otherwise the
            // demo details are shown as a demo license.
            if (licensing.GetLicenseKey(_licenseBL.GetServerGuid()).ToUpper() == "-1")
            {
                return RedirectToAction("ActivatedLicense", "AdminConfig");
            }
            licenseDetails = _licenseBL.GetLicensingDemoDetails();
            ElvoTra.LicensingClass.Release(licensing);
            licenseDetails.IsDemoLicense = true;
            return PartialView("MyDevicesInfo", licenseDetails);
        }

        /// <summary>
        /// POST request for activating license on web server
        /// </summary>
        /// <param name="licenseDetails"></param>
        /// <returns>action result</returns>
        [HttpPost]
        public ActionResult ActivateLicense(LicenseActivation licenseDetails)
        {
            StatusModel result;
            ElvoTra.Licensing licensing;
            LicenseActivation demoDetails;
            // An empty ErrorReason from ActivateLicence counts as success, and the request goes to
            // ActivatedLicense.
            result = _licenseBL.ActivateLicence(licenseDetails);
            if (string.IsNullOrEmpty(result.ErrorReason))
            {
                AuditLogs(AuditAction.ActivateLicense, result.ErrorReason ?? "", true, new { licenseDetails });
                return RedirectToAction("ActivatedLicense", "AdminConfig");
            }
            licensing = (ElvoTra.Licensing)Activator.CreateInstance(ElvoTra.LicensingClass.FromClsid(new Guid("ACB954F0-D2F2-42B3-B3C0-3FF2D0A29E19")));
            licensing.CheckLicenseKey(_licenseBL.GetServerGuid());
            ViewBag.ErrorReason = result.ErrorReason;
            // On failure the view receives the error text, and InvalidLicenseKey is set whenever
            // that text is not blank.
            ViewBag.InvalidLicenseKey = !string.IsNullOrWhiteSpace(result.ErrorReason);
            ViewBag.ExceedCount = false;
            demoDetails = _licenseBL.GetLicensingDemoDetails();
            demoDetails.IsDemoLicense = true;
            AuditLogs(AuditAction.ActivateLicense, result.ErrorReason ?? "", false, new { licenseDetails });
            ElvoTra.LicensingClass.Release(licensing);
            // On failure the view takes its name from the action and is given the demo details
            // marked as a demo license.
            return PartialView(demoDetails);
        }

        /// <summary>
        /// Activation license settings GET
        /// </summary>
        /// <returns>Partial view</returns>
        [HttpGet]
        public ActionResult Activation()
        {
            ElvoTra.Licensing licensing;
            LicenseActivation licenseDetails;
            string keyOnline;
            licensing = (ElvoTra.Licensing)Activator.CreateInstance(ElvoTra.LicensingClass.FromClsid(new Guid("ACB954F0-D2F2-42B3-B3C0-3FF2D0A29E19")));
            licenseDetails = new LicenseActivation();
            licensing.CheckLicenseKey(_licenseBL.GetServerGuid());
            keyOnline = licensing.GetLicenseKey(_licenseBL.GetServerGuid());
            ViewBag.ErrorReason = null;
            // The branches are tested in this order. A "-1" key with IsLocallyActivated at 0 shows
            // the exceeded-count page with demo details, so the next branch sees "-1" only when
            // the license is activated locally.
            if (keyOnline.ToUpper() == "-1" && licensing.IsLocallyActivated == 0 && keyOnline != "")
            {
                ViewBag.ExceedCount = true;
                licenseDetails = _licenseBL.GetLicensingDemoDetails();
                ElvoTra.LicensingClass.Release(licensing);
                return PartialView("MyDevicesInfo", licenseDetails);
            }
            // A "-1" key that reaches this point shows the activated-license view with the stored
            // license details.
            if (keyOnline.ToUpper() == "-1" && !string.IsNullOrEmpty(keyOnline))
            {
                LicenseDetail activeLicense = _licenseBL.GetLicenseDetails();
                ElvoTra.LicensingClass.Release(licensing);
                return PartialView("ActivatedLicense", activeLicense);
            }
            ViewBag.ExceedCount = false;
            ViewBag.InvalidLicenseKey = false;
            // Any other non-empty key shows MyDevicesInfo with an empty LicenseActivation. This
            // return does not call LicensingClass.Release.
            if (!string.IsNullOrEmpty(keyOnline))
            {
                return PartialView("MyDevicesInfo", licenseDetails);
            }
            // An empty key falls through to the demo details with both flags false.
            licenseDetails = _licenseBL.GetLicensingDemoDetails();
            ElvoTra.LicensingClass.Release(licensing);
            return PartialView("MyDevicesInfo", licenseDetails);
        }

        /// <summary>
        /// Deactivate licensing
        /// </summary>
        /// <returns>action result</returns>
        [HttpGet]
        public ActionResult DeactivateLicense()
        {
            ElvoTra.Licensing licensing;
            licensing = (ElvoTra.Licensing)Activator.CreateInstance(ElvoTra.LicensingClass.FromClsid(new Guid("ACB954F0-D2F2-42B3-B3C0-3FF2D0A29E19")));
            licensing.DeactivateLicenseKey(_licenseBL.GetServerGuid());
            // The audit entry counts as successful when the licensing object reports no error text
            // after the call.
            AuditLogs(AuditAction.DeactivateLicense, licensing.ErrorReason ?? "", string.IsNullOrWhiteSpace(licensing.ErrorReason), null);
            ElvoTra.LicensingClass.Release(licensing);
            // The redirect goes to ActivatedLicense, which calls ActivateLicenseKey and then
            // redirects to Activation.
            return RedirectToAction("ActivatedLicense", "AdminConfig");
        }

        /// <summary>
        /// To upgrade the license of the user
        /// </summary>
        /// <returns>Action result</returns>
        [HttpGet]
        public ActionResult UpgradeLicense()
        {
            ElvoTra.Licensing licensing;
            licensing = (ElvoTra.Licensing)Activator.CreateInstance(ElvoTra.LicensingClass.FromClsid(new Guid("ACB954F0-D2F2-42B3-B3C0-3FF2D0A29E19")));
            licensing.RefreshLicenseKey(_licenseBL.GetServerGuid());
            AuditLogs(AuditAction.UpgradeLicense, licensing.ErrorReason ?? "", string.IsNullOrWhiteSpace(licensing.ErrorReason), null);
            ElvoTra.LicensingClass.Release(licensing);
            // InValidLicensing is passed as a route value, and ActivatedLicense takes no
            // parameters, so it appears only in the query string.
            return RedirectToAction("ActivatedLicense", new { InValidLicensing = true });
        }

        /// <summary>
        /// Activates the license key of this server
        /// </summary>
        /// <returns>Action result</returns>
        [HttpGet]
        public ActionResult ActivatedLicense()
        {
            string ipAddress;
            ElvoTra.Licensing licensing;
            ipAddress = _generalHelper.GetIpAddress();
            licensing = (ElvoTra.Licensing)Activator.CreateInstance(ElvoTra.LicensingClass.FromClsid(new Guid("ACB954F0-D2F2-42B3-B3C0-3FF2D0A29E19")));
            // The activation text is a fixed prefix followed by the caller's IP address from
            // _generalHelper.GetIpAddress, and the third argument is an empty string.
            licensing.ActivateLicenseKey(_licenseBL.GetServerGuid(), "LICENSE_KEY_PLACEHOLDER " + ipAddress, "");
            AuditLogs(AuditAction.ActivateLicenseKey, licensing.ErrorReason ?? "", string.IsNullOrWhiteSpace(licensing.ErrorReason), null);
            ElvoTra.LicensingClass.Release(licensing);
            // Every path into this action ends on the Activation page, which shows the license
            // state after the activation attempt.
            return RedirectToAction("Activation", "AdminConfig");
        }

    }
}
