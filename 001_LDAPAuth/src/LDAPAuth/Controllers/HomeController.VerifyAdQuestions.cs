/*
 * Handles the anonymous POST that checks a user's verification answers for self-service password
 * work and replies with a JSON flag and a localized caption. StoreAnswers first copies the posted
 * answers into session, and every later check reads them back from there. If the session has not
 * expired and a user name is present, exactly one check runs. Users with portal security questions
 * are checked against their stored answers. Otherwise, when the directory's configuration enables
 * MFA, the check follows the user's enrolled MFA type: attribute answers compared with local AD or
 * Office 365 data, an authenticator PIN, or an emailed OTP. Every outcome is audit-logged, and
 * some successes call KeepVerifiedUser to record the user in SessionHelper for the next step.
 */
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;
using Google.Authenticator;
using SyriNor.Controllers;
using LDAPAuth.Helper;
using LDAPAuth.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;

namespace LDAPAuth.Controllers
{
    public partial class HomeController : ClientControllerBase
    {

        #region VerifyAdQuestions

        /// <summary>
        /// Method used to verify entered user parameter with AD parameters
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [HttpPost, AllowAnonymous]
        public JsonResult VerifyAdQuestions()
        {
            // The expiry is held in session as text. When it is empty, the expiry check is skipped
            // entirely. When it is set, Convert.ToDateTime must be able to parse it, and it is
            // compared with local time.
            if (!string.IsNullOrEmpty(GetSessionExpiryTime()))
            {
                DateTime expiryTime = Convert.ToDateTime(GetSessionExpiryTime());
                if (expiryTime < DateTime.Now)
                {
                    AddUserLogs(UserAuditAction.ValidateQuestions, "session_expired", false);
                    return Json(new JsonResponse<bool, string>(false, LanguageManager.GetCaption("session_expired")), JsonRequestBehavior.AllowGet);
                }
            }

            // This must run before any session read below, because this request's answers arrive
            // only in the form and are read back from session keys.
            StoreAnswers();
            if (!string.IsNullOrEmpty(GetUserName()))
            {
                // These are all defined questions of the AdQuestion MFA type. They are used later
                // to map a posted attribute question id to the attribute it checks.
                List<SecurityQuestion> listAllSecQue = _securityQueBL.GetAllSecurityQuestions((int)MfaTypes.AdQuestion);
                // These are the user's own portal questions for this directory, with their stored
                // answers. A non-empty list decides the whole result in the block below.
                List<SecurityQuestion> listUserQue = _securityQueBL.GetAllUserQuestions(0, GetDirectoryId(), GetUserName());

                // Validate the answers of the security questions set in portal
                if (listUserQue != null && listUserQue.Count > 0)
                {
                    bool isFailed = false;
                    // A missing RequiredAnswers value converts to 0. The validCount == 0 test
                    // below still demands at least one correct answer in that case.
                    int requiredCount = Convert.ToInt32(Session[SessionKey.RequiredAnswers]);
                    int validCount = 0;
                    // Answers are compared with == on strings, so the match is exact and
                    // case-sensitive. A question with no posted answer is skipped and is not
                    // counted as a failure.
                    foreach (var item in listUserQue)
                    {
                        if (Session[SessionKey.Question + item.Id] != null)
                        {
                            string answer = (string)Session[SessionKey.Question + item.Id];
                            if (answer == item.Answer)
                            {
                                validCount++;
                            }
                        }
                    }
                    // Example: with 3 user questions, RequiredAnswers 2 and two exact matches, the
                    // check passes. With RequiredAnswers missing and one match, it also passes.
                    // With zero matches, it always fails.
                    if (validCount == 0 || validCount < requiredCount)
                    {
                        isFailed = true;
                    }
                    if (!isFailed) KeepVerifiedUser();
                    AddUserLogs(UserAuditAction.ValidateQuestions, isFailed ? "failure" : "success", !isFailed);
                    return Json(new JsonResponse<bool, string>(!isFailed, LanguageManager.GetCaption(isFailed ? "failure" : "success")), JsonRequestBehavior.AllowGet);
                }

                // This is reached only when the user has no portal questions. The directory's
                // Configurations column holds JSON that is deserialized into DCConfigurations.
                DomainControllerModel dcModel = _dcBL.GetDomain(GetDirectoryId());
                if (!string.IsNullOrEmpty(dcModel.Configurations))
                {
                    DCConfigurations dcConfiguration = (DCConfigurations)JsonConvert.DeserializeObject(dcModel.Configurations, typeof(DCConfigurations));
                    // Convert.ToBoolean turns a null EnableMFA into false. In that case no MFA
                    // branch runs and the request falls through to invalid_user.
                    if (dcConfiguration != null && Convert.ToBoolean(dcConfiguration.EnableMFA))
                    {
                        Enrollment enrollmentDetail = _enrollmentBL.GetEnrollmentDetailsByUserName(GetUserName(), GetDirectoryId());
                        List<MFATypes> rd = _dcBL.GetMFATypes();
                        // The enrolled MFA type is found by matching MfaTypeId against the list of
                        // MFA types. If nothing matches, all is null, the ?. comparisons below all
                        // fail, and control reaches invalid_user.
                        MFATypes all = rd.FirstOrDefault(z => z.Id == enrollmentDetail.MfaTypeId);
                        if (all?.Name == "Email MFA")
                        {
                            // If no AdQuestion questions are defined, this Email MFA path does
                            // nothing and the request ends as invalid_user.
                            if (listAllSecQue != null && listAllSecQue.Count > 0)
                            {
                                DomainControllerType dcType = GetDomainControllerType();
                                if (dcType == DomainControllerType.LocalDc)
                                {
                                    User user = GetUserProfile(null);
                                    int matchedCount = 0;
                                    // Slots 0 through MaxAttributeQuestions-1 are scanned, and
                                    // each filled slot holds a question id and an answer. The
                                    // first wrong answer fails the request at once. Example: with
                                    // a maximum of 3, slots 0 and 2 filled and both matching,
                                    // matchedCount is 2 and the request succeeds.
                                    for (int index = 0; index < GetIntSetting("MaxAttributeQuestions"); index++)
                                    {
                                        if (Session[SessionKey.AttributeQuestion + index] != null)
                                        {
                                            // The question id is posted as text. Convert.ToInt32
                                            // throws if that text is not numeric.
                                            string questionId = (string)Session[SessionKey.AttributeQuestion + index];
                                            string answer = (string)Session[SessionKey.AttributeAnswer + index];
                                            // IsEmailSame looks up the attribute mapped to the
                                            // question and compares its value for the signed-in
                                            // user exactly with the answer.
                                            bool emailFound = IsEmailSame(user, listAllSecQue, Convert.ToInt32(questionId), answer);
                                            if (!emailFound)
                                            {
                                                AddUserLogs(UserAuditAction.ValidateQuestions, "failure", false);
                                                return Json(new JsonResponse<bool, string>(false, LanguageManager.GetCaption("failure")), JsonRequestBehavior.AllowGet);
                                            }
                                            matchedCount++;
                                        }
                                    }
                                    // The request passes only if at least one slot was filled.
                                    // With no attribute answers posted, it fails even though
                                    // nothing mismatched.
                                    if (matchedCount == 0)
                                    {
                                        AddUserLogs(UserAuditAction.ValidateQuestions, "failure", false);
                                        return Json(new JsonResponse<bool, string>(false, LanguageManager.GetCaption("failure")), JsonRequestBehavior.AllowGet);
                                    }
                                    KeepVerifiedUser();
                                    AddUserLogs(UserAuditAction.ValidateQuestions, "success", true);
                                    return Json(new JsonResponse<bool, string>(true, LanguageManager.GetCaption("success")));
                                }
                                else if (dcType == DomainControllerType.Office365)
                                {
                                    // The Office 365 lookup fills name with the user's details as
                                    // JSON text, which is parsed below. The object is disposed
                                    // right after the lookup because only that JSON is needed
                                    // afterwards.
                                    Office365 objOffice365 = new Office365(dcModel.Domain, dcModel.BaseDN);
                                    string name = string.Empty;
                                    string upn = string.Empty;
                                    bool userFound = objOffice365.GetUser(dcModel.DomainUser, GetUserName(), ref name, ref upn, false);
                                    objOffice365.Dispose();

                                    if (userFound)
                                    {
                                        JObject responseJO = JObject.Parse(name);
                                        int matchedCount = 0;
                                        for (int index = 0; index < GetIntSetting("MaxAttributeQuestions"); index++)
                                        {
                                            if (Session[SessionKey.AttributeQuestion + index] != null)
                                            {
                                                string questionId = (string)Session[SessionKey.AttributeQuestion + index];
                                                string answer = (string)Session[SessionKey.AttributeAnswer + index];
                                                // AreEmailsSame reads the mapped Office 365
                                                // attribute from the JSON and accepts a match
                                                // against any of its values.
                                                bool emailFound = AreEmailsSame(responseJO, listAllSecQue, Convert.ToInt32(questionId), answer);
                                                if (!emailFound)
                                                {
                                                    AddUserLogs(UserAuditAction.ValidateQuestions, "failure", false);
                                                    return Json(new JsonResponse<bool, string>(false, LanguageManager.GetCaption("failure")), JsonRequestBehavior.AllowGet);
                                                }
                                                matchedCount++;
                                            }
                                        }
                                        if (matchedCount == 0)
                                        {
                                            AddUserLogs(UserAuditAction.ValidateQuestions, "failure", false);
                                            return Json(new JsonResponse<bool, string>(false, LanguageManager.GetCaption("failure")), JsonRequestBehavior.AllowGet);
                                        }
                                        AddUserLogs(UserAuditAction.ValidateQuestions, "success", true);
                                        return Json(new JsonResponse<bool, string>(true, LanguageManager.GetCaption("success")), JsonRequestBehavior.AllowGet);
                                    }
                                    return Json(new JsonResponse<bool, string>(false, LanguageManager.GetCaption("user_not_found")), JsonRequestBehavior.AllowGet);
                                }
                                else
                                {
                                    // Directory types other than a local DC and Office 365 are
                                    // answered as user_not_found.
                                    AddUserLogs(UserAuditAction.ValidateQuestions, "user_not_found", false);
                                    return Json(new JsonResponse<bool, string>(false, LanguageManager.GetCaption("user_not_found")), JsonRequestBehavior.AllowGet);
                                }
                            }
                        }
                        else if (all?.Name == "QR MFA")
                        {
                            // The code is read from the session key that StoreAnswers copied from
                            // the form. It is validated against the authenticator key stored for
                            // the enrolled user id.
                            string code = (string)Session[SessionKey.AuthenticatorCode];
                            TwoFactorAuthenticator twoFactorAuthenticator = new TwoFactorAuthenticator();
                            string key = _enrollmentBL.GetAuthenticatorKey(enrollmentDetail.UserId);
                            bool isValid = twoFactorAuthenticator.ValidateTwoFactorPIN(key, code);
                            if (isValid)
                            {
                                KeepVerifiedUser();
                                AddUserLogs(UserAuditAction.ValidateQR, "success", true, code);
                                return Json(new JsonResponse<bool, string>(true, LanguageManager.GetCaption("success")), JsonRequestBehavior.AllowGet);
                            }
                            else
                            {
                                AddUserLogs(UserAuditAction.ValidateQR, "failure", false, code);
                                return Json(new JsonResponse<bool, string>(false, LanguageManager.GetCaption("failure")), JsonRequestBehavior.AllowGet);
                            }
                        }
                        else if (all?.Name == "QR2 MFA")
                        {
                            // This branch repeats the QR MFA check unchanged: the same session
                            // code, the same stored key and the same audit action.
                            string code = (string)Session[SessionKey.AuthenticatorCode];
                            TwoFactorAuthenticator twoFactorAuthenticator = new TwoFactorAuthenticator();
                            string key = _enrollmentBL.GetAuthenticatorKey(enrollmentDetail.UserId);
                            bool isValid = twoFactorAuthenticator.ValidateTwoFactorPIN(key, code);
                            if (isValid)
                            {
                                KeepVerifiedUser();
                                AddUserLogs(UserAuditAction.ValidateQR, "success", true, code);
                                return Json(new JsonResponse<bool, string>(true, LanguageManager.GetCaption("success")), JsonRequestBehavior.AllowGet);
                            }
                            else
                            {
                                AddUserLogs(UserAuditAction.ValidateQR, "failure", false, code);
                                return Json(new JsonResponse<bool, string>(false, LanguageManager.GetCaption("failure")), JsonRequestBehavior.AllowGet);
                            }
                        }
                        else if (all?.Name == "OTP MFA")
                        {
                            // The posted OTP must equal GetEmailOtp() exactly. The OTP itself is
                            // passed to the audit log as extra data, as the authenticator code is
                            // above.
                            string otp = (string)Session[SessionKey.Otp];
                            if (GetEmailOtp() == otp)
                            {
                                KeepVerifiedUser();
                                AddUserLogs(UserAuditAction.ValidateQR, "success", true, otp);
                                return Json(new JsonResponse<bool, string>(true, LanguageManager.GetCaption("success")), JsonRequestBehavior.AllowGet);
                            }
                            else
                            {
                                AddUserLogs(UserAuditAction.ValidateQR, "failure", false, otp);
                                return Json(new JsonResponse<bool, string>(false, LanguageManager.GetCaption("failure")), JsonRequestBehavior.AllowGet);
                            }
                        }
                    }
                }
            }
            // Every path that returns nothing earlier ends here. That includes an empty user name,
            // a configuration without MFA, and an unknown MFA type.
            AddUserLogs(UserAuditAction.ValidateUser, "invalid_user", false);
            return Json(new JsonResponse<bool, string>(false, LanguageManager.GetCaption("invalid_user")), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// The answers the verification page posts go to the session keys VerifyAdQuestions reads.
        /// </summary>
        private void StoreAnswers()
        {
            // Only form keys that start with the question and attribute prefixes, or equal the
            // authenticator or OTP keys, are copied into session. Null keys are skipped. Session
            // keys from earlier requests that are not posted again keep their old values.
            foreach (string key in Request.Form.AllKeys.Where(k => k != null && (k.StartsWith(SessionKey.Question) || k.StartsWith(SessionKey.AttributeQuestion)
                || k.StartsWith(SessionKey.AttributeAnswer) || k == SessionKey.AuthenticatorCode || k == SessionKey.Otp)))
                Session[key] = Request.Form[key];
        }

        /// <summary>
        /// Once verified, the user validated before is the one Password/ForgetADPassword acts on.
        /// </summary>
        private void KeepVerifiedUser()
        {
            // The user id comes from the enrollment data already in session, and the directory
            // type is taken at the moment of verification.
            SessionHelper.TempUserId = SessionHelper.EnrollmentData.UserId;
            SessionHelper.TempDCType = GetDomainControllerType();
        }


        /// <summary>
        /// Finds the question whose Id equals emailAttributeId and reads the attribute mapped by
        /// its Office365AttributeId from the user JSON, matching the property name
        /// case-insensitively. For an array or object, any child equal to the entry with a
        /// case-sensitive match succeeds. For a scalar, the match is case-insensitive. Example:
        /// ["a@x","b@x"] accepts "b@x" but not "B@x". The search stops at the first id match, and
        /// any exception is logged and returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AreEmailsSame(JObject userDetails, List<SecurityQuestion> securityQuestions, int emailAttributeId, string emailEntered)
        {
            try
            {
                foreach (var item in securityQuestions)
                {

                    if (emailAttributeId == item.Id)
                    {

                        string attributeName = _securityQueBL.GetAttributeDetails(item.Office365AttributeId);
                        JToken jToken = userDetails.GetValue(attributeName, StringComparison.OrdinalIgnoreCase);
                        if (jToken != null)
                        {
                            // An empty array has no values, so it falls to the scalar branch and
                            // is compared as its JSON text.
                            if (jToken.HasValues)
                            {
                                bool isPresentInAll = jToken.Values().Any(z => string.Equals(z.ToString(), emailEntered));
                                if (isPresentInAll)
                                {
                                    return true;
                                }

                                break;
                            }
                            else
                            {
                                if (string.Equals(jToken.ToString(), emailEntered, StringComparison.OrdinalIgnoreCase))
                                {
                                    return true;
                                }

                                break;
                            }
                        }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                MethodBase m = MethodBase.GetCurrentMethod();
                _eLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.Controller, string.Format(LanguageManager.GetLogMessage("ControllerErrorLog"), m.ReflectedType.Name, m.Name, ex.Message));
            }
            return false;
        }

        /// <summary>
        /// Finds the question whose Id equals emailAttributeId. It then compares the signed-in
        /// user's value of the question's mapped AttributeId with the entry, exactly and
        /// case-sensitively. Any exception is logged and the method returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsEmailSame(User response, List<SecurityQuestion> securityQuestions, int emailAttributeId, string email)
        {
            try
            {
                SecurityQuestion questions = new SecurityQuestion();
                foreach (var item in securityQuestions)
                {
                    if (item.Id == emailAttributeId)
                    {
                        questions = item;
                        break;
                    }
                }
                if (questions != null)
                {
                    string att = _securityQueBL.GetAttributeDetails(questions.AttributeId);
                    if (GetUserAttributeValue(att) == email)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                MethodBase m = MethodBase.GetCurrentMethod();
                _eLogsBL.AddError(ADSelfServicePortal.Models.ExceptionType.Controller, string.Format(LanguageManager.GetLogMessage("ControllerErrorLog"), m.ReflectedType.Name, m.Name, ex.Message));
            }
            return false;
        }
        #endregion
    }
}
