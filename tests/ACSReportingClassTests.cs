/*
 * Drives ACSReportingClass end to end against the database. Each test writes OpenHR files into its
 * own temp folder and starts a StandInServer whose FilesFolder is that folder. It then runs the
 * service's private DoWork once through reflection, or starts the service through OnStart. Finally
 * it checks database rows, the done and failed subfolders, and the web-method lines written to the
 * captured console. All tests share one database, so the constructor first deletes patients P1 to
 * P3 and parallel test runs are turned off.
 */
using Evmeria.ACS.Reporting.Service;
using Evmeria.ACS.StandIn;
using Evmeria.AltatecWeb.Data.Loader.ExternalTableLoader;
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evmeria.ACS.Reporting.Tests
{
    /// <summary>
    /// Runs the service against the acrweb database (PostgreSQL) and the stand-in web services.
    /// </summary>
    public class ACSReportingClassTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder, which
        /// Dispose deletes.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "acs-tests-" + Guid.NewGuid());
        private readonly string connectionString = ConfigurationManager.AppSettings["ConnectionString"];
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter printed = new StringWriter();
        private StandInServer standIn;

        public ACSReportingClassTests()
        {
            Directory.CreateDirectory(folder);
            Console.SetOut(printed);
            // Removes these patients through the server function the executor uses, so rows left
            // by an earlier test cannot change the counts.
            foreach (string id in new[] { "P1", "P2", "P3" }) { OdbcCommandExecutor.PG_ExecuteDeletePatientSP(id); }
        }

        public void Dispose()
        {
            standIn?.Stop();
            Console.SetOut(console);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void LoadReplacesEachPatientsRowsAndReportsSuccess()
        {
            // Creates an index whose name starts with rpt. The assertion on pg_indexes below
            // expects no such index after the run.
            OdbcCommandExecutor.ExecuteQuery("CREATE INDEX IF NOT EXISTS rpt_test ON public.\"STAFF\" (patient_id);");
            // One address row has an id containing an apostrophe. The check on "O'Brien" shows the
            // value reaches the table unchanged.
            Waiting("1.xml", Patient("P1", "<address><id>O'Brien</id><patient_id>P1</patient_id></address>", Row("address", "P1"), Row("address", "P1"), Row("staff", "P1")));
            // File 2.xml has no address rows and a line break after the closing tag, yet it must
            // still load and move to done.
            Waiting("2.xml", Patient("P2", Row("encounter", "P2"), Row("event", "P2")) + "\r\n"); // no address rows, a newline after </OpenHR>
            // Text that is not XML must end up in the failed folder.
            Waiting("3.xml", "not OpenHR");
            StartStandIn();

            DoWork();

            Assert.Equal(3, Count("ADDRESS", "P1"));
            Assert.Equal(1, Count("STAFF", "P1"));
            Assert.Equal(1, Count("EVENT", "P2"));
            Assert.Equal(1, Count("PATIENT", "P2"));
            Assert.Equal(1, Scalar("SELECT COUNT(*) FROM public.\"ADDRESS\" WHERE id = ?;", "O'Brien"));
            Assert.Equal(0, Scalar("SELECT COUNT(*) FROM pg_indexes WHERE indexname LIKE ?;", "rpt%"));
            Assert.Equal(new[] { "1.xml", "2.xml" }, Files("done"));
            Assert.Equal(new[] { "3.xml" }, Files("failed"));
            // Every PATIENT row, not only this test's, must match the count the service reported.
            Assert.Contains("LogPatientCount: practice=A12345, count=" + OdbcCommandExecutor.ExecuteScalar("SELECT COUNT(*) FROM public.\"PATIENT\";"), printed.ToString());
            Assert.Contains("LogSuccessfulRun: practice=A12345", printed.ToString());

            // Loading P1 again leaves only the new file's rows: staff goes from 1 to 0, so rows
            // absent from the new file are removed rather than merged.
            Waiting("4.xml", Patient("P1", Row("address", "P1")));
            DoWork();

            Assert.Equal(1, Count("ADDRESS", "P1"));
            Assert.Equal(0, Count("STAFF", "P1"));
            Assert.Equal(1, Count("PATIENT", "P1"));
        }

        [Fact]
        public void FailedLoadIsReportedAndDeletesThePatient()
        {
            Waiting("1.xml", Patient("P3", Row("address", "P3"), Row("staff", "P3")));
            StartStandIn();
            DoWork();
            Assert.Equal(1, Count("STAFF", "P3"));

            // the first block of two addresses is refused (no patient_id), the second is not
            Waiting("2.xml", Patient("P3", "<address><id>A0</id></address>", Row("address", "P3"), Row("address", "P3"), Row("staff", "P3")));
            DoWork();

            // A failed second file removes the patient entirely, including the rows loaded by the
            // first file.
            Assert.Equal(new[] { "2.xml" }, Files("failed"));
            Assert.Equal(0, Count("ADDRESS", "P3"));
            Assert.Equal(0, Count("STAFF", "P3"));
            Assert.Equal(0, Count("PATIENT", "P3"));
        }

        [Fact]
        public void WrongPracticePasswordGetsNoFile()
        {
            Waiting("1.xml", Patient("P1", Row("address", "P1")));
            // The server is given a different password, so the file is never handed out and stays
            // in the top folder.
            StartStandIn("PracticePassword", "another-password");

            DoWork();

            Assert.Equal(0, Count("PATIENT", "P1"));
            Assert.Equal(new[] { "1.xml" }, Directory.GetFiles(folder).Select(Path.GetFileName));
        }

        [Fact]
        public void ClosedRunWindowLoadsNothingAndRunsAgainAfterThePollInterval()
        {
            Waiting("1.xml", Patient("P1", Row("address", "P1")));
            // With RunWindowEnd set to "0", the service must log two successful runs while loading
            // nothing.
            StartStandIn("RunWindowEnd", "0");

            RunUntil("LogSuccessfulRun", 2, new ACSReportingClass());

            Assert.Equal(0, Count("PATIENT", "P1"));
            Assert.Equal(new[] { "1.xml" }, Directory.GetFiles(folder).Select(Path.GetFileName));
        }

        [Fact]
        public void UnreachableDatabaseIsLoggedToTheWebServiceAndRunsAgain()
        {
            StartStandIn();
            // A connection limit of 0 makes the database refuse the service's new connections, so
            // each run fails and is logged.
            OdbcCommandExecutor.ExecuteQuery("ALTER DATABASE acrweb CONNECTION LIMIT 0;");
            try
            {
                // A 200 ms timer lets the second attempt follow quickly.
                RunUntil("LogEntry", 2, new ACSReportingClass { TimerInterval = 200 });
            }
            finally
            {
                // The limit has to be reset from the postgres database, because acrweb still
                // refuses connections. A limit of -1 removes the limit.
                using (var connection = new OdbcConnection(connectionString.Replace("Database=acrweb", "Database=postgres")))
                {
                    connection.Open();
                    new OdbcCommand("ALTER DATABASE acrweb CONNECTION LIMIT -1;", connection).ExecuteNonQuery();
                }
            }

            Assert.Equal(2, Regex.Matches(printed.ToString(), "LogError: sender=Evmeria.ACS.Reporting.Service.ACSReportingClass").Count);
        }

        [Fact]
        public void LogFilesOlderThanLogDaysToKeepAreDeleted()
        {
            string logs = Path.Combine(Path.GetDirectoryName(new Uri(typeof(ACSReportingClass).Assembly.CodeBase).LocalPath), "LOGS");
            // The two files sit 31 and 29 days back, on either side of the retention limit.
            string old = Path.Combine(logs, DateTime.Today.AddDays(-31).ToString("yyyyMMdd") + ".log");
            string kept = Path.Combine(logs, DateTime.Today.AddDays(-29).ToString("yyyyMMdd") + ".log");
            File.WriteAllText(old, "");
            File.WriteAllText(kept, "");
            StartStandIn();

            DoWork();

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(kept));
            // The kept file lies in the assembly's LOGS folder, not the temp folder, so the test
            // deletes it itself.
            File.Delete(kept);
        }

        private static string Row(string element, string patientId)
        {
            // A new GUID as id keeps rows from colliding across files and tests.
            return "<" + element + "><id>" + Guid.NewGuid() + "</id><patient_id>" + patientId + "</patient_id></" + element + ">";
        }

        private static string Patient(string id, params string[] rows)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><OpenHR>" + string.Concat(rows) + "<patient><id>" + id + "</id></patient></OpenHR>";
        }

        private void Waiting(string name, string xml)
        {
            File.WriteAllText(Path.Combine(folder, name), xml);
            // Sets each file's last-write time that many minutes ahead, taken from the first
            // character of the name. For example, 2.xml gets now plus two minutes. Names must
            // therefore start with a digit.
            File.SetLastWriteTimeUtc(Path.Combine(folder, name), DateTime.UtcNow.AddMinutes(int.Parse(name.Substring(0, 1))));
        }

        private string[] Files(string subfolder)
        {
            // The names are sorted because GetFiles returns them in no guaranteed order.
            return Directory.GetFiles(Path.Combine(folder, subfolder)).Select(Path.GetFileName).OrderBy(f => f).ToArray();
        }

        private long Count(string table, string patientId)
        {
            // PATIENT is matched on id and every other table on patient_id.
            return Scalar("SELECT COUNT(*) FROM public.\"" + table + "\" WHERE " + (table == "PATIENT" ? "id" : "patient_id") + " = ?;", patientId);
        }

        private long Scalar(string sql, string value)
        {
            using (var connection = new OdbcConnection(connectionString))
            using (var command = new OdbcCommand(sql, connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("value", value);
                // COUNT(*) comes back as a PostgreSQL bigint, and Convert.ToInt64 takes any
                // numeric type.
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        private void StartStandIn(string key = null, string value = null)
        {
            var settings = new NameValueCollection();
            // All app settings are copied first, then FilesFolder and the optional key override
            // them.
            foreach (string setting in ConfigurationManager.AppSettings) { settings[setting] = ConfigurationManager.AppSettings[setting]; }
            settings["FilesFolder"] = folder;
            if (key != null) { settings[key] = value; }
            standIn = new StandInServer(settings);
            standIn.Start();
        }

        private static void DoWork()
        {
            // Each call runs on a new service instance, so no state carries over between runs.
            typeof(ACSReportingClass).GetMethod("DoWork", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new ACSReportingClass(), null);
        }

        /// <summary>
        /// Starts the service and stops it once the stand-in has printed the web method's name that many times.
        /// </summary>
        private void RunUntil(string method, int times, ServiceBase service)
        {
            // OnStart is protected. Invoking the base method through reflection still dispatches
            // to the service's override.
            typeof(ServiceBase).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { new string[0] });
            // Polls every 100 ms for about 10 s at most, counting lines that contain the method
            // name followed by a colon.
            for (int i = 0; i < 100 && Regex.Matches(printed.ToString(), method + ":").Count < times; i++) { Thread.Sleep(100); }
            typeof(ServiceBase).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
            // The exact count also fails the test if the service ran more times before it was
            // stopped.
            Assert.Equal(times, Regex.Matches(printed.ToString(), method + ":").Count);
        }
    }
}
