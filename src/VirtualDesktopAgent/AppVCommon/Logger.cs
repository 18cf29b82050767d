#region Namespaces
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.VirtApp.Vda.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;

#endregion

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// Every entry goes to both the AppVCommonLog trace and FileLogger.
    /// </summary>
    internal static class Logger
    {
        /// <summary>
        /// This method logs the entry of the method it is called from
        /// </summary>
        /// <param name="method"></param>
        internal static void LogEntry([CallerMemberName]string method = "")
        {
            // The method name comes from CallerMemberName, so it is the calling member unless
            // passed explicitly.
            string message = string.Format(CultureInfo.InvariantCulture, "FUNCTION: {0} >> Entered method", method);
            AppVCommonLog.Logger.TraceMsg(message);
            FileLogger.TraceMessage(message,Globals.ModuleName);
        }

        /// <summary>
        /// This method logs the exit of the method it is called from
        /// </summary>
        /// <param name="method"></param>
        internal static void LogExit([CallerMemberName]string method = "")
        {
            string message = string.Format(CultureInfo.InvariantCulture, "FUNCTION: {0} << Exit method", method);
            AppVCommonLog.Logger.TraceMsg(message);
            FileLogger.TraceMessage(message, Globals.ModuleName);        
        }

        /// <summary>
        /// This method logs the specified message
        /// </summary>
        /// <param name="message"></param>
        /// <param name="toSplunk"></param>
        /// <param name="dictionary"></param>
        /// <param name="method"></param>
        
         internal static void LogMessage(string message,bool toSplunk,Dictionary<string,object> dictionary, [CallerMemberName]string method = "")
        {
            // The prefix is applied once, so the trace and the file log carry the same text.
            message = string.Format(CultureInfo.InvariantCulture, "FUNCTION: {0} MESSAGE: {1}", method,message);


            // The dictionary is used only on the Splunk route; with toSplunk false it is ignored.
            if (toSplunk)
            {
                if (dictionary != null)
                {
                    AppVCommonLog.Logger.ToSplunk().WithProperties(dictionary).TraceMsg(message);
                }

                else
                {
                    AppVCommonLog.Logger.ToSplunk().TraceMsg(message);
                }
            }

            else
            {
                AppVCommonLog.Logger.TraceMsg(message);
            }

        FileLogger.TraceMessage(message, Globals.ModuleName);
           
        }


        /// <summary>
        /// This method logs the specified message
        /// </summary>
        /// <param name="message"></param>
        /// <param name="toSplunk"></param>
        /// <param name="method"></param>
        internal static void LogMessage(string message, bool toSplunk, [CallerMemberName]string method = "")
        {
            // Forwards the method explicitly so the caller's name is kept and not this overload's.
            LogMessage(message, toSplunk, null, method);
        }

        /// <summary>
        /// This method logs the specified message w/o setting toSplunk
        /// </summary>
        /// <param name="message"></param>
        /// <param name="method"></param>
        internal static void LogMessage(string message, [CallerMemberName]string method = "")
        {
            LogMessage(message, false, null, method);
        }

        /// <summary>
        /// This method logs the specified error with the exception message
        /// </summary>
        /// <param name="message"></param>
        /// <param name="ex"></param>
        /// <param name="method"></param>
        /// <param name="dictionary"></param>
        internal static void LogError(string message,Exception ex=null,[CallerMemberName]string method = "",Dictionary<string,object>dictionary=null)
        {
            // Unlike LogMessage, errors always go to Splunk.
            message = string.Format(CultureInfo.InvariantCulture, "FUNCTION: {0} ERROR MESSAGE: {1}", method, message);

            if (ex != null)
            {
                // Only the outermost exception's message and stack trace are included; inner
                // exceptions are not.
                message = string.Format(CultureInfo.InvariantCulture, "{0}\nEXCEPTION DETAILS:\n{1}\n{2}",message, ex.Message,ex.StackTrace);
            }

            if (dictionary != null)
            {
                AppVCommonLog.Logger.ToSplunk().WithProperties(dictionary).TraceErr(message);
            }

            else
            {
                AppVCommonLog.Logger.ToSplunk().TraceErr(message);
            }

            // The file log receives the same text, including the exception details.
            FileLogger.TraceMessage(message, Globals.ModuleName);  
        }
    }
}
