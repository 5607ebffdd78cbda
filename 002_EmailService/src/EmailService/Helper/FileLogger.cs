using System;
using System.IO;
using LDAPAuth.Helper;

namespace EmailService.Helper
{
    /// <summary>
    /// Service logging helper, Logs the exception into file
    /// </summary>
    public static class FileLogger
    {
        /// <summary>
        /// Readonly variable, contains path of log file.
        /// </summary>
        static readonly string filePath;

        static FileLogger()
        {
            string directoryPath;

            directoryPath = GeneralHelper.GetServiceLogPath();
            // The date is fixed when the class first loads, so a service running past midnight
            // keeps writing to the earlier day's file.
            string fileName = "\\MailService_" + DateTime.Now.ToString("dd-MM-yyyy") + ".txt";

            // Create the directory if it doesn't exist
            if (!Directory.Exists(directoryPath))    
            {
                Directory.CreateDirectory(directoryPath);
            }

            // The file name already begins with a backslash, so the directory path must not end
            // with one.
            filePath = directoryPath + fileName;

            if (!File.Exists(filePath))
            {
                // Dispose releases the handle at once so later appends can open the file.
                File.Create(filePath).Dispose();
            }
        }

        /// <summary>
        /// Used to log the exception into text file
        /// </summary>
        /// <param name="text">Error message or exception text</param>
        public static void WriteToFile(string text)
        {
            // Exceptions are swallowed, so a failed write drops that message silently.
            try
            {
                using (StreamWriter writer = new StreamWriter(filePath, true))
                {
                    // The message comes first and the timestamp after it.
                    writer.WriteLine(string.Format("{0}: {1}", text, DateTime.Now));
                    writer.Close();
                }
            }
            catch (Exception)
            {
                //skip any exception while writing service log (To prevent service crash due to single execption)
            }
        }
    }
}
