/*
 * Reads and writes security questions and each user's stored answers through SQL Server stored
 * procedures. Most methods open their own SqlConnection, run one procedure and map the rows onto
 * SecurityQuestion objects. GetAttributeDetails and AddUserQuestion instead go through the
 * DataAccess helper with a Hashtable of parameters. Every method catches any exception, logs it as
 * an SQL error naming the class and method, and returns its default result, so callers get an
 * empty list, blank object, empty string or false rather than an exception. The two delete methods
 * act on the user held in SessionHelper, not on a user id the caller passes.
 */
using ADSelfServicePortal.DAL;
using ADSelfServicePortal.Helper;
using ADSelfServicePortal.Models;
using LDAPAuth.BusinessLayer;
using LDAPAuth.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using LDAPAuth.Helper;

namespace LDAPAuth.DAL
{
    /// <summary>
    /// The connection string and error logger used by every method are not declared in this class.
    /// Because failures surface only as a log entry, callers of any method must inspect the
    /// returned value.
    /// </summary>
    public class SecurityQuestionManager : BusinessManagerBase
    {
        /// <summary>
        /// Created once per manager and used only by GetAllUserQuestions, to turn a username and
        /// dcId into a user id.
        /// </summary>
        protected readonly EnrollmentBuisnessLayer _enrollmentBL = new EnrollmentBuisnessLayer();
        /// <summary>
        /// Get Questions Details
        /// </summary>
        /// <param name="questionId"></param>
        /// <returns></returns>
        public SecurityQuestion GetQuestionDetails(int questionId)
        {
            // Created before the query so that a failed lookup still returns a non-null object
            // with default field values.
            SecurityQuestion question = new SecurityQuestion();
            try
            {
                using (SqlConnection conn = new SqlConnection(_connectionString))
                {
                    using (SqlCommand command = new SqlCommand("Get_Question_Details", conn))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("Id", questionId);
                        conn.Open();
                        using (command)
                        {
                            using (SqlDataReader reader = command.ExecuteReader())
                            {
                                // When no row matches, Read returns false and the first column
                                // access throws. The catch logs that, and the caller receives the
                                // blank question created above.
                                reader.Read();
                                question.Id = int.Parse(reader["Id"].ToString());
                                question.Question = (reader["Question"].ToString());
                                question.TypeId = int.Parse(reader["TypeId"].ToString());
                                // A database NULL reads as DBNull, whose text is empty, so
                                // AttributeId is assigned only when the column holds a value;
                                // otherwise it keeps its default.
                                if (!string.IsNullOrWhiteSpace(reader["AttributeId"].ToString()))
                                {
                                    question.AttributeId = int.Parse(reader["AttributeId"].ToString());
                                }
                                reader.Close();
                            }
                            command.Dispose();
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                MethodBase m = MethodBase.GetCurrentMethod();
                // The resource format receives the class name, method name and exception message
                // as its three arguments; the same logging step ends every method here.
                _exceptionLogsBL.AddError(ExceptionType.SQL, String.Format(SharedResource.Resource.SQL_ERROR_MESSAGE, m.ReflectedType.Name, m.Name, ex.Message)); ;
            }
            // Returned whether or not the query succeeded, so a caller can tell a failed lookup
            // only from fields left at their defaults.
            return question;
        }
        /// <summary>
        /// Get Question list
        /// </summary>
        /// <param name="typeId"></param>
        /// <returns></returns>
        public List<SecurityQuestion> GetAllQuestions(int typeId = 1)
        {
            // Rows are appended one by one, so an exception part way through still returns the
            // questions read before it; an empty result set gives an empty list.
            List<SecurityQuestion> questionList = new List<SecurityQuestion>();
            try
            {
                using (SqlConnection conn = new SqlConnection(_connectionString))
                {
                    using (SqlCommand command = new SqlCommand("Get_All_Question", conn))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        // When the caller omits typeId, the procedure receives 1.
                        command.Parameters.AddWithValue("TypeId", typeId);
                        conn.Open();
                        using (command)
                        {
                            using (SqlDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    SecurityQuestion question = new SecurityQuestion();
                                    question.Id = int.Parse(reader["Id"].ToString());
                                    question.Question = (reader["Question"].ToString());
                                    question.TypeId = int.Parse(reader["TypeId"].ToString());
                                    if (!String.IsNullOrWhiteSpace(reader["AttributeId"].ToString()))
                                    {
                                        question.AttributeId = int.Parse(reader["AttributeId"].ToString());
                                    }
                                    // Same empty-text test as AttributeId, applied to the
                                    // Office365 attribute column, which this list query maps but
                                    // GetQuestionDetails does not.
                                    if (!String.IsNullOrWhiteSpace(reader["Office365AttributeId"].ToString()))
                                    {
                                        question.Office365AttributeId = int.Parse(reader["Office365AttributeId"].ToString());
                                    }
                                    questionList.Add(question);
                                }
                                reader.Close();
                            }
                            command.Dispose();
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                MethodBase m = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, String.Format(SharedResource.Resource.SQL_ERROR_MESSAGE, m.ReflectedType.Name, m.Name, ex.Message)); ;
            }
            return questionList;
        }
        /// <summary>
        /// Add Security Question
        /// </summary>
        /// <param name="securityQuestion"></param>
        /// <returns></returns>
        public bool AddQuestion(SecurityQuestion securityQuestion)
        {
            // Stays false unless the insert completes without throwing.
            bool isSuccessful = false;
            try
            {
                using (SqlConnection conn = new SqlConnection(_connectionString))
                {
                    using (SqlCommand command = new SqlCommand("Add_Security_Question", conn))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("Question", securityQuestion.Question);
                        command.Parameters.AddWithValue("TypeId", securityQuestion.TypeId);
                        command.Parameters.AddWithValue("AttributeId", securityQuestion.AttributeId);
                        conn.Open();
                        using (command)
                        {
                            command.ExecuteNonQuery();
                            command.Dispose();
                        }
                    }
                    conn.Close();
                    // Set only after ExecuteNonQuery returned, so true means the procedure ran
                    // without error, not a checked count of inserted rows.
                    isSuccessful = true;
                }
            }
            catch (Exception ex)
            {
                MethodBase m = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, String.Format(SharedResource.Resource.SQL_ERROR_MESSAGE, m.ReflectedType.Name, m.Name, ex.Message)); ;
            }
            return isSuccessful;
        }
        /// <summary>
        /// Get Attribute Detail
        /// </summary>
        /// <param name="attributeId"></param>
        /// <returns></returns>
        public string GetAttributeDetails(int attributeId)
        {
            SqlDataReader reader = null;
            // Starts empty so both a missing attribute row and a logged failure yield an empty
            // string.
            string attributeName = "";
            try
            {
                Hashtable parameters = new Hashtable();
                parameters.Add("AttributeId", attributeId);
                // Unlike most methods here, the reader comes from the DataAccess helper rather
                // than from a connection opened in this method.
                reader = DataAccess.GetDataReader("Get_AttributeDetails", parameters);
                // Only the first row is read; any further rows are ignored.
                if (reader.Read())
                {
                    attributeName = reader["Attribute_View_Name"].ToString();
                }
                reader.Close();
            }
            catch (Exception ex)
            {
                MethodBase m = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, String.Format(SharedResource.Resource.SQL_ERROR_MESSAGE, m.ReflectedType.Name, m.Name, ex.Message)); ;
            }
            return attributeName;
        }
        /// <summary>
        /// Delete Security Question
        /// </summary>
        /// <param name="questionAnswerId"></param>
        /// <returns></returns>
        public bool DeleteUserQuestion(int questionAnswerId)
        {
            // False until the delete procedure finishes without an exception.
            bool isQuestionDeleted = false;
            try
            {
                using (SqlConnection conn = new SqlConnection(_connectionString))
                {
                    using (SqlCommand command = new SqlCommand("Delete_User_Question", conn))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("Id", questionAnswerId);
                        // The user id comes from the session, not from the caller, so the
                        // procedure receives both the answer row id and the session's user id.
                        command.Parameters.AddWithValue("UserId", SessionHelper.UserId);
                        conn.Open();
                        using (command)
                        {
                            command.ExecuteNonQuery();
                            command.Dispose();
                        }
                    }
                    conn.Close();
                    // The affected-row count is discarded, so an id that matches no row for this
                    // user still reports true.
                    isQuestionDeleted = true;
                }
            }
            catch (Exception ex)
            {
                MethodBase m = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, String.Format(SharedResource.Resource.SQL_ERROR_MESSAGE, m.ReflectedType.Name, m.Name, ex.Message)); ;
            }
            return isQuestionDeleted;
        }
        /// <summary>
        /// Delete Security Questions
        /// </summary>
        /// <returns></returns>
        public bool DeleteUserQuestions()
        {
            bool isQuestionDeleted = false;
            try
            {
                using (SqlConnection conn = new SqlConnection(_connectionString))
                {
                    using (SqlCommand command = new SqlCommand("Delete_User_Questions", conn))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        // Only the session's user id is sent, so everything the procedure removes
                        // is keyed to that one user.
                        command.Parameters.AddWithValue("UserId", SessionHelper.UserId);
                        conn.Open();
                        using (command)
                        {
                            command.ExecuteNonQuery();
                            command.Dispose();
                        }
                    }
                    conn.Close();
                    // As with the single delete, true means the command ran, even if no rows were
                    // removed.
                    isQuestionDeleted = true;
                }
            }
            catch (Exception ex)
            {
                MethodBase m = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, String.Format(SharedResource.Resource.SQL_ERROR_MESSAGE, m.ReflectedType.Name, m.Name, ex.Message)); ;
            }
            return isQuestionDeleted;
        }

        /// <summary>
        /// Save user question answers
        /// </summary>
        /// <param name="enrollmentDto"></param>
        /// <returns></returns>
        public StatusModel AddUserQuestion(EnrollmentDto enrollmentDto)
        {
            StatusModel statusModel = new StatusModel();
            // Seeds the code that remains if saving fails: an MFA update starts with an empty
            // code, any other call with the add-success code.
            statusModel.ErrorCode = enrollmentDto.UpdateMFA ? "" : GlobalConstants.AD_USER_SUCCESSFULLY_ADD;
            try
            {
                // The in-memory table is sent as one parameter, so all answers reach the procedure
                // in a single call. Its three columns must keep this order because Rows.Add fills
                // them by position.
                DataTable table = new DataTable();
                table.Columns.Add(new DataColumn("User_Id", typeof(int)));
                table.Columns.Add(new DataColumn("Question_Id", typeof(int)));
                table.Columns.Add(new DataColumn("Answer", typeof(string)));

                foreach (SecurityQuestion item in enrollmentDto.SecurityQuestions)
                {
                    // Every row repeats the DTO's UserId, and answers are passed through unchanged
                    // by this method. An empty SecurityQuestions list gives a table with no rows.
                    table.Rows.Add(enrollmentDto.UserId, item.Id, item.Answer);
                }

                Hashtable parameters = new Hashtable();
                parameters.Add("QuestionAnswers", table);
                parameters.Add("UserId", enrollmentDto.UserId);

                // An exception here skips the lines below, so this method never sets IsSuccess and
                // ErrorCode keeps its seeded value.
                DataAccess.ExecuteDataCommand("Me_Update_User_Question_Answers", parameters);
                statusModel.IsSuccess = true;

                // IsSuccess was set on the line above, so this branch always runs once the command
                // returns.
                if (statusModel.IsSuccess)
                {
                    // UpdateSecurityQuestion takes precedence over UpdateMFA. For example,
                    // UpdateSecurityQuestion false with UpdateMFA true gives the MFA-and-questions
                    // code, and both false gives the add-success code.
                    statusModel.ErrorCode = enrollmentDto.UpdateSecurityQuestion
                        ? GlobalConstants.AD_ENROLLMENT_UPDATE_SECURITY_QUESTIONS_SUCCESS
                        : enrollmentDto.UpdateMFA ? GlobalConstants.AD_UPDATE_MFA_AND_SECURITY_QUESTIONS_SUCCESS
                        : GlobalConstants.AD_USER_SUCCESSFULLY_ADD;
                }
            }
            catch (Exception ex)
            {
                MethodBase m = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, String.Format(SharedResource.Resource.SQL_ERROR_MESSAGE, m.ReflectedType.Name, m.Name, ex.Message)); ;
            }
            return statusModel;
        }

        /// <summary>
        /// Return user question
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="username"></param>
        /// <param name="dcId"></param>
        /// <returns></returns>
        public List<SecurityQuestion> GetAllUserQuestions(int userId = 0, string username = "", int dcId = 0)
        {
            // An unknown user, a failed lookup or an error all produce an empty or partial list
            // rather than an exception.
            List<SecurityQuestion> questionList = new List<SecurityQuestion>();
            try
            {
                // A non-blank username overrides the userId argument, but only when the enrollment
                // lookup succeeds. Otherwise the passed userId, 0 by default, is queried.
                if (!String.IsNullOrWhiteSpace(username))
                {
                    Enrollment enrollment = _enrollmentBL.GetEnrollmentDetail(username, dcId);
                    if (enrollment.IsSuccess)
                    {
                        userId = enrollment.Id;
                    }
                }
                using (SqlConnection conn = new SqlConnection(_connectionString))
                {
                    using (SqlCommand command = new SqlCommand("Get_User_Questions", conn))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        conn.Open();
                        using (command)
                        {
                            // Added after the connection opens but before ExecuteReader, which is
                            // all the command needs.
                            command.Parameters.AddWithValue("UserId", userId);
                            using (SqlDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    SecurityQuestion question = new SecurityQuestion();
                                    // The row's own Id goes to UserQuestionId while Question_Id
                                    // goes to Id, so the two identifiers must not be swapped when
                                    // mapping.
                                    question.UserQuestionId = int.Parse(reader["Id"].ToString());
                                    question.UserId = int.Parse(reader["User_Id"].ToString());
                                    // The stored answer text is returned to the caller along with
                                    // each question.
                                    question.Answer = reader["Answer"].ToString();
                                    question.Question = (reader["Question"].ToString());
                                    question.Id = Convert.ToInt32(reader["Question_Id"].ToString());
                                    questionList.Add(question);
                                }
                                reader.Close();
                            }
                            command.Dispose();
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                MethodBase m = MethodBase.GetCurrentMethod();
                _exceptionLogsBL.AddError(ExceptionType.SQL, String.Format(SharedResource.Resource.SQL_ERROR_MESSAGE, m.ReflectedType.Name, m.Name, ex.Message)); ;
            }
            return questionList;
        }
    }
}
