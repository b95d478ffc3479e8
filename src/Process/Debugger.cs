/*
 * Debug logging helpers that write through DataSource.Logger, enabling it and its debug mode on
 * each call. LogException flattens an exception and its inner exceptions into a list of messages,
 * writes them, and also passes them to LogManager when a route is given. LogString writes the
 * given values as they are. Errors thrown while writing a log are caught and dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EDMs;
using BLL.Process.DataSource;
using Logger = BLL.Process.DataSource.Logger;
using Newtonsoft.Json;
using System.Data;
using Jint;
using BLL.Log;

namespace BLL.Process
{
    public class Debugger
    {
        /// <summary>
        /// Walks exc and each InnerException, numbering messages from 0, so an exception with one
        /// inner one gives [Message 0] and [Message 1]. A DbEntityValidationException first adds
        /// its validation messages joined by commas, and isDebug adds each stack trace.
        /// </summary>
        public static void LogException (Exception exc , bool isDebug = true , LogManager.RouteInfo routeInfo = null) 
        {
            Logger logger = new Logger();
            logger.Enabled = true;
            logger.Debuger = true;
            var messages = new List<object>();
            int i = 0;
            while (exc != null)
            {
                string message = "";
                if (exc is System.Data.Entity.Validation.DbEntityValidationException)
                {
                    var e = (System.Data.Entity.Validation.DbEntityValidationException)exc;
                    var errors = string.Join(", " , e.EntityValidationErrors?.SelectMany(m => m.ValidationErrors).Select(m => m.ErrorMessage).ToList());
                    messages.Add("\r\nDbEntityValidationException");
                    messages.Add("\r\n" + errors);
                }

                messages.Add($"   ### [Message {i}] ###   " + exc.Message);
                if (isDebug)
                {
                    // The stack is put on one line, with CRLF replaced by spaces and each "line"
                    // marked with ###, so it reads as a single log entry.
                    messages.Add(@" [Stack] = " + exc?.StackTrace?.Replace("\r\n", "     ").Replace("line", "line ### "));
                }

                exc = exc.InnerException;
                i++;
            }

            try
            {
                logger.WriteFormatList(messages.ToArray());
            }
            catch (Exception)
            {

            }

            // add log to global
            try
            {
                // The global log gets an "Exception" entry only when routeInfo is given, with the
                // messages joined by newlines.
                if (routeInfo != null)
                {
                    LogManager.Instance.Log(routeInfo.username , routeInfo.agent , routeInfo.ip , "Exception" , "Log" , "Ok" , null , string.Join("\n", messages));
                }
            }
            catch (Exception ex) 
            {
            }

            
        }

        /// <summary>
        /// Writes the given values through a debug-enabled Logger; any error from the write is
        /// swallowed.
        /// </summary>
        public static void LogString (params object[] input)
        {
            Logger logger = new Logger();
            logger.Enabled = true;
            logger.Debuger = true;
            try
            {
                logger.WriteFormatList(input);
            }
            catch (Exception)
            {

            }
        }
        
    }
}
