/*
 * Appends timestamped, pipe-separated activity lines to one log file, filtered by a level chosen
 * at construction. The constructor opens or creates the file and sets LoggingInitialized only once
 * a writer exists; both Log overloads and Close check that flag, so a failed open leaves every
 * later call writing nothing. Each Log call maps the activity to a label, then writes the line
 * only when the entry's result falls within the configured level. Text is buffered by the
 * StreamWriter and may not reach disk until Close, after which further Log calls are ignored.
 */
using System.IO;
using System;

namespace SyriNor.Controllers
{
    public class Logging
    {

        public enum actType
        {
            SystemOps,
            DatabaseOps,
            LicensingOps
        }; // SystemOps (0), DatabaseOps (1), LicensingOps (2)

        public enum resType
        {
            Error,
            Success,
            Exception,
            Information
        }; // Error (0), Success (1), Exception (2), Information (3)

        public enum logType
        {
            Error,
            Success,
            Complete,
            Exception
        }; // Error (0), Success (1), Complete (2), Exception (3)

        /// <summary>
        /// Both streams belong to this instance and are released only by Close.
        /// </summary>
        FileStream objLogFile;
        StreamWriter objLogWriter;
        /// <summary>
        /// Configured level: Error and Exception keep only error and exception results, Success
        /// keeps only success and information results, and Complete keeps both groups.
        /// </summary>
        logType objLoggingType;
        /// <summary>
        /// Guard for every Log and Close call; false until the writer exists, and again after a
        /// failed open or after Close.
        /// </summary>
        bool LoggingInitialized;


        // Constructor
        public Logging(string logFilePath, logType logType)
        {
            try
            {
                // If the file appears between this check and the open, CreateNew throws and the
                // catch leaves logging disabled.
                if (File.Exists(logFilePath))
                {
                    objLogFile = new FileStream(logFilePath, FileMode.Append, FileAccess.Write);
                }
                else
                {
                    objLogFile = new FileStream(logFilePath, FileMode.CreateNew, FileAccess.Write);
                }

                if (objLogFile != null && objLogFile.CanWrite)
                {
                    objLogWriter = new StreamWriter(objLogFile);
                    // The banner goes only into a new or empty file, whatever the chosen level, so
                    // appended sessions get no separator line.
                    if (objLogFile.Length == 0)
                    {
                        objLogWriter.WriteLine("\r\n***Logging Started for Installation***");
                    }
                    objLoggingType = logType;
                    LoggingInitialized = true;
                }
            }
            catch
            {
                // Any open failure, such as a missing directory or a locked file, is swallowed;
                // the object stays usable but writes nothing.
                LoggingInitialized = false;
            }
        }

        // Log Method
        public void Log(actType act, string opr, string obj, resType res)
        {
            string szAct;

            if (LoggingInitialized == true)
            {
                // Any activity other than DatabaseOps and LicensingOps, including an undefined
                // cast value, is labelled System.
                if (act == actType.DatabaseOps)
                {
                    szAct = "Database";
                }
                else if (act == actType.LicensingOps)
                {
                    szAct = "Licensing";
                }
                else
                {
                    szAct = "System";
                }

                // Error and exception results are written here and the method returns at once, so
                // under Complete they never reach the success check below.
                if (this.objLoggingType == Logging.logType.Error || this.objLoggingType == Logging.logType.Exception || this.objLoggingType == Logging.logType.Complete)
                {
                    if (res == resType.Error || res == resType.Exception)
                    {
                        // At 2:05:09 PM, Log(DatabaseOps, "Insert", "Users", Error) writes
                        // "02:05:09 PM | Database | Insert | Users | Error"; the stamp has no date
                        // and uses a 12-hour clock.
                        this.objLogWriter.WriteLine("{0} | {1} | {2} | {3} | {4}", new object[]
                        {
                  DateTime.Now.ToString( "hh:mm:ss tt"),
                  szAct,
                  opr,
                  obj,
                  res == resType.Error ? "Error" : "Exception"
                        });
                        return;
                    }
                }

                // Success prints as "Completed" and Information as "Information"; under the Error
                // or Exception level these results are dropped.
                if (this.objLoggingType == Logging.logType.Success || this.objLoggingType == Logging.logType.Complete)
                {
                    if (res == resType.Success || res == resType.Information)
                    {
                        this.objLogWriter.WriteLine("{0} | {1} | {2} | {3} | {4}", new object[]
                        {
                DateTime.Now.ToString( "hh:mm:ss tt"),
                szAct,
                opr,
                obj,
                res == resType.Success ? "Completed" : "Information"
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Same filtering and labels as the four-field overload, with reason appended as a sixth
        /// field; a null reason leaves that field empty.
        /// </summary>
        public void Log(actType act, string opr, string obj, resType res, string reason)
        {
            if (LoggingInitialized == true)
            {
                string text;
                if (act == actType.DatabaseOps)
                {
                    text = "Database";
                }
                else if (act == actType.LicensingOps)
                {
                    text = "Licensing";
                }
                else
                {
                    text = "System";
                }

                if (this.objLoggingType == Logging.logType.Error || this.objLoggingType == Logging.logType.Exception || this.objLoggingType == Logging.logType.Complete)
                {
                    if (res == resType.Error || res == resType.Exception)
                    {
                        this.objLogWriter.WriteLine("{0} | {1} | {2} | {3} | {4} | {5}", new object[]
                        {
              DateTime.Now.ToString( "hh:mm:ss tt"),
              text,
              opr,
              obj,
              res == resType.Error ? "Error" : "Exception",
              reason
                        });
                        return;
                    }
                }

                if (this.objLoggingType == Logging.logType.Success || this.objLoggingType == Logging.logType.Complete)
                {
                    if (res == resType.Success || res == resType.Information)
                    {
                        this.objLogWriter.WriteLine("{0} | {1} | {2} | {3} | {4} | {5}", new object[]
                        {
              DateTime.Now.ToString( "hh:mm:ss tt"),
              text,
              opr,
              obj,
              res == resType.Success ? "Completed" : "Information",
              reason
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Closes the writer, which flushes it, before the file stream; a repeat call, or one after
        /// a failed open, only resets the flag.
        /// </summary>
        public void Close()
        {
            if (LoggingInitialized == true)
            {
                objLogWriter.Close();
                objLogFile.Close();
            }
            LoggingInitialized = false;
        }
    }
}
