/*
 * On each DoWork call, the service pulls encrypted patient files one at a time from an
 * IAcsDataRetrieval source. Each file is decrypted, decompressed, deserialised into an OpenHR
 * object, and used to replace that patient's rows in a Firebird or Postgres reporting database.
 * The DatabaseEngine setting decides every database step: index removal before the loop, the
 * delete procedure, insert batching, and index or vacuum work afterwards. PrepareToLoad fills the
 * private per-table dictionary properties, and Load then reads them in a fixed table order through
 * InsertItems, so those two must run in that order for each file. Around the loop, DoWork reports
 * patient counts, drive statistics and timings to a web service, prunes old log files and sets the
 * next timer interval.
 */
#pragma warning disable 1591 // ignore XML comment

// ACS Reporting Service

#region using

using EvmeriaServices.API;
using Evmeria.API.ACS.Core;
using Evmeria.ACS.Loader.EvmeriaNormal;
using Evmeria.ACS.Reporting.Service.Properties;
using Evmeria.Business.Framework.Reflection;
using Evmeria.AltatecWeb.Data.Loader.ExternalTableLoader;
using Evmeria.AltatecWeb.Logging;
using Evmeria.ALTATECReporting.Core;
using EvmeriaServices.API.Diagnostics;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Serialization;


#endregion

namespace Evmeria.ACS.Reporting.Service
{
    /// <summary>
    /// Evmeria specific ACS service class
    /// </summary>
    public class ACSReportingClass : EvmeriaService
    {

        #region private fields

        /// <summary>
        /// Source of the encrypted patient files and the target of the success and failure reports.
        /// It is set once by whichever constructor runs and never replaced.
        /// </summary>
        private IAcsDataRetrieval m_AcsAccess;
        /// <summary>
        /// Read when the instance is constructed. Only the exact values "Firebird" and "Postgres"
        /// select a code path; any other value makes every engine-specific branch below do nothing.
        /// A missing setting makes AppSettings return null, so ToString throws and construction
        /// fails.
        /// </summary>
        private string DbEngine = ConfigurationManager.AppSettings["DatabaseEngine"].ToString();
        private string key = "KEY_PLACEHOLDER";
        private string salt = "SALT_PLACEHOLDER";
        /// <summary>
        /// Holds the decoded XML texts for the file being processed. DoWork rebuilds it for every
        /// file, so nothing carries over between files.
        /// </summary>
        private List<string> decryptedxmls;
        /// <summary>
        /// Deserialised OpenHR objects built by PrepareToLoad from decryptedxmls. They are replaced
        /// wholesale on each call.
        /// </summary>
        private List<OpenHR> dbObjects;
        private string mpractice;
        /// <summary>
        /// Backing value for ExecuteBlockSize. Zero, as set by both constructors, forces the
        /// configuration to be read on first use.
        /// </summary>
        private int m_ExecuteBlockSize;
        /// <summary>
        /// Cache for PracticePassword. It is filled lazily from configuration.
        /// </summary>
        private string m_PracticePassword;
        /// <summary>
        /// Id of the patient currently being replaced. It is taken from the "id" entry of the
        /// patient dictionary and is reused by the failure path to delete any partial rows.
        /// </summary>
        private string patientID = string.Empty;

        #endregion
        #region constructors

        /// <summary>
        /// Constructor that expects an IAcsDataRetrieval injected in
        /// </summary>
        /// <param name="access">The ACS data retrieval.
        /// </param>
        public ACSReportingClass(IAcsDataRetrieval access)
        {
            // The injected instance is used as given, with no null check, so a null here only
            // fails later inside DoWork.
            m_AcsAccess = access;
            Logger.LogInfo(this.ToString(), "ACSServiceClass constructed", false);
            // Zero is at or below the threshold in ExecuteBlockSize, so the first read of that
            // property loads the BlockSize setting.
            m_ExecuteBlockSize = 0;
        }

        /// <summary>
        /// Public constructor
        /// </summary>
        public ACSReportingClass()
        {
            // With no argument, the data source comes from the Unity dependency resolver, so a
            // registration for IAcsDataRetrieval must exist before this constructor runs.
            m_AcsAccess = Business.Framework.Unity.DependencyResolver.Resolve<IAcsDataRetrieval>();
            Logger.LogInfo(this.ToString(), "ACSServiceClass constructed", false);
            m_ExecuteBlockSize = 0;
        }

        #endregion

        #region private properties

        /// <summary>
        /// Gets or sets the address property/value dictionaries.
        /// </summary>
        private List<Dictionary<string, object>> addresses { get; set; }

        /// <summary>
        /// Gets or sets the contact property/value dictionaries.
        /// </summary>
        private List<Dictionary<string, object>> contacts { get; set; }

        /// <summary>
        /// Gets or sets the encounter property/value dictionaries.
        /// </summary>
        private List<Dictionary<string, object>> encounters { get; set; }

        /// <summary>
        /// Gets or sets the encounter event property/value dictionaries.
        /// </summary>
        private List<Dictionary<string, object>> encounter_events { get; set; }

        /// <summary>
        /// Gets or sets the event property/value dictionaries.
        /// </summary>
        private List<Dictionary<string, object>> events { get; set; }

        /// <summary>
        /// Gets or sets the immunisation property/value dictionaries.
        /// </summary>
        private List<Dictionary<string, object>> immunisations { get; set; }

        /// <summary>
        /// Gets or sets the location property/value dictionaries.
        /// </summary>
        private List<Dictionary<string, object>> locations { get; set; }

        /// <summary>
        /// Gets or sets the organisation property/value dictionaries.
        /// </summary>
        private List<Dictionary<string, object>> organisation { get; set; }

        /// <summary>
        /// Gets or sets the patient property/value dictionary.
        /// </summary>
        private Dictionary<string, object> patients { get; set; }

        /// <summary>
        /// Gets or sets the patient carer details property/value dictionaries.
        /// </summary>
        private List<Dictionary<string, object>> patient_carer_details { get; set; }

        /// <summary>
        /// Gets or sets the person property/value dictionaries.
        /// </summary>
        private List<Dictionary<string, object>> persons { get; set; }

        /// <summary>
        /// Gets or sets the person address property/value dictionaries.
        /// </summary>
        private List<Dictionary<string, object>> person_addresses { get; set; }

        /// <summary>
        /// Gets or sets the prescription property/value dictionaries.
        /// </summary>
        private List<Dictionary<string, object>> prescriptions { get; set; }

        /// <summary>
        /// Gets or sets the problem property/value dictionaries.
        /// </summary>
        private List<Dictionary<string, object>> problems { get; set; }

        /// <summary>
        /// Gets or sets the problem event property/value dictionaries.
        /// </summary>
        private List<Dictionary<string, object>> problem_events { get; set; }

        /// <summary>
        /// Gets or sets the referral property/value dictionaries.
        /// </summary>
        private List<Dictionary<string, object>> referrals { get; set; }

        /// <summary>
        /// Gets or sets the registration history property/value dictionaries.
        /// </summary>
        private List<Dictionary<string, object>> registration_history { get; set; }

        /// <summary>
        /// Gets or sets the staff property/value dictionaries.
        /// </summary>
        private List<Dictionary<string, object>> staff { get; set; }


        /// <summary>
        /// Gets the practice.
        /// </summary>
        /// <value>
        /// The practice.
        /// </value>
        private string practice
        {
            get
            {
                // The value is cached after the first successful read. If PracticeCode is missing,
                // the field stays null and the setting is read again on every access.
                if (string.IsNullOrEmpty(mpractice)) { mpractice = ConfigurationManager.AppSettings["PracticeCode"]; }
                return mpractice;
            }
        }

        /// <summary>
        /// Gets the size of the execute block.
        /// </summary>
        /// <value>
        /// The size of the execute block.
        /// </value>
        private int ExecuteBlockSize
        {
            get
            {
                // A cached value of 0 or 1 triggers a reread. A configured BlockSize of 1 is
                // therefore parsed again on each access, but it still yields 1.
                if (m_ExecuteBlockSize <= 1)
                {
                    int bs;
                    // A non-numeric, missing or non-positive BlockSize falls back to 50. For
                    // example, "0" or "abc" gives 50, and "200" gives 200.
                    if (Int32.TryParse(ConfigurationManager.AppSettings["BlockSize"], out bs))
                    { m_ExecuteBlockSize = bs > 0 ? bs : 50; }
                    else { m_ExecuteBlockSize = 50; }
                }
                return m_ExecuteBlockSize;
            }
        }

        /// <summary>
        /// Gets the practice password.
        /// </summary>
        /// <value>
        /// The practice password.
        /// </value>
        private string PracticePassword
        {
            get
            {
                // Same lazy caching as practice: a missing setting leaves the field empty, and it
                // is reread on every access.
                if (string.IsNullOrEmpty(m_PracticePassword))
                {
                    m_PracticePassword = ConfigurationManager.AppSettings["PracticePassword"];
                }
                return m_PracticePassword;
            }
        }
        #endregion
        #region DoWork()
        /// <summary>
        /// Check for new files to load - sleep while waiting
        /// </summary>
        protected override void DoWork()
        {
            // The whole run sits in one try. Any exception that escapes the inner guarded sections
            // ends the run before the index rebuild, the interval update and base.DoWork, and is
            // reported by the outer catch.
            Logger.LogInfo(this.ToString(), "In DoWork override", true);

            try
            {
                StopWatch timer = new StopWatch();
                timer.Start(); // start of test


                // This value sets the minimum time each loop pass should take. Each pass's
                // measured work time is subtracted from it, and the remainder is slept away.
                int apiTimeout = WebServiceAccess.GetApiTimout(practice);

                //Log patient volumes - to compare patient incrememnt used in the pricing model
                string patientCount;

                try
                {
                    patientCount = string.Empty;

                    // The patient count is queried with engine-specific table naming, because
                    // Postgres needs the quoted upper-case table name in the public schema. Any
                    // failure here is only logged, so counting never stops the load.
                    if (DbEngine == "Firebird")
                    {
                        patientCount = OdbcCommandExecutor.ExecuteQuery("SELECT COUNT(*) FROM PATIENT;").Tables[0].Rows[0]["Count"].ToString();
                    }
                    else if (DbEngine == "Postgres")
                    {
                        patientCount = OdbcCommandExecutor.ExecuteQuery("SELECT COUNT(*) FROM public.\"PATIENT\";").Tables[0].Rows[0]["Count"].ToString();
                    }

                    WebServiceAccess.LogPatientCount(practice, patientCount);

                    Logger.LogInfo(this.ToString(), "PatientCount: " + patientCount, disposeAfterWriting: false);
                }
                catch
                {
                    Logger.LogError(this.ToString(), "PatientCount failed.", false);
                }

                Logger.LogInfo(this.ToString(), string.Format("API Wait returned as " + apiTimeout.ToString(), apiTimeout), false);

                //Clear log files older than defined keep period
                UriBuilder uri = new UriBuilder(Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase));
                // The LOGS folder is found next to the executing assembly. CodeBase is a URI, so
                // its path is unescaped to turn sequences such as %20 back into characters.
                string logDir = Uri.UnescapeDataString(uri.Path) + @"/LOGS";

                var fileEntries = new DirectoryInfo(logDir)
                    .GetFiles()
                    .Select(o => o.Name)
                    .ToArray();
                foreach (string fileEntry in fileEntries)
                {
                    // Log file names are expected to start with a yyyyMMdd stamp. A name whose
                    // first eight characters don't parse as a date throws inside the empty catch
                    // below and is left in place.
                    string logFileDate = fileEntry.Substring(0, 8);
                    string LogDaysToKeep = ConfigurationManager.AppSettings["LogDaysToKeep"].ToUpper();

                    try
                    {
                        // A file stamped day D with LogDaysToKeep of 7 is deleted once D plus 7
                        // days is before today, that is from day D+8 onward. A non-numeric keep
                        // value also lands in the empty catch, so nothing is deleted.
                        if (DateTime.ParseExact(logFileDate, "yyyyMMdd", null).AddDays(Convert.ToInt32(LogDaysToKeep)) < DateTime.Today)
                        { File.Delete(logDir + "/" + fileEntry); }
                    }
                    catch
                    {
                    }
                }

                //Log drive statistics for the drive holding the database
                try
                {
                    string dbFile = string.Empty;

                    if (DbEngine == "Firebird")
                    {
                        // For Firebird, the database file path is cut out of the connection
                        // string: everything after "dbname=", with semicolons removed. For
                        // example, "...;dbname=C:\db\acr.gdb;" gives "C:\db\acr.gdb".
                        // getDriveStatistics relies on its first three characters naming the
                        // drive.
                        dbFile = ConfigurationManager.AppSettings["ConnectionString"].ToString();
                        int dbNameStart = dbFile.IndexOf("dbname=") + 7;
                        dbFile = dbFile.Substring(dbNameStart, dbFile.Length - dbNameStart);
                        dbFile = dbFile.Replace(";", "");
                        getDriveStatistics(dbFile);
                    }
                    else if (DbEngine == "Postgres")
                    {
                        string dbLocation = ConfigurationManager.AppSettings["DatabaseLocation"].ToString();
                        getDriveStatistics(dbLocation);
                    }
                }
                catch
                {
                    Logger.LogError(this.ToString(), "Log Drive Statistics failed.", false);
                }

                //Pause indexing during insert statements - this improves insert performance greatly!
                //The selects will run SLOWER while indexes are dropped, and will be speeded up by having them in place afterwards.
                if (DbEngine == "Firebird")
                {
                    // For Firebird, indexes are dropped through a stored procedure before any
                    // inserts. CREATE_INDEX after the loop restores them, so both calls must stay
                    // paired around the loop.
                    OdbcCommandExecutor.ExecuteNonParameterSP("DELETE_INDEX");
                }
                else if (DbEngine == "Postgres")
                {
                    //Only drops and waits at the start of a 'fetch'.

                    bool done = false;

                    // The Postgres DROP_INDEXES function is called repeatedly until it returns
                    // text of length zero. The loop has no retry limit or delay, so it spins for
                    // as long as the function keeps returning text.
                    while (!done)
                    {

                        if (OdbcCommandExecutor.ExecuteScalar("select DROP_INDEXES();").ToString().Length == 0)
                        {
                            done = true;
                        }
                    }
                    Logger.LogInfo(this.ToString(), "All report specific indexes dropped.", false);
                }


                // One pass of this loop handles at most one file. The loop ends when no file comes
                // back or the run window is closed.
                bool queryNewWork = true;

                while (queryNewWork)
                {
                    long elapsedTime = 0;
                    timer.Lap(); // reset timer to start in while loop
                    Logger.LogInfo(this.ToString(), "about to check for new patients", false);

                    // The run window is asked for before each file is fetched. A closed window
                    // ends the loop even if a file was downloaded on this pass.
                    bool RunWindow = WebServiceAccess.GetRunWindow(practice);

                    Logger.LogInfo(this.ToString(), "Run window returned: " + RunWindow, disposeAfterWriting: false);

                    byte[] file = null; //No need to return a filename

                    // This loop body runs exactly once, so GetNextFile is called a single time per
                    // pass.
                    for (var i = 0; i < 1; i++)
                    {
                        file = m_AcsAccess.GetNextFile(practice, PracticePassword);
                    }

                    long lapTime = timer.Lap();

                    Logger.LogInfo(this.ToString(), "Downloading patient: " + lapTime + " ms.", false);
                    elapsedTime += lapTime;

                    // there is work to process
                    if ((file != null) && (RunWindow == true))
                    {
                        Logger.LogInfo(this.ToString(), "New patient returned, about to decrypt byte stream", false);

                        try
                        {
                            //Process file here
                            byte[] cryptoKey = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                            byte[] cryptoIV = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

                            string keyPhrase = Resource.p;
                            string ivPhrase = Resource.s;

                            // The key and IV come from two separate PBKDF2 derivations
                            // (Rfc2898DeriveBytes) over the resource phrases, with different
                            // iteration counts. Each yields 16 bytes, which gives a 128-bit AES
                            // key and the 16-byte IV that Rijndael's default block size needs.
                            // Changing either phrase, salt array or count makes existing files
                            // undecryptable.
                            using (var rfc2898DeriveBytes = new Rfc2898DeriveBytes(keyPhrase, cryptoKey, 9872))
                            {
                                cryptoKey = rfc2898DeriveBytes.GetBytes(16);
                            }
                            using (var derivebytes = new Rfc2898DeriveBytes(ivPhrase, cryptoIV, 325))
                            {
                                cryptoIV = derivebytes.GetBytes(16);
                            }


                            RijndaelManaged rmCrypto = new RijndaelManaged();

                            // The output buffer is sized to the ciphertext length, which is never
                            // smaller than the plaintext because padding only adds bytes. Any
                            // unused tail stays zero after the gzip data.
                            byte[] outputArray = new byte[file.Length];


                            // The decryptor runs with RijndaelManaged defaults, so the sender must
                            // have used the same mode and padding. A bad key or bad padding throws
                            // here and goes to the outer catch of this block.
                            using (var cryptoStream = new CryptoStream(new MemoryStream(file), rmCrypto.CreateDecryptor(cryptoKey, cryptoIV), CryptoStreamMode.Read))
                            {
                                cryptoStream.Read(outputArray, 0, outputArray.Length);
                            }
                            //Decompress file
                            // stream is the input
                            using (var zip = new GZipStream(new MemoryStream(outputArray), CompressionMode.Decompress, false))
                            {
                                // If the gzip stream can't be read, file keeps the
                                // still-compressed decrypted bytes. Processing then continues with
                                // that data, and the later conversion or deserialisation is left
                                // to fail.
                                if (zip.CanRead)
                                {
                                    file = ReadAllBytes(zip);
                                }
                                else
                                {
                                    Logger.LogInfo(this.ToString(), "File cannot be unzipped!", false);
                                }
                            }

                            // Convert from UNICODE to NTF8 for putting it into the database tables.
                            file = Encoding.Convert(Encoding.Unicode, Encoding.UTF8, file);

                            Logger.LogInfo(this.ToString(), "Converted text stream to UTF8.", false);

                            string fileName = string.Empty;

                            // By this point the decompressed bytes have been re-encoded from
                            // UTF-16 (Encoding.Unicode) to UTF-8. The UTF-8 decode into
                            // decryptedxmls therefore gets back the original text. Only one
                            // package is ever added, so exactly one XML string is deserialised per
                            // file.
                            var packages = new List<MemoryStream>();

                            packages.Add(new MemoryStream(file, 0, file.Length));


                            lapTime = timer.Lap();

                            Logger.LogInfo(this.ToString(), "Unzipping and decrypting: " + lapTime + "ms.", false);

                            elapsedTime += lapTime;

                            Logger.LogInfo(this.ToString(), "Zip decrypted and unpacked.", disposeAfterWriting: false);

                            decryptedxmls = new List<String>();

                            foreach (var p in packages)
                            {
                                decryptedxmls.Add(Encoding.UTF8.GetString(p.ToArray()));
                            }

                            Logger.LogInfo(this.ToString(), string.Format("Found {0} xml files and about to deserialise.", decryptedxmls.Count.ToString()), false);

                            // Fills the per-table dictionary properties that DeletePatient and
                            // Load depend on. If the XML doesn't match OpenHR, it throws and the
                            // file is reported as a failure.
                            PrepareToLoad(decryptedxmls);


                            lapTime = timer.Lap();

                            Logger.LogInfo(this.ToString(), string.Format("Deserialised and generated prop/val dictionaries: " + lapTime + "ms."), false);

                            elapsedTime += lapTime;

                            Logger.LogInfo(this.ToString(), "XML deserialised.", false);

                            //Delete patient from database...
                            patientID = patients["id"].ToString();
                            // The patient's existing rows are deleted before the new data is
                            // inserted, so a reload replaces the patient instead of duplicating
                            // rows. If the file has no patient element, patients is null, the id
                            // lookup above throws, and the failure path runs with no delete.
                            DeletePatient(patientID);

                            lapTime = timer.Lap();

                            Logger.LogInfo(this.ToString(), "Deleted patient: " + lapTime + "ms.", false);

                            elapsedTime += lapTime;
                            Logger.LogInfo(this.ToString(), "Old patient data removed from ACR database: " + patientID, false);
                            Logger.LogInfo(this.ToString(), "About to load new data: " + patientID, false);

                            //load patient into database as new, as old entries have just been deleted...
                            if (Load())
                            {
                                // Reached only when every non-null table insert in Load returned
                                // true.
                                lapTime = timer.Lap();

                                Logger.LogInfo(this.ToString(), "Loaded files: " + lapTime + "ms.", false);

                                elapsedTime += lapTime;
                                //Convert filename to something the spider understands (name.apo)

                                var apoFileName = fileName.Substring(fileName.LastIndexOf('/') + 1).Substring(fileName.LastIndexOf('\\') + 1) + ".apo";

                                Logger.LogInfo(this.ToString(), "Data loaded, reporting success to web service and removing file.", false);

                                // A failed success report is only logged. The patient data already
                                // loaded stays in the database either way.
                                try
                                {
                                    for (var i = 0; i < 1; i++)
                                    {
                                        m_AcsAccess.ReportSuccess(practice, PracticePassword, apoFileName);
                                    }
                                }
                                catch
                                {
                                    Logger.LogError(this.ToString(), "ReportSuccess web call failed.", false);
                                }

                                lapTime = timer.Lap();

                                Logger.LogInfo(this.ToString(), "Reported success : " + lapTime + "ms.", false);
                            }
                            else
                            {
                                Logger.LogError(this.ToString(), "File cannot be decrypted.", false);
                                // When Load returns false, some tables may already hold this
                                // patient's new rows. Deleting the patient again removes them
                                // before the failure is reported.
                                DeletePatient(patientID);

                                try
                                {
                                    for (var i = 0; i < 1; i++)
                                    {
                                        m_AcsAccess.ReportFailure(practice, PracticePassword, fileName);
                                        Logger.LogError(this.ToString(), "File moved to failed folder and deleted patient entry.", false);
                                    }
                                }
                                catch
                                {
                                    Logger.LogError(this.ToString(), "ReportSuccess web call failed.", false);
                                }
                            }

                            elapsedTime += lapTime;
                        }
                        catch
                        {
                            // Any exception from decryption through loading ends up here. The
                            // failure is reported with an empty file name, and a failure of that
                            // report call is swallowed so the work loop keeps running.
                            try
                            {
                                Logger.LogError(this.ToString(), "File cannot be decrypted.", false);

                                for (var i = 0; i < 1; i++)
                                {
                                    m_AcsAccess.ReportFailure(practice, PracticePassword, "");
                                }

                                Logger.LogError(this.ToString(), "File moved to failed folder.", false);
                            }
                            catch
                            {
                            }
                        }
                    }
                    else
                    {
                        //Re-index on exit..
                        Logger.LogInfo(this.ToString(), "File request returned null or run window has expired.", false);
                        // Clearing this flag stops the loop after the wait below, and then moves
                        // on to index rebuilding and run-level reporting.
                        queryNewWork = false;
                    }  // end processing file

                    // Paces requests: a pass that used less than the API timeout sleeps for the
                    // difference. For example, a timeout of 5000 with 1200 ms of measured work
                    // sleeps 3800 ms. A pass slower than the timeout doesn't sleep at all.
                    int remainingApiWait = apiTimeout - (int)elapsedTime;
                    if (remainingApiWait > 0)
                    {
                        Logger.LogInfo(this.ToString(), string.Format("API wait started, about to pause for {0}ms before requesting next patient.", remainingApiWait.ToString()), false);
                        System.Threading.Thread.Sleep(remainingApiWait);
                    }
                } //while work loop

                //Once data is inserted, reapply indexes, ready for report generation.

                if (DbEngine == "Firebird")
                {
                    // Restores the Firebird indexes dropped before the loop. No matching rebuild
                    // call is made for Postgres here.
                    OdbcCommandExecutor.ExecuteNonParameterSP("CREATE_INDEX");
                }

                //Log patient count once per run
                try
                {
                    // The count is taken again after loading, so the web service gets the before
                    // and after totals for the run.
                    patientCount = string.Empty;

                    if (DbEngine == "Firebird")
                    {
                        patientCount = OdbcCommandExecutor.ExecuteQuery("SELECT COUNT(*) FROM PATIENT;").Tables[0].Rows[0]["Count"].ToString();
                    }
                    else if (DbEngine == "Postgres")
                    {
                        patientCount = OdbcCommandExecutor.ExecuteQuery("SELECT COUNT(*) FROM public.\"PATIENT\";").Tables[0].Rows[0]["Count"].ToString();
                    }

                    WebServiceAccess.LogPatientCount(practice, patientCount);

                    Logger.LogInfo(this.ToString(), "PatientCount: " + patientCount, disposeAfterWriting: false);
                }
                catch
                {
                    //Don't take out the entire web service because of this entry...
                }

                //Run postgres vacuum - compress tablespace, weekly
                System.DateTime timeNow = System.DateTime.Now;

                try
                {
                    //Run once on Sunday - check for file, if present, don't run again
                    if (DbEngine == "Postgres" && timeNow.DayOfWeek == DayOfWeek.Sunday && !File.Exists(logDir + @"\VacuumDoneToday.txt"))
                    {
                        Logger.LogInfo(this.ToString(), "Running Postgres full vacuum...", false);
                        // The marker file is created before vacuuming starts. A vacuum that fails
                        // part-way is therefore not retried for the rest of that Sunday.
                        File.Create(logDir + @"\VacuumDoneToday.txt").Dispose();

                        Logger.LogInfo(this.ToString(), "ADDRESS...", false);
                        OdbcCommandExecutor.ExecuteQuery("VACUUM FULL \"ADDRESS\";");
                        Logger.LogInfo(this.ToString(), "CONTACT...", false);
                        OdbcCommandExecutor.ExecuteQuery("VACUUM FULL \"CONTACT\";");
                        Logger.LogInfo(this.ToString(), "ENCOUNTER...", false);
                        OdbcCommandExecutor.ExecuteQuery("VACUUM FULL \"ENCOUNTER\";");
                        Logger.LogInfo(this.ToString(), "ENCOUNTER_EVENT...", false);
                        OdbcCommandExecutor.ExecuteQuery("VACUUM FULL \"ENCOUNTER_EVENT\";");
                        Logger.LogInfo(this.ToString(), "EVENT...", false);
                        OdbcCommandExecutor.ExecuteQuery("VACUUM FULL \"EVENT\";");
                        Logger.LogInfo(this.ToString(), "IMMUNISATION...", false);
                        OdbcCommandExecutor.ExecuteQuery("VACUUM FULL \"IMMUNISATION\";");
                        Logger.LogInfo(this.ToString(), "LOCATION...", false);
                        OdbcCommandExecutor.ExecuteQuery("VACUUM FULL \"LOCATION\";");
                        Logger.LogInfo(this.ToString(), "ORGANISATION...", false);
                        OdbcCommandExecutor.ExecuteQuery("VACUUM FULL \"ORGANISATION\";");
                        Logger.LogInfo(this.ToString(), "PATIENT...", false);
                        OdbcCommandExecutor.ExecuteQuery("VACUUM FULL \"PATIENT\";");
                        Logger.LogInfo(this.ToString(), "PATIENT_CARER_DETAILS...", false);
                        OdbcCommandExecutor.ExecuteQuery("VACUUM FULL \"PATIENT_CARER_DETAILS\";");
                        Logger.LogInfo(this.ToString(), "PERSON...", false);
                        OdbcCommandExecutor.ExecuteQuery("VACUUM FULL \"PERSON\";");
                        Logger.LogInfo(this.ToString(), "PERSON_ADDRESS...", false);
                        OdbcCommandExecutor.ExecuteQuery("VACUUM FULL \"PERSON_ADDRESS\";");
                        Logger.LogInfo(this.ToString(), "PRESCRIPTION...", false);
                        OdbcCommandExecutor.ExecuteQuery("VACUUM FULL \"PRESCRIPTION\";");
                        Logger.LogInfo(this.ToString(), "PROBLEM...", false);
                        OdbcCommandExecutor.ExecuteQuery("VACUUM FULL \"PROBLEM\";");
                        Logger.LogInfo(this.ToString(), "PROBLEM_EVENT...", false);
                        OdbcCommandExecutor.ExecuteQuery("VACUUM FULL \"PROBLEM_EVENT\";");
                        Logger.LogInfo(this.ToString(), "REFERRAL...", false);
                        OdbcCommandExecutor.ExecuteQuery("VACUUM FULL \"REFERRAL\";");
                        Logger.LogInfo(this.ToString(), "REGISTRATION_HISTORY...", false);
                        OdbcCommandExecutor.ExecuteQuery("VACUUM FULL \"REGISTRATION_HISTORY\";");
                        Logger.LogInfo(this.ToString(), "STAFF...", false);
                        OdbcCommandExecutor.ExecuteQuery("VACUUM FULL \"STAFF\";");
                        Logger.LogInfo(this.ToString(), "Postgres vacuum complete.", false);

                    }
                    else
                    {
                        Logger.LogInfo(this.ToString(), "Postgres vacuum was not carried out.", false);
                        // On any day other than Sunday, the marker is removed so the next Sunday's
                        // vacuum can run. File.Delete does nothing when the file is absent.
                        if (timeNow.DayOfWeek != DayOfWeek.Sunday) { File.Delete(logDir + @"\VacuumDoneToday.txt"); }

                    }
                }
                catch
                {
                    //Don't take out the entire web service because of this optional function...
                }

                timer.Stop(); // just incase

                //set the run window insert interval to be much higher to avoid thrashing the bandwidth when the window is opened

                if (WebServiceAccess.GetRunWindow(practice))
                {
                    // When the run window is still open at the end of a run, the service waits the
                    // fixed 3600000 interval before its next run. Otherwise it uses the poll
                    // interval from the web service.
                    TimerInterval = 3600000;
                }
                else
                {
                    TimerInterval = WebServiceAccess.GetPollInterval(practice);
                }

                // Reached only when no exception escaped the steps above. A run that hit the outer
                // catch is never recorded as successful.
                WebServiceAccess.LogSuccessfulRun(practice, DateTime.Now);

                // The base implementation runs only after a run that didn't throw.
                base.DoWork();
            }
            catch (Exception e)
            {
                // The exception is logged locally and sent to the web service twice, once as a
                // timestamped entry and once as an error with this instance attached.
                Logger.LogError(this.ToString(), e.Message, false);
                WebServiceAccess.LogEntry(practice, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), e.Message);
                WebServiceAccess.LogError(e, this);
            }
        }

        #endregion

        #region private methods
        /// <summary>
        /// Reads a gzip stream to its end into an exactly sized array. It reads in 100-byte
        /// requests into a buffer that doubles whenever fewer than 100 free bytes remain past what
        /// has been read. For example, with 250 bytes the reads return 100, 100 and 50, the buffer
        /// grows from 100 to 200 to 400, the loop stops at the first short read, and 250 bytes are
        /// copied out.
        /// </summary>
        private static byte[] ReadAllBytes(GZipStream zip)
        {
            if (zip == null)
            { throw new ArgumentNullException("zip"); }

            // Chunk size for each Read call. It also serves as the threshold for growing the
            // buffer.
            const int size = 100;

            var bytes = new byte[size];

            int offset = 0;
            int len = 0;
            int read = 0;

            do
            {
                // The buffer grows before each read, so there is always room for a full chunk at
                // the current offset.
                if (bytes.Length < read + size)
                {
                    var bigger = new byte[bytes.Length * 2];
                    System.Array.Copy(bytes, bigger, bytes.Length);
                    bytes = bigger;
                }

                // offset moves by the full chunk size, not by len. This stays consistent only
                // because any shorter read ends the loop.
                len = zip.Read(bytes, offset, size);
                offset += size; read += len;
            }
            while (len == size);

            // The buffer is trimmed to the bytes actually read, so the caller never sees its
            // unused tail.
            var result = new byte[read];
            System.Array.Copy(bytes, result, read);
            return result;
        }


        /// <summary>
        /// Logs size figures for the drive holding the database. It finds the drive whose Name
        /// equals the first three characters of the given path. A path such as "D:\db\acr.gdb"
        /// matches drive "D:\". A path shorter than three characters throws, and a path on no
        /// listed drive logs nothing. Sizes are in whole gigabytes through integer division.
        /// </summary>
        public void getDriveStatistics(string gdbLocation)
        {
            //http://msdn.microsoft.com/en-us/library/system.io.driveinfo.aspx

            string drive = string.Empty;
            string TotalSize = string.Empty;
            string TotalFreeSpace = string.Empty;
            string TotalUsedSpace = string.Empty;
            string FBDBSize = string.Empty;

            //Get a list of all system drives
            DriveInfo[] allDrives = DriveInfo.GetDrives();

            //Loop through all available drives
            for (int loop = 0; loop <= allDrives.Length - 1; loop++)
            {
                drive = allDrives[loop].Name;

                //Are we on the drive that the DB is on?
                if (drive == gdbLocation.Substring(0, 3))
                {
                    // Only the matching drive reaches this block, so at most one set of statistics
                    // is reported per call.
                    Logger.LogInfo(this.ToString(), "Drive: " + drive, false);

                    // Three integer divisions by 1024 truncate to whole gigabytes. For example,
                    // 500000000000 bytes becomes 465Gb, and anything under 1 GiB reports 0Gb.
                    TotalSize = (allDrives[loop].TotalSize / 1024 / 1024 / 1024) + "Gb";
                    TotalFreeSpace = (allDrives[loop].TotalFreeSpace / 1024 / 1024 / 1024) + "Gb";
                    TotalUsedSpace = ((allDrives[loop].TotalSize - allDrives[loop].TotalFreeSpace) / 1024 / 1024 / 1024) + "Gb";

                    if (DbEngine == "Firebird")
                        {
                        // firebird version..
                        //DbLocation should be the actual gdb file being used!
                        FileInfo fbdbFI = new FileInfo(gdbLocation);
                        // For Firebird, the database size is the length of the file at the given
                        // path, so that path must name the database file itself.
                        FBDBSize = (fbdbFI.Length / 1024 / 1024 / 1024) + "Gb";
                    }
                    else if (DbEngine == "Postgres")
                    {
                        // For Postgres, the size comes from pg_database_size for the database
                        // named in the query. The result column is read by the function name.
                        long db_size_bytes = Convert.ToInt64(OdbcCommandExecutor.ExecuteQuery("select pg_database_size('acrweb');").Tables[0].Rows[0]["pg_database_size"]);
                        FBDBSize = (db_size_bytes / 1024 / 1024 / 1024) + "Gb";
                    }

                    // A failed web call is only logged, so the local statistics lines below are
                    // still written.
                    try
                    {
                        WebServiceAccess.LogDriveStatistics(practice, drive, TotalSize, TotalFreeSpace, TotalUsedSpace, FBDBSize);
                    }
                    catch
                    {
                        Logger.LogError(this.ToString(), "Drive statistics web service failed.", false);
                    }

                    Logger.LogInfo(this.ToString(), "Drive Statistics practice:      " + practice, false);
                    Logger.LogInfo(this.ToString(), "Drive Statistics drive:         " + drive, false);
                    Logger.LogInfo(this.ToString(), "Drive Statistics total size:    " + TotalSize, false);
                    Logger.LogInfo(this.ToString(), "Drive Statistics free space:    " + TotalFreeSpace, false);
                    Logger.LogInfo(this.ToString(), "Drive Statistics used space:    " + TotalUsedSpace, false);
                    Logger.LogInfo(this.ToString(), "Drive Statistics DB size:       " + FBDBSize, false);
                }
            }
        }

        /// <summary>
        /// Deserialises each XML string into OpenHR and turns each of its element arrays into a
        /// list of property/value dictionaries, one property per table. A missing element sets its
        /// property to null, which Load treats as "skip this table".
        /// </summary>
        private void PrepareToLoad(List<string> decryptedxmls)
        {
            // The object list is rebuilt on every call, so objects from an earlier file are never
            // reprocessed.
            dbObjects = new List<OpenHR>();

            foreach (string decryptedxml in decryptedxmls)
            {
                dbObjects.Add(Deserialize<OpenHR>(decryptedxml));
            }

            // Each object overwrites every table property. If several strings were passed, only
            // the last object's data would reach Load; DoWork always passes exactly one.
            foreach (OpenHR openHr in dbObjects)
            {
                if (openHr.address != null)
                {
                    addresses = EvmeriaReflection.GeneratePropertyValueDictionaryCollection<OpenHRAddress>(openHr.address.ToList());
                }
                else { addresses = null; }

                if (openHr.contact != null)
                {
                    contacts = EvmeriaReflection.GeneratePropertyValueDictionaryCollection<OpenHRContact>(openHr.contact.ToList());
                }
                else { contacts = null; }

                if (openHr.encounter != null)
                {
                    encounters = EvmeriaReflection.GeneratePropertyValueDictionaryCollection<OpenHREncounter>(openHr.encounter.ToList());
                }
                else { encounters = null; }

                if (openHr.encounter_event != null)
                {
                    encounter_events = EvmeriaReflection.GeneratePropertyValueDictionaryCollection(openHr.encounter_event.ToList());
                }
                else { encounter_events = null; }

                if (openHr.Event != null)
                {
                    events = EvmeriaReflection.GeneratePropertyValueDictionaryCollection(openHr.Event.ToList());
                }
                else { events = null; }

                if (openHr.immunisation != null)
                {
                    immunisations = EvmeriaReflection.GeneratePropertyValueDictionaryCollection(openHr.immunisation.ToList());
                }
                else { immunisations = null; }

                if (openHr.location != null)
                {
                    locations = EvmeriaReflection.GeneratePropertyValueDictionaryCollection(openHr.location.ToList());
                }
                else { locations = null; }

                if (openHr.organisation != null)
                {
                    organisation = EvmeriaReflection.GeneratePropertyValueDictionaryCollection(openHr.organisation.ToList());
                }
                else { organisation = null; }

                if (openHr.patient != null)
                {
                    // The patient element is a single object rather than an array, so it becomes
                    // one dictionary. Load wraps it in a one-item list for insertion.
                    patients = EvmeriaReflection.GeneratePropertyValueDictionary(openHr.patient);
                }
                else { patients = null; }

                if (openHr.patient_carer_details != null)
                {
                    patient_carer_details = EvmeriaReflection.GeneratePropertyValueDictionaryCollection(openHr.patient_carer_details.ToList());
                }
                else { patient_carer_details = null; }

                if (openHr.person != null)
                {
                    persons = EvmeriaReflection.GeneratePropertyValueDictionaryCollection(openHr.person.ToList());
                }
                else { persons = null; }

                if (openHr.person_address != null)
                {
                    person_addresses = EvmeriaReflection.GeneratePropertyValueDictionaryCollection(openHr.person_address.ToList());
                }
                else { person_addresses = null; }

                if (openHr.prescription != null)
                {
                    prescriptions = EvmeriaReflection.GeneratePropertyValueDictionaryCollection(openHr.prescription.ToList());
                }
                else { prescriptions = null; }

                if (openHr.problem != null)
                {
                    problems = EvmeriaReflection.GeneratePropertyValueDictionaryCollection(openHr.problem.ToList());
                }
                else { problems = null; }

                if (openHr.problem_event != null)
                {
                    problem_events = EvmeriaReflection.GeneratePropertyValueDictionaryCollection(openHr.problem_event.ToList());
                }
                else { problem_events = null; }

                if (openHr.referral != null)
                {
                    referrals = EvmeriaReflection.GeneratePropertyValueDictionaryCollection(openHr.referral.ToList());
                }
                else { referrals = null; }

                if (openHr.registration_history != null)
                {
                    registration_history = EvmeriaReflection.GeneratePropertyValueDictionaryCollection(openHr.registration_history.ToList());
                }
                else { registration_history = null; }

                if (openHr.staff != null)
                {
                    staff = EvmeriaReflection.GeneratePropertyValueDictionaryCollection(openHr.staff.ToList());
                }
                else { staff = null; }
            }
        }

        /// <summary>
        /// Deserialises XML text into T with XmlSerializer. The text must match T's XML mapping, or
        /// Deserialize throws and the caller's catch handles it.
        /// </summary>
        T Deserialize<T>(string serializedResults)
        {
            XmlSerializer xs = new XmlSerializer(typeof(T));
            StringReader rdr = new StringReader(serializedResults);
            T result = (T)xs.Deserialize(rdr);
            rdr.Dispose();
            return result;
        }

        /// <summary>
        /// Demonstrator code for deleting PAtient demographic and events/registration data
        /// </summary>
        /// <param name="patid">
        /// Identifies the patient
        /// </param>
        private void DeletePatient(string patid)
        {
            // Both catches only log, so a failed delete never stops the caller. DoWork goes on to
            // Load even when the old rows may still be present.
            try
            {
                try
                {
                    Logger.LogInfo(this.ToString(), "About to Delete Patient: " + patid, false);

                    if (DbEngine == "Firebird")
                    {
                        // Firebird deletes through the DELETE_PATIENTS stored procedure, while
                        // Postgres uses a dedicated executor method. Any other engine value
                        // deletes nothing.
                        OdbcCommandExecutor.FB_ExecuteDeletePatientSP("DELETE_PATIENTS", patid);
                    }
                    else if (DbEngine == "Postgres")
                    {
                        OdbcCommandExecutor.PG_ExecuteDeletePatientSP(patid);
                    }
                }
                catch (Exception e)
                {
                    Logger.LogError(this.ToString(), "error deleting patient: " + patid, false);
                    Logger.LogError(this.ToString(), e.Message, false);
                }
            }
            catch
            {
                Logger.LogError(this.ToString(), "error running delete stored procedure." + patid, false);
            }
        }

        /// <summary>
        /// Inserts each table's dictionaries in a fixed order, ADDRESS through STAFF, stopping at
        /// the first insert that returns false. Returns true only if no attempted insert failed and
        /// nothing threw. Tables whose property is null are skipped and don't affect the result.
        /// </summary>
        public bool Load()
        {
            // Starts true, so a file where every table is null counts as a successful load.
            bool nextInsert = true;
            try
            {
                // The first table needs no prior check. Each later table runs only while
                // nextInsert is still true, so a false from one table skips every table after it.
                if (addresses != null)
                { if (InsertItems("ADDRESS", addresses)) { nextInsert = true; } else { nextInsert = false; } }
                if (contacts != null)
                { if (nextInsert)
                    { if (InsertItems("CONTACT", contacts)) { nextInsert = true; } else { nextInsert = false; } }}
                if (encounters != null)
                { if (nextInsert)
                    { if (InsertItems("ENCOUNTER", encounters)) { nextInsert = true; } else { nextInsert = false; } }}
                if (encounter_events != null)
                { if (nextInsert)
                    { if (InsertItems("ENCOUNTER_EVENT", encounter_events)) { nextInsert = true; } else { nextInsert = false; } }}
                if (events != null)
                { if (nextInsert)
                    { if (InsertItems("EVENT", events)) { nextInsert = true; } else { nextInsert = false; }}}
                if (immunisations != null)
                { if (nextInsert)
                    { if (InsertItems("IMMUNISATION", immunisations)) { nextInsert = true; } else { nextInsert = false; }}}
                if (locations != null)
                { if (nextInsert)
                    { if (InsertItems("LOCATION", locations)) { nextInsert = true; } else { nextInsert = false; } }}
                if (organisation != null)
                { if (nextInsert)
                    { if (InsertItems("ORGANISATION", organisation)) { nextInsert = true; } else { nextInsert = false; }}}
                
                // The single patient dictionary is wrapped in a one-item list so it can use the
                // same InsertItems path as the other tables.
                if (patients != null)
                {
                    if (nextInsert)
                    {
                        List<Dictionary<string, object>> patientList = new List<Dictionary<string, object>>();
                        patientList.Add(patients);
                        if (InsertItems("PATIENT", patientList)) { nextInsert = true; } else { nextInsert = false; }
                    }
                }
                
                if (patient_carer_details != null)
                { if (nextInsert)
                    { if (InsertItems("PATIENT_CARER_DETAILS", patient_carer_details)) { nextInsert = true; } else { nextInsert = false; }}}
                if (persons != null)
                { if (nextInsert)
                    { if (InsertItems("PERSON", persons)) { nextInsert = true; } else { nextInsert = false; }}}
                if (person_addresses != null)
                { if (nextInsert)
                    { if (InsertItems("PERSON_ADDRESS", person_addresses)) { nextInsert = true; } else { nextInsert = false; }}}
                if (prescriptions != null)
                { if (nextInsert)
                    { if (InsertItems("PRESCRIPTION", prescriptions)) { nextInsert = true; } else { nextInsert = false; }}}
                if (problems != null)
                { if (nextInsert)
                    { if (InsertItems("PROBLEM", problems)) { nextInsert = true; } else { nextInsert = false; }}}
                if (problem_events != null)
                { if (nextInsert)
                    { if (InsertItems("PROBLEM_EVENT", problem_events)) { nextInsert = true; } else { nextInsert = false; }}}
                if (referrals != null)
                { if (nextInsert)
                    { if (InsertItems("REFERRAL", referrals)) { nextInsert = true; } else { nextInsert = false; }}}
                if (registration_history != null)
                { if (nextInsert)
                    { if (InsertItems("REGISTRATION_HISTORY", registration_history)) { nextInsert = true; } else { nextInsert = false; }}}
                if (staff != null)
                { if (nextInsert)
                    { if (InsertItems("STAFF", staff)) { nextInsert = true; } else { nextInsert = false; }}}
            }
            catch
            {
                // Any exception from an insert is turned into a false return, which sends DoWork
                // down its delete-and-report-failure path.
                Logger.LogError("ERROR INSERTING DATA.", "error inserting.", disposeAfterWriting: false);
                return false;
            }
            // False here means some insert returned false. The rows from tables inserted before it
            // are still in the database until the caller deletes the patient.
            return nextInsert;
        }

        /// <summary>
        /// Inserts a list of dictionaries into the specified table
        /// </summary>
        /// <param name="tableName">
        /// The table name.
        /// </param>
        /// <param name="dictionaries">
        /// The dictionaries.
        /// </param>
        private bool InsertItems(string tableName, List<Dictionary<string, object>> dictionaries)
        {
            // Starts false, so on Postgres an empty list runs no block and returns false. Load
            // then skips every later table.
            bool nextInsert = false;

            // Firebird never sets false: it returns true after all blocks, or lets an exception
            // from ExecuteBlock propagate to Load's catch.
            if (DbEngine == "Firebird")
            {
                //Firebird Insert
                for (int index = 0; index < dictionaries.Count; index += ExecuteBlockSize)
                {
                    // Rows are sent in blocks of ExecuteBlockSize. For example, 120 rows with a
                    // block size of 50 give Skip(0).Take(50), Skip(50).Take(50), and then
                    // Skip(100).Take(120), which yields the last 20 rows. The large Take on the
                    // final block is harmless because Skip has already limited the remaining rows.
                    OdbcCommandExecutor.ExecuteBlock(
                        TextOdbcCommandBuilder.GenerateInsertCommandCollection(
                            dictionaries
                                .Skip(index)
                                .Take(index + ExecuteBlockSize < dictionaries.Count ? ExecuteBlockSize : dictionaries.Count)
                                .ToList(),
                                        tableName));
                }
                nextInsert = true;
            }

            else if (DbEngine == "Postgres")
            {
                string insertPrefix;

                // The table name is spliced straight into the SQL text as a quoted identifier.
                // Callers pass only the fixed upper-case names used in Load.
                insertPrefix = @"BEGIN; INSERT INTO public.""" + tableName + "\"";

                // The prefix gets text generated from the whole list, not from a single block, so
                // every block shares the same prefix.
                insertPrefix = insertPrefix + TextOdbcCommandBuilder.GeneratePostgresValuesCommandCollection(dictionaries, tableName);

                insertPrefix = insertPrefix + @" VALUES ";

                // Same block slicing as the Firebird branch, but each block is executed separately
                // with the shared prefix.
                for (int index = 0; index < dictionaries.Count; index += ExecuteBlockSize)
                {
                    string sqlStatement = TextOdbcCommandBuilder.GeneratePostgresInsertCommandCollection(dictionaries.Skip(index).Take(index + ExecuteBlockSize < dictionaries.Count ? ExecuteBlockSize : dictionaries.Count).ToList(), tableName);
                       
                    // The first block that PGExecuteBlock reports as failed stops the loop. Blocks
                    // already executed are not undone here.
                    if (OdbcCommandExecutor.PGExecuteBlock(sqlStatement, insertPrefix)) { nextInsert = true; } else { nextInsert = false; }
                    if (!nextInsert) { break; }
                    }
                }

            // The result is the outcome of the last block attempted. That is true on Firebird, or
            // on Postgres after all blocks succeeded.
            return nextInsert;
        }


        #endregion
    }
}
