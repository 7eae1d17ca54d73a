/*
 * Calls the reporting web service. Every public method names a web method and passes field names
 * and values in alternating order to Call, which POSTs them as a form and decodes the reply as
 * UTF-8 text. The getters convert that text into run settings such as a timeout, a poll interval
 * or whether the run window is open. The log methods ignore the reply.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Net;
using System.Text;

namespace Evmeria.ALTATECReporting.Core
{
    /// <summary>
    /// Client of the reporting web service: each call POSTs its fields to {WebServiceUrl}/{method} and reads a plain-text answer
    /// </summary>
    public static class WebServiceAccess
    {
        public static int GetApiTimout(string practice)
        {
            // A reply that is not a whole number throws FormatException, so "30" gives 30 but
            // "30s" throws.
            return Convert.ToInt32(Call("GetApiTimout", "practice", practice));
        }

        public static bool GetRunWindow(string practice)
        {
            // Convert.ToBoolean accepts only the words true or false, in any case. A reply of "1"
            // throws FormatException.
            return Convert.ToBoolean(Call("GetRunWindow", "practice", practice));
        }

        public static int GetPollInterval(string practice)
        {
            return Convert.ToInt32(Call("GetPollInterval", "practice", practice));
        }

        public static void LogPatientCount(string practice, string count)
        {
            Call("LogPatientCount", "practice", practice, "count", count);
        }

        public static void LogDriveStatistics(string practice, string drive, string totalSize, string freeSpace, string usedSpace, string dbSize)
        {
            Call("LogDriveStatistics", "practice", practice, "drive", drive, "totalSize", totalSize, "freeSpace", freeSpace, "usedSpace", usedSpace, "dbSize", dbSize);
        }

        public static void LogSuccessfulRun(string practice, DateTime time)
        {
            // The time is sent with a fixed pattern and a 24-hour clock, with no time zone.
            Call("LogSuccessfulRun", "practice", practice, "time", time.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        public static void LogEntry(string practice, string time, string message)
        {
            Call("LogEntry", "practice", practice, "time", time, "message", message);
        }

        public static void LogError(Exception exception, object sender)
        {
            // exception.ToString adds the type and stack trace to the message. A null sender
            // throws before anything is sent.
            Call("LogError", "sender", sender.ToString(), "message", exception.Message, "exception", exception.ToString());
        }

        private static string Call(string method, params string[] namesAndValues)
        {
            var fields = new NameValueCollection();
            // Arguments are read in pairs of name and value. For example, ("practice", "A1",
            // "count", "5") gives practice=A1 and count=5. An odd count throws
            // IndexOutOfRangeException on the last name.
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                fields.Add(namesAndValues[i], namesAndValues[i + 1]);
            }
            using (var client = new WebClient())
            {
                return Encoding.UTF8.GetString(client.UploadValues(ConfigurationManager.AppSettings["WebServiceUrl"] + "/" + method, fields));
            }
        }
    }
}
