/*
 * Gathers the MFA settings for a domain controller and for a user, security questions from user,
 * system and AD sources with their totals, authenticator activation flags and a QR code string for
 * a view.
 */
using LDAPAuth.Models;
using System.Collections.Generic;
using System.Web;

namespace ADSelfServicePortal.Models
{
    public class MFAViewModel
    {
        #region Public Properties
        public MfaTypes MfaEnabledForDc { get; set; }
        public MfaTypes MfaEnabledForUser { get; set; }

        public List<SecurityQuestion> UserSecurityQuestions { get; set; }
        public List<SecurityQuestion> SystemSecurityQuestions { get; set; }
        public int TotalSystemSecurityQuestion { get; set; }
        //AD Questions
        public List<SecurityQuestion> AdSecurityQuestion { get; set; }
        public int TotalAdQuestions { get; set; }
        public bool MicrosoftAuthActivated { get; set; }
        public bool GoogleAuthActivated { get; set; }
        public string QRCode { get; set; }
        #endregion
        #region Constructor

        public MFAViewModel()
        {
            // Only the three question lists are created here; the QR code string stays null until
            // it is set.
            SystemSecurityQuestions = new List<SecurityQuestion>();
            AdSecurityQuestion = new List<SecurityQuestion>();
            UserSecurityQuestions = new List<SecurityQuestion>();
        }
        #endregion
    }
}
