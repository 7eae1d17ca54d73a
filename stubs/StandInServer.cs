// Stand-in for the two web services the ACS reporting service calls, the ACS web service and the
// reporting web service, which are the maker's servers and can't be had here. One HTTP listener
// serves both: a POST of form fields to {Url}{service}/{method}, answered in plain text.
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Evmeria.ACS.StandIn
{
    /// <summary>
    /// Hands out the waiting OpenHR files of FilesFolder, encrypted as the service expects them,
    /// moves each to done/ or failed/ when it is reported, and prints the Log* calls.
    /// </summary>
    public class StandInServer
    {
        private readonly NameValueCollection settings;
        private readonly HttpListener listener = new HttpListener();
        private FileInfo handedOut;

        public StandInServer(NameValueCollection settings)
        {
            this.settings = settings;
            listener.Prefixes.Add(settings["Url"]);
        }

        public static void Main()
        {
            new StandInServer(ConfigurationManager.AppSettings).Start();
            Console.WriteLine("Stand-in web services listening at " + ConfigurationManager.AppSettings["Url"]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; } // stopped
                var fields = new NameValueCollection();
                foreach (string field in new StreamReader(context.Request.InputStream).ReadToEnd().Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    fields[WebUtility.UrlDecode(field.Split('=')[0])] = WebUtility.UrlDecode(field.Substring(field.IndexOf('=') + 1));
                }
                byte[] answer = Answer(context.Request.Url.Segments.Last(), fields);
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        private byte[] Answer(string method, NameValueCollection fields)
        {
            bool authorised = fields["practice"] == settings["PracticeCode"] && fields["password"] == settings["PracticePassword"];
            switch (method)
            {
                case "GetApiTimout":
                    return Encoding.UTF8.GetBytes(settings["ApiWait"]);
                case "GetPollInterval":
                    return Encoding.UTF8.GetBytes(settings["PollInterval"]);
                case "GetRunWindow":
                    int hour = DateTime.Now.Hour;
                    bool open = hour >= int.Parse(settings["RunWindowStart"]) && hour < int.Parse(settings["RunWindowEnd"]);
                    return Encoding.UTF8.GetBytes(open.ToString());
                case "GetNextFile":
                    handedOut = authorised ? new DirectoryInfo(settings["FilesFolder"]).GetFiles().OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name).FirstOrDefault() : null;
                    return handedOut == null ? new byte[0] : Encrypt(File.ReadAllText(handedOut.FullName));
                case "ReportSuccess":
                case "ReportFailure":
                    if (authorised && handedOut != null)
                    {
                        string folder = Directory.CreateDirectory(Path.Combine(settings["FilesFolder"], method == "ReportSuccess" ? "done" : "failed")).FullName;
                        Console.WriteLine(method + ": " + handedOut.Name);
                        handedOut.MoveTo(Path.Combine(folder, handedOut.Name));
                        handedOut = null;
                    }
                    return new byte[0];
                default:
                    Console.WriteLine(method + ": " + string.Join(", ", fields.AllKeys.Select(k => k + "=" + fields[k])));
                    return new byte[0];
            }
        }

        /// <summary>
        /// UTF-16 text, gzip, then AES with the key and IV derived from the pass phrases p and s.
        /// </summary>
        private byte[] Encrypt(string text)
        {
            byte[] unicode = Encoding.Unicode.GetBytes(text);
            var zipped = new MemoryStream();
            using (var zip = new GZipStream(zipped, CompressionMode.Compress))
            {
                zip.Write(unicode, 0, unicode.Length);
            }
            byte[] plain = zipped.ToArray();
            using (var key = new Rfc2898DeriveBytes(settings["p"], new byte[10], 9872))
            using (var iv = new Rfc2898DeriveBytes(settings["s"], new byte[10], 325))
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(key.GetBytes(16), iv.GetBytes(16)))
            {
                return encryptor.TransformFinalBlock(plain, 0, plain.Length);
            }
        }
    }
}
