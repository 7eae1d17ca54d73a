/*
 * Fetches and acknowledges a practice's files from the ACS web service. All three public methods
 * go through Call, which POSTs the practice and password as form fields, adds a file name for the
 * two reports, and returns the raw response bytes.
 */
using System.Collections.Specialized;
using System.Configuration;
using System.Net;

namespace Evmeria.API.ACS.Core
{
    /// <summary>
    /// Client of the ACS web service: each call POSTs its fields to {AcsServiceUrl}/{method}
    /// </summary>
    public class AcsDataRetrieval : IAcsDataRetrieval
    {
        public byte[] GetNextFile(string practice, string password)
        {
            byte[] file = Call("GetNextFile", practice, password, null);
            // An empty response body means no file is waiting, so callers get null rather than an
            // empty array.
            return file.Length == 0 ? null : file;
        }

        public void ReportSuccess(string practice, string password, string fileName)
        {
            Call("ReportSuccess", practice, password, fileName);
        }

        public void ReportFailure(string practice, string password, string fileName)
        {
            Call("ReportFailure", practice, password, fileName);
        }

        private byte[] Call(string method, string practice, string password, string fileName)
        {
            var fields = new NameValueCollection { { "practice", practice }, { "password", password } };
            // GetNextFile passes null, so the fileName field is left out of the form rather than
            // sent empty.
            if (fileName != null) { fields.Add("fileName", fileName); }
            using (var client = new WebClient())
            {
                // UploadValues blocks until the whole body is read. An HTTP error status reaches
                // the caller as a WebException, because nothing is caught here.
                return client.UploadValues(ConfigurationManager.AppSettings["AcsServiceUrl"] + "/" + method, fields);
            }
        }
    }
}
