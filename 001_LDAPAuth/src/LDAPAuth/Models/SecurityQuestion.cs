/*
 * Plain data holders: SecurityQuestion carries a question with its ids and answer, and
 * SecurityAnswer pairs a question id with an answer.
 */
using System.Web;

namespace LDAPAuth.Models
{
    public class SecurityQuestion
    {
        public int Id { get; set; }
        public string Question { get; set; }
        public int TypeId { get; set; }
        public int AttributeId { get; set; }
        public int Office365AttributeId { get; set; }
        public int UserQuestionId { get; set; }
        public int UserId { get; set; }
        public string Answer { get; set; }
        public string AttributeDetail { get; set; }
    }

    public class SecurityAnswer
    {
        /// <summary>
        /// Internal setters let only this assembly assign values; other code can only read them.
        /// </summary>
        public int QuestionId { get; internal set; }
        public string Answer { get; internal set; }
    }
}
