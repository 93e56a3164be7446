/*
 * Runs FlowHeater.Batch.exe under mono as a child process against SQLite definition files filled
 * from definition.sql, then checks its exit code, standard output and the log, result, trace and
 * CSV files it writes. Each test instance gets a fresh temp folder, created in the constructor and
 * deleted in Dispose, and passes it as XDG_CONFIG_HOME so the program's data directory falls
 * inside it. The helpers go in order: MakeDefinition writes the input database, Run blocks until
 * the process exits, and Read loads the outputs afterwards. The server test listens on a named
 * pipe on a background task while the process runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using FlowHeater.Core.Server.Messages;
using Mono.Data.Sqlite;
using Xunit;

namespace FlowHeater.Tests
{
    // Each test runs the built FlowHeater.Batch.exe under mono in a folder of its own
    public class BatchTests : IDisposable
    {
        /// <summary>
        /// Files placed next to the program, such as definition.sql and Language.ini, are found
        /// here; the help text must report this same folder as the AppPath directory.
        /// </summary>
        private static readonly string m_AppPath = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// A new GUID formatted "N" (no hyphens) per instance keeps tests apart; its last path part
        /// also names the pipe in the server test.
        /// </summary>
        private readonly string m_Dir = Path.Combine(Path.GetTempPath(), "fhtest" + Guid.NewGuid().ToString("N"));

        public BatchTests()
        {
            // Creating DataDir also creates m_Dir, because CreateDirectory makes any missing
            // parent folders.
            Directory.CreateDirectory(DataDir);
        }

        public void Dispose()
        {
            // The recursive delete removes every output. Language.ini sits in the shared app
            // folder, so it is deleted separately to keep its text out of other tests; File.Delete
            // does nothing when the file is absent.
            Directory.Delete(m_Dir, true);
            File.Delete(Path.Combine(m_AppPath, "Language.ini"));
        }

        #region Helpers

        // XDG_CONFIG_HOME is the test folder, so the data directory is DataDir
        private string DataDir => Path.Combine(m_Dir, "FlowHeater");

        private string Read(string name) => File.ReadAllText(Path.Combine(m_Dir, name));

        private void MakeDefinition(string file)
        {
            // The path is relative to m_Dir, so a name like FlowHeater/d1.sqlite puts the database
            // inside DataDir.
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(m_Dir, file)))
            {
                connection.Open();
                // The whole script runs as one command and supplies the rows whose counts and
                // GUIDs the assertions below expect.
                new SqliteCommand(File.ReadAllText(Path.Combine(m_AppPath, "definition.sql")), connection).ExecuteNonQuery();
            }
        }

        private (int, string) Run(params string[] args)
        {
            // Only the exe path is quoted; the arguments are joined with single spaces, so each
            // one must be free of spaces.
            ProcessStartInfo info = new ProcessStartInfo("mono", $"\"{Path.Combine(m_AppPath, "FlowHeater.Batch.exe")}\" {String.Join(" ", args)}")
            {
                WorkingDirectory = m_Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // The child inherits the rest of the environment; only the config home is redirected
            // into the test folder.
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = m_Dir;
            using (Process process = Process.Start(info))
            {
                // Standard output is read to the end before WaitForExit, so the child cannot block
                // on a full output pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        #endregion

        [Fact]
        public void HelpPrintsUsageWithFolders()
        {
            (int code, string output) = Run("/help");
            Assert.Equal(0, code);
            // Proves that XDG_CONFIG_HOME redirected the data directory into the test folder.
            Assert.Contains("Data directory is " + DataDir, output);
            Assert.Contains("AppPath  directory is " + m_AppPath, output);
            Assert.StartsWith("Useage:", Run("/?").Item2);
        }

        [Fact]
        public void RunsEachDefinitionInTurn()
        {
            MakeDefinition("d0.sqlite");
            MakeDefinition("d1.sqlite");
            (int code, string output) = Run("/ReadDefinition:0=d0.sqlite", "/LogFile:0=run0.log", "/ReadDefinition:1=d1.sqlite", "/LogFile:1=run1.log", "/DEBUG");
            // The index after each option pairs a definition with its log file; both definitions
            // run in one process.
            Assert.Equal(0, code);
            string log = Read("run0.log");
            Assert.Contains("Start, Argv[0]", log);
            Assert.Contains("RowProceeded, GUID '11111111-1111-1111-1111-111111111111' with type 'Normal'", log);
            Assert.Contains("Processed MIX;4;3;", log);
            Assert.Contains("Processing loop LOOP#1#S1 OF IN1>OUT1(G1) COUNT 3", log);
            Assert.Contains("Processing loop LOOPINDEX#2#S1 OF IN2>OUT2(G2) COUNT 3", log);
            Assert.Contains("Elapsed", log);
            Assert.DoesNotContain("[WARN]", log);
            Assert.Contains("Start, Argv[1]", Read("run1.log"));
            // The result file is named after the log file plus ".result.csv".
            Assert.StartsWith("NAME;VALUE", Read("run1.log.result.csv"));
            Assert.Contains("Total batch duration", output);
        }

        [Fact]
        public void SilentModeRunsFromDataDirectoryAndAppends()
        {
            MakeDefinition("FlowHeater/d1.sqlite");
            File.WriteAllText(Path.Combine(DataDir, "d1.log.txt"), "before" + Environment.NewLine);
            (int code, _) = Run("/Silent", "/Definition=d1");
            // With /Silent, the bare name d1 resolves inside DataDir, and the log there is
            // d1.log.txt.
            Assert.Equal(0, code);
            string log = File.ReadAllText(Path.Combine(DataDir, "d1.log.txt"));
            // The earlier content still at the start proves the run appended instead of
            // overwriting.
            Assert.StartsWith("before", log);
            Assert.Contains("Elapsed", log);
            Assert.Contains("Mondata;6;6", File.ReadAllText(Path.Combine(DataDir, "d1.log.txt.result.csv")));
        }

        [Fact]
        public void ErrorPathsAreLogged()
        {
            File.WriteAllText(Path.Combine(m_Dir, "empty.sqlite"), "");
            File.WriteAllText(Path.Combine(m_Dir, "text.sqlite"), "no database");

            (int code, string output) = Run("/ReadDefinition:0=missing.sqlite");
            // A missing file and a zero-length file both end the process with 255 and report the
            // cause on standard output.
            Assert.Equal(255, code);
            Assert.Contains("Can not find definition file missing.sqlite", output);

            (code, output) = Run("/ReadDefinition:0=empty.sqlite");
            Assert.Equal(255, code);
            Assert.Contains("Size of 'empty.sqlite' is 0", output);

            Run("/ReadDefinition:0=text.sqlite", "/LogFile:0=text.log");
            // A file that is not a database still gets far enough to log its failure as an error
            // protocol entry; the exit code is not checked here.
            Assert.Contains("[ERROR]ProtocolEntry=26 0000001A", Read("text.log"));
        }

        [Fact]
        public void LogModeOverwritesOrAppends()
        {
            MakeDefinition("d.sqlite");
            File.WriteAllText(Path.Combine(m_Dir, "o.log"), "before");
            File.WriteAllText(Path.Combine(m_Dir, "a.log"), "before");
            Run("/ReadDefinition:0=d.sqlite", "/LogFile:0=o.log");
            Run("/ReadDefinition:0=d.sqlite", "/LogFile:0=a.log", "/LogMode:0=append");
            // Without /LogMode the old log content is replaced; the append mode keeps it ahead of
            // the new run.
            Assert.DoesNotContain("before", Read("o.log"));
            Assert.Contains("Start, Argv[0]", Read("o.log"));
            Assert.StartsWith("before", Read("a.log"));
            Assert.Contains("Start, Argv[0]", Read("a.log"));
        }

        [Fact]
        public void OptionsShapeResultAndTrace()
        {
            MakeDefinition("d.sqlite");
            File.WriteAllText(Path.Combine(m_Dir, "filter.ini"), "[Filter]" + Environment.NewLine + "STREAMNAME=S1");

            Run("/ReadDefinition:0=d.sqlite", "/LogFile:0=v.log", "/FileUpdateProtocol", "-f");
            string result = Read("v.log.result.csv");
            Assert.Contains("22222222-2222-2222-2222-222222222222;0;4.1", result);
            Assert.Contains("Output;;", result);

            // With the filter, the Mondata count falls from 6 to 1, and the trace file holds only
            // its header and one row.
            Run("/ReadDefinition:0=d.sqlite", "/LogFile:0=t.log", "/Filter=filter.ini", "-wt");
            Assert.Contains("Mondata;1;6", Read("t.log.result.csv"));
            Assert.Contains("Filter='Row 11111111-1111-1111-1111-111111111111 left out by 'STREAMNAME=S1''", Read("t.log"));
            string[] trace = File.ReadAllLines(Path.Combine(m_Dir, "t.log.trace.csv"));
            Assert.Equal("GUID;TYPE;X;Y;MIX;STREAMNAME;INVALUESBND;OUTVALUESBND;GOODSBND", trace[0]);
            Assert.StartsWith("44444444-4444-4444-4444-444444444444;1;", trace[1]);
            Assert.Equal(2, trace.Length);
        }

        [Fact]
        public void AdaptersFitMixAndPrint()
        {
            MakeDefinition("d.sqlite");
            // This format overrides the ols message: F2 prints the fit 0.1 + 1.95x as "0.10" and
            // "1.95", and F5 prints R2 as 0.99803, as asserted in the output below.
            File.WriteAllText(Path.Combine(m_AppPath, "Language.ini"), "ols=fit {0:F2} + {1:F2} x, R2 {2:F5}");
            (_, string output) = Run("/ReadDefinition:0=d.sqlite", "/LogFile:0=r.log", "/DEBUG", "/WARN");

            // Each line is split on ';' and keyed by its first field; a repeated name would make
            // ToDictionary throw.
            Dictionary<string, string[]> result = File.ReadAllLines(Path.Combine(m_Dir, "r.log.result.csv")).Select(l => l.Split(';')).ToDictionary(v => v[0]);
            Assert.Equal(0.1, double.Parse(result["Output"][1], CultureInfo.InvariantCulture), 9);
            Assert.Equal(1.95, double.Parse(result["Output"][2], CultureInfo.InvariantCulture), 9);
            Assert.Equal(0.99803, double.Parse(result["Test"][1], CultureInfo.InvariantCulture), 5);
            Assert.Equal(new[] { "Sensor", "3" }, result["Sensor"]);
            Assert.Equal(new[] { "MinMaxTime", "1", "3" }, result["MinMaxTime"]);
            Assert.Equal(new[] { "Error", "1", "0" }, result["Error"]);
            Assert.Equal(new[] { "Mondata", "6", "6" }, result["Mondata"]);
            Assert.Contains("[info]ols='fit 0.10 + 1.95 x, R2 0.99803'", output);
            Assert.Contains(";Mix=4;Optmix=22222222-2222-2222-2222-222222222222;VarPrZ=2.54", output);
            Assert.Contains("WARN:[warning]Mix='Row 99999999-9999-9999-9999-999999999999", output);
        }

        [Fact]
        public void WriteCsvExportsResultAndTelegrams()
        {
            MakeDefinition("FlowHeater/d1.sqlite");
            // /WriteCSV writes its result under this fixed name in DataDir.
            string csv = Path.Combine(DataDir, "d1.Xx.result.csv");

            Run("/Silent", "/Definition=d1", "/WriteCSV");
            Assert.StartsWith("NAME;VALUE", File.ReadAllText(csv));
            // The telegram store is a SQLite file under cserv in DataDir despite its mdb
            // extension.
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(DataDir, "cserv", "d1.telegramm.mdb")))
            {
                connection.Open();
                Assert.Equal("1 START S1,2 STOP S1", new SqliteCommand("SELECT group_concat(ID || ' ' || TELEGRAM) FROM Telegramm", connection).ExecuteScalar());
            }

            // EPS compatible: no header, forwarded rows GUID;VALUE
            Run("/Silent", "/Definition=d1", "/OutputEpsCompatible", "/FileUpdateProtocol");
            // The EPS run overwrites the same CSV, so its first line is now a data row, not the
            // NAME;VALUE header.
            Assert.StartsWith("11111111-1111-1111-1111-111111111111;2" + Environment.NewLine, File.ReadAllText(csv));
        }

        [Fact]
        public void ServerTaskGetsProgressAndLastMessage()
        {
            MakeDefinition("d.sqlite");
            string name = Path.GetFileName(m_Dir);
            List<BaseMessage> messages = new List<BaseMessage>();
            Task server = Task.Run(() =>
            {
                NamedPipeServerStream pipe = new NamedPipeServerStream(name, PipeDirection.InOut, -1);
                // The loop starts with null, and null differs from false, so it runs until a
                // message arrives with Running false.
                for (BaseMessage message = null; message?.Running != false; )
                {
                    pipe.WaitForConnection();
                    using (NamedPipeServerStream current = pipe)
                    {
                        // the next instance listens before this one closes
                        pipe = new NamedPipeServerStream(name, PipeDirection.InOut, -1);
                        byte[] bytes = NamedPipes.ReadFrame(current);
                        // An empty frame is skipped; continue still disposes the current instance,
                        // and the loop waits on the new one.
                        if (bytes == null) continue;
                        messages.Add(message = XML.Encoding.DeserializeByteArray(bytes));
                        // Only running messages get an answer; the last message is left without
                        // one.
                        if (message.Running) NamedPipes.WriteFrame(current, new BaseMessage().Write());
                    }
                }
                // The instance created for a next client is never connected and is disposed here.
                pipe.Dispose();
            });

            // /Wait keeps the batch running 15 seconds after the definition
            Run("/ReadDefinition:0=d.sqlite", "/LogFile:0=s.log", "/ServerTask=" + name, "/Wait");
            // Run returns only after the process exits, so the listener should be done by now; the
            // 10-second bound keeps a hang from blocking the test.
            Assert.True(server.Wait(10000));
            // A total of 6 matches the six rows the definition processes, as also counted in the
            // Mondata result.
            Assert.Contains(messages.OfType<ProgressMessage>(), m => m.Total == 6 && m.Items.Any(i => i.Name == "Filename" && i.Value == "d.sqlite"));
            Assert.False(messages.Last().Running);
        }
    }
}
