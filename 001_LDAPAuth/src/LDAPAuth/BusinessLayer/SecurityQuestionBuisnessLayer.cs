/*
 * Wraps a SecurityQuestionManager, created once per instance, for the list of security questions
 * and for the questions a user has chosen. Through it the class reads, adds and deletes these
 * questions and looks up an attribute's details as a string.
 */
using System.Collections.Generic;
using System.Web;
using LDAPAuth.Models;
using LDAPAuth.DAL;
using DAT.Common.Models;
using ADSelfServicePortal.Models;

namespace LDAPAuth.BusinessLayer
{
    public class SecurityQuestionBuisnessLayer
    {
        private SecurityQuestionManager _questionManager;

        public SecurityQuestionBuisnessLayer()
        {
            _questionManager = new SecurityQuestionManager();
        }

        public SecurityQuestion GetSecurityQuestionDetails(int questionId)
        {
            return _questionManager.GetQuestionDetails(questionId);
        }

        /// <summary>
        /// When the caller gives no typeId it defaults to 1, and the value is passed to the manager
        /// unchanged.
        /// </summary>
        public List<SecurityQuestion> GetAllSecurityQuestions(int typeId = 1)
        {
            return _questionManager.GetAllQuestions(typeId);
        }

        public bool AddSecurityQuestions(SecurityQuestion securityQuestion)
        {
            return _questionManager.AddQuestion(securityQuestion);
        }

        public string GetAttributeDetails(int attributeId)
        {
            return _questionManager.GetAttributeDetails(attributeId);
        }

        /// <summary>
        /// Takes a whole EnrollmentDto and returns a StatusModel, unlike AddSecurityQuestions,
        /// which returns a bool.
        /// </summary>
        public StatusModel AddUserSecurityQuestions(EnrollmentDto enrollmentDto)
        {
            return _questionManager.AddUserQuestion(enrollmentDto);
        }

        public bool DeleteUserQuestion(int questionAnswerId)
        {
            return _questionManager.DeleteUserQuestion(questionAnswerId);
        }

        /// <summary>
        /// Takes no id or user, unlike DeleteUserQuestion, so which rows go is left to the manager.
        /// </summary>
        public bool DeleteUserQuestions()
        {
            return _questionManager.DeleteUserQuestions();
        }

        public List<SecurityQuestion> GetAllUserQuestions(int userId = 0,int dcId =0, string username = "") 
        {
            // The manager takes username before dcId, so the arguments are reordered here, and the
            // defaults 0, 0 and empty pass through unchanged.
            return _questionManager.GetAllUserQuestions(userId, username, dcId); ;
        }
    }
}
