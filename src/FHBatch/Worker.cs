/*
 * Runs one or more batch definitions named on the command line, writing progress to the console
 * and to a log file per definition, and can report progress to a task server over named pipes.
 * DoWork handles help, starts a background feedback thread when a pipe name is resolved, then
 * walks indexed parameters (ReadDefinition:0, :1, ...) and calls ExecuteDefinition for each until
 * an index is missing, a file is missing or empty, or silent mode stops after the first.
 * ExecuteDefinition builds an FHFitter with its adapters, routes the fitter's events to handlers
 * that log, runs it, and then detaches everything. The static run flag, lock object and task
 * status are shared between the main loop and the feedback thread; clearing the flag ends the
 * thread's polling and makes fitter_Finish request an abort.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using FlowHeater.Core;
using FlowHeater.Core.Adapter;
using FlowHeater.Core.Server.Messages;
using FlowHeater.XML;

namespace FlowHeater.Batch
{
    public partial class Worker
    {
        #region Fields

        /// <summary>
        /// When true, WriteLog leaves the millisecond part out of file lines and writes
        /// "[TYPE]text" to the console instead of the per-type layout.
        /// </summary>
        private bool m_LogCompact = false;

        private bool m_LogQuote = false;

        /// <summary>
        /// Set for each definition from the /DEBUG option; LogDebug writes nothing while it is
        /// false.
        /// </summary>
        private bool m_bShowDebug = false;

        /// <summary>
        /// Set for each definition from the /WARN option; LogWarn writes nothing while it is false.
        /// </summary>
        private bool m_bShowWarning = false;

        /// <summary>
        /// Path that WriteLog appends to. While it is empty, as it is before the first definition
        /// is read, the file write fails inside WriteLog's catch, so messages reach only the
        /// console.
        /// </summary>
        private string m_LogFile = "";

        private DateTime m_dtStartBatch;

        private DateTime m_dtStartDefinition;

        /// <summary>
        /// Static so the feedback thread and fitter_Finish can read it. It stays true while
        /// definitions run and is cleared under m_SyncObject when DoWork finishes.
        /// </summary>
        private static bool m_bRun = true;

        /// <summary>
        /// Pipe name resolved by GetNamedPipes; the feedback thread is started only when this is
        /// non-empty.
        /// </summary>
        private string m_ServerTask = null;

        private Thread m_ServerFeedback = null;

        /// <summary>
        /// Guards m_bRun and the copy of m_NotifyTaskStatus that the feedback thread makes.
        /// </summary>
        private static object m_SyncObject = new object();

        /// <summary>
        /// Status object shared by the adapter, fitter.Execute and the feedback thread, which reads
        /// it every 500 ms.
        /// </summary>
        private static NotifyTaskStatus m_NotifyTaskStatus = new NotifyTaskStatus();

        /// <summary>
        /// Stays 0 on success and becomes 255 when a definition file is missing or has zero length.
        /// </summary>
        private int m_ExitCode = 0;

        /// <summary>
        /// Current definition paths, kept so the row handler can name them in its messages.
        /// </summary>
        private string m_CurrentReadFilename;

        private string m_CurrentWriteFilename;

        /// <summary>
        /// Cache behind the Filename property.
        /// </summary>
        private string m_Filename = null;

        /// <summary>
        /// Fallback for MaxRows when /Rows is absent or not an integer.
        /// </summary>
        private int m_MaxRows = 500;

        /// <summary>
        /// Read once when the object is built. The parsers skip every element that does not start
        /// with their option prefix.
        /// </summary>
        private string[] m_Args = Environment.GetCommandLineArgs();

        /// <summary>
        /// Resolved once, for the first definition, from /Delimiter or CSVConst.Delimiter, and then
        /// reused for later definitions and by AddCSV.
        /// </summary>
        private string m_Delimiter = null;

        #endregion

        #region Ctor
        // Default Ctor ist ok!
        #endregion

        #region Methods

        public int DoWork()
        {
            // Resets the code so that each call starts from success.
            m_ExitCode = 0;

            // Help returns before any logging, pipe lookup or thread start, with exit code 0.
            if (NeedHelp)
            {
                ShowHelp();
                return m_ExitCode;
            }

            m_dtStartBatch = DateTime.Now;

            // Batchinfo auf Console und in Datei schreiben
            LogInfo($"Start FlowHeater.Batch for FlowHeater {AppVersion.AssemblyVersion}");
            LogInfo($"with command line parameter '{Environment.CommandLine}'");
            LogInfo("Set debug windows ...");
            // The status is cleared before the feedback thread can begin reading it.
            m_NotifyTaskStatus.Clear();
            if (IsParameterName("ServerTask")) m_ServerTask = GetNamedPipes(GetParameter("ServerTask"));
            // If a file named fhupdate exists in the working directory, the "USERSERVER" pipe
            // replaces any /ServerTask value.
            if (File.Exists(AppWork.WorkingDirectory + @"\" + "fhupdate")) m_ServerTask = GetNamedPipes("USERSERVER");
            if (!String.IsNullOrEmpty(m_ServerTask))
            {
                // The thread gets the pipe name as its start argument because it is static and
                // cannot read the instance field.
                m_ServerFeedback = new Thread(new ParameterizedThreadStart(ThreadServerFeedback));
                m_ServerFeedback.Start(m_ServerTask);
                LogDebug($"Task server set to '{m_ServerTask}'");
            }

            // Selects the indexed parameters; for example, index 1 reads ReadDefinition:1,
            // LogFile:1, LogMode:1 and Argv:1.
            int nIndex = 0;
            for (; ; )
            {
                // Leaves the loop once the shared run flag has been cleared.
                if (!m_bRun) break;

                // Outside silent mode a missing ReadDefinition:n gives null, which ends the loop
                // for n > 0. Silent mode starts from "" and builds the path below.
                string readfilename = !AppWork.IsSilentMode ? GetParameter($"ReadDefinition:{nIndex}", null) : "";

                // Silent mode takes Definition:n, or Definition when that is absent, as a
                // ".sqlite" database name, and then tries ".sdf" when that file does not exist.
                if (AppWork.IsSilentMode) readfilename = AppWork.CreateDatabaseFilename(GetParameter($"Definition:{nIndex}", GetParameter("Definition")), "sqlite");
                if (AppWork.IsSilentMode && !File.Exists(readfilename)) readfilename = AppWork.CreateDatabaseFilename(GetParameter($"Definition:{nIndex}", GetParameter("Definition")), "sdf");

                // Keine weitere Definition angegeben
                if (nIndex > 0 && readfilename == null) break;

                // Index 0 with no name, or any index whose file does not exist, stops the whole
                // batch with code 255. With /ReadDefinition:0=a and /ReadDefinition:1=b, both
                // files run, and index 2 ends the loop through the null check instead.
                if (String.IsNullOrEmpty(readfilename) || !File.Exists(readfilename))
                {
                    string s = $"Can not find definition file {readfilename}";
                    LogErr(s);
                    Console.WriteLine(s);
                    m_ExitCode = 255;
                    break;
                }

                // The log file is taken per index. Silent mode puts it next to the definition, so
                // "C:\d\def.sqlite" logs to "C:\d\def.log.txt".
                m_LogFile = !AppWork.IsSilentMode ? GetParameter($"LogFile:{nIndex}", null) : "";
                if (AppWork.IsSilentMode) m_LogFile = Path.ChangeExtension(readfilename, ".log.txt");

                // The default is "overwrite" and silent mode forces "append". Only the exact text
                // "overwrite" deletes an existing log before this definition writes to it; any
                // other value appends.
                string logmode = !AppWork.IsSilentMode ? GetParameter($"LogMode:{nIndex}", "overwrite") : "";
                if (AppWork.IsSilentMode) logmode = "append";
                if (logmode == "overwrite" && File.Exists(m_LogFile)) File.Delete(m_LogFile);

                // The definition file itself becomes the write target when no log file is set.
                string writefilename = !String.IsNullOrEmpty(m_LogFile) ? m_LogFile : readfilename;

                // Times this definition alone; the result is logged after ExecuteDefinition
                // returns.
                var duration = new TimeDiff();

                // Doubles any quotes inside the Argv:n value so the quoted log text stays
                // unambiguous.
                LogInfo($"Start, Argv[{nIndex}] is '{GetParameter($"Argv:{nIndex}", "").Replace("\"", "\"\"")}'");

                // These options are not indexed, so every definition reads the same arguments.
                m_bShowDebug = IsOptionSet("DEBUG");
                m_bShowWarning = IsOptionSet("WARN");

                if (m_bShowDebug)
                {
                    LogInfo($"Debugging is on, debug message following.");
                    LogDebug($"AppWork.IsSilentMode is {AppWork.IsSilentMode}.");
                    LogDebug($"AppPath is {AppWork.FlowHeaterPath}.");
                    LogDebug($"AppData is {AppWork.DataPath}");
                    LogDebug($"IsOptionSet('WAIT') is {IsOptionSet("WAIT")}");
                    LogDebug($"Path.GetDirectoryName(readfilename) is {Path.GetDirectoryName(readfilename)}");
                    LogDebug($"file readfilename    is '{readfilename}'");
                    LogDebug($"file writefilename   is '{writefilename}'");
                    LogDebug($"parameter WPA is '{(File.Exists(writefilename + ".xml") ? $"{Path.GetFileNameWithoutExtension(writefilename)}.xml" : "")}'");
                    LogDebug($"parameter RPA is '{Path.GetDirectoryName(readfilename) + @"/" + Path.GetFileNameWithoutExtension(readfilename) + ".xml"}'");
                }

                m_CurrentReadFilename = readfilename;
                // FileInfo.Length needs an existing file, which the check above guarantees.
                FileInfo finfo = new FileInfo(readfilename);

                // A zero-length file stops the batch with code 255 unless its extension, compared
                // in lower case, is ".mdb".
                if (finfo.Extension.ToLower() != ".mdb" && finfo.Length == 0)
                {
                    string s = $"Size of '{readfilename}' is 0, nothing to do!";
                    LogErr(s);
                    Console.WriteLine(s);
                    m_ExitCode = 255;
                    break;
                }

                if (m_Delimiter == null) m_Delimiter = GetParameter("Delimiter", CSVConst.Delimiter);

                m_CurrentWriteFilename = writefilename;
                LogDebug("with delimiter '{1}'", m_CurrentWriteFilename, m_Delimiter);
                LogDebug("");

                // The definition runs synchronously; the next index is read only after it returns.
                ExecuteDefinition(m_CurrentReadFilename, m_CurrentWriteFilename);

                LogDebug($"Batch terminated after {duration.Elapsed}");
                LogDebug("");

                // /Wait pauses 15 seconds after each definition.
                if (IsOptionSet("Wait"))
                {
                    if (m_LogCompact)
                        LogInfo("Continue at enter with logfile after 15 seconds ...");
                    else
                        Console.WriteLine("Waiting 15 Sekunden before contuining ...");
                    Thread.Sleep(15000);
                }

                LogDebug("");

                nIndex++;
                // Silent mode runs only index 0.
                if (AppWork.IsSilentMode) break;

            } // for (; ; )

            // Clearing the flag under the lock ends the feedback thread's progress loop, after
            // which it sends its final message.
            lock (m_SyncObject) m_bRun = false;

            DateTime dtEndBatch = DateTime.Now;
            LogInfo("Total batch duration {0}", new TimeDiff(m_dtStartBatch, dtEndBatch));
            LogInfo("Quit ...");

            return m_ExitCode;

        } // public int DoWork()

        #endregion

        #region Method ExecuteDefinition

        [MethodImpl(MethodImplOptions.NoInlining)]
        private int ExecuteDefinition(string readfilename, string writefilename)
        {
            // The first table name is appended directly to the write path with no separator.
            string resultfile = writefilename + AppWork.TableNames[0];

            if (IsOptionSet("OutputEpsCompatible")) LogDebug("Option 'OutputEpsCompatible' is on!");
            // The constructor counts depend on the presence of these switches: 0 or 2 for the -f
            // form, and 3 or 1 for -wt.
            int fcount = fmParameterReader.IsParameter($"-f{writefilename}", "-f") ? 0 : 2;
            int wtcount = fmParameterReader.IsParameter("-wt", "-wt") ? 3 : 1;
            
            FHFitter fitter = new(fcount, wtcount, 1);
            // FileForward is set only with /FileUpdateProtocol: Eps when /OutputEpsCompatible is
            // also present, otherwise V400.
            if (IsOptionSet("FileUpdateProtocol")) fitter.FileForward = IsOptionSet("OutputEpsCompatible") ? FHFileForward.Eps : FHFileForward.V400;
            // These handlers are detached again at the end so the fitter holds no references to
            // this Worker.
            fitter.Message += fitter_Message;
            fitter.AfterRowProceeded += fitter_AfterRowProceeded;
            // The filter comes from Filter, then Filter:0, then AppWork.FilterFile. This lookup
            // goes through fmParameterReader, not this class's GetParameter.
            fitter.FilterIni = fmParameterReader.GetParameter("Filter", fmParameterReader.GetParameter("Filter:0", AppWork.FilterFile));
            // The batch adapter reads the definition and writes the result file; it is wrapped in
            // a factory that is added before the other adapters.
            AdapterBatch adapter = new(readfilename, resultfile) { Parameter = fitter };
            AdapterFactory factory = new(adapter, typeof(AdapterBatch), typeof(AdapterBatch));
            fitter.Add(factory);
            fitter.Add(new AdapterSim(tp.Mix));
            fitter.Add(new AdapterSim(tp.Optmix));
            fitter.Add(new AdapterSim(tp.VarPrZ));
            fitter.Add(new AdapterOper(cs.ols, AppWork.LanguageIni));
            fitter.Add(new AdapterPrint(tp.Time));
            fitter.Add(new AdapterPrint(tp.Sys));
            fitter.Add(new AdapterPrint(tp.Sensor));
            fitter.Add(new AdapterPrint(tp.MinMaxTime));
            fitter.Add(new AdapterPrint(tp.Error));
            fitter.Add(new AdapterPrint(tp.Output));
            fitter.Add(new AdapterPrint(tp.Test));
            fitter.Add(new AdapterPrint(tp.Env));
            fitter.Add(new AdapterPrint(tp.Mondata));
            fitter.Finish += fitter_Finish;

            // The processing direction comes from ProcessingLoop:0 and falls back to "invalue".
            adapter.Direction = fmParameterReader.GetParameter("ProcessingLoop:0", "invalue");
            adapter.Projekt = Path.GetFileNameWithoutExtension(readfilename);
            adapter.Notify = m_NotifyTaskStatus;
            // The status is started here and stopped after the database disconnects below.
            adapter.Notify.Start();

            // The definition database is connected to both the read and the write file before
            // execution, and it is disconnected in reverse order afterwards.
            fitter.DefinitionDb = new(2);
            fitter.DefinitionDb.ConnectDb(readfilename);
            fitter.DefinitionDb.Connect(writefilename);

            m_dtStartDefinition = DateTime.Now;
            LogDebug("Start '{0}'", readfilename);
            fitter.Execute(m_NotifyTaskStatus, readfilename, writefilename);
            LogInfo("Elapsed '{0}' ms for '{1}'/'{2}'", (DateTime.Now - m_dtStartDefinition).TotalMilliseconds, readfilename, writefilename);

            // The CSV import and telegram export happen only with /OutputEpsCompatible or
            // /WriteCSV.
            if (IsOptionSet("OutputEpsCompatible") || IsOptionSet("WriteCSV"))
            {
                string sAppendix = "";
                // The suffix reflects the row count: 0 gives "0x", 1 gives "1x", and 5 gives "Xx".
                switch (fitter.RowsProcessed)
                {
                    case 0: sAppendix = "0x"; break;
                    case 1: sAppendix = "1x"; break;
                    default: sAppendix = "Xx"; break;
                }

                // The last argument is true only when /WriteCSV is set without
                // /OutputEpsCompatible.
                fitter.DefinitionDb.ConnectCSV(readfilename, sAppendix, !IsOptionSet("OutputEpsCompatible"));
                fitter.DefinitionDb.ImportCSV(readfilename, AppWork.TableNames);
                fitter.DefinitionDb.DisconnectCSV();

                // For "C:\d\def.sqlite" this gives "C:\d/cserv/def.telegramm.mdb". An existing
                // file is deleted first so the export starts from nothing.
                string telegrammdb = Path.GetDirectoryName(readfilename) + "/cserv/" + Path.GetFileNameWithoutExtension(readfilename) + ".telegramm.mdb";
                if (File.Exists(telegrammdb)) File.Delete(telegrammdb);
                fitter.DefinitionDb.ConnectOldteleTableDb();
                fitter.DefinitionDb.ImportOldTeleTableDb();
                fitter.DefinitionDb.ExportTeleTableDb(telegrammdb);
            }

            fitter.DefinitionDb.Disconnect();
            fitter.DefinitionDb.DisconnectDb();

            // Teardown stops the status, clears the adapter's references, unsubscribes the
            // handlers and removes the factory.
            m_NotifyTaskStatus.Stop();
            adapter.Factory = null;
            adapter.InputClass = null;
            adapter.Parameter = null;
            adapter.Notify = null;
            fitter.Message -= fitter_Message;
            fitter.AfterRowProceeded -= fitter_AfterRowProceeded;
            fitter.Finish -= fitter_Finish;
            fitter.Remove(factory);

            // The return value is 0 whatever happened during execution.
            return 0;
        }

        #endregion

        #region Event handler FHFitter

        [MethodImpl(MethodImplOptions.NoInlining)]
        void fitter_Finish(object sender, FHFitterFinishEventArgs e)
        {
            // Once the run flag has been cleared, the fitter is asked to abort at its finish
            // point.
            if (!m_bRun) e.Abort = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void fitter_AfterRowProceeded(object sender, AfterRowProceededEventArgs e)
        {
            // Events that carry no GUID are ignored.
            if (e.Guid == Guid.Empty) return;

            switch (e.Type)
            {
                case DefinitionType.Normal:
                    LogDebug("RowProceeded, GUID '{0}' with type '{1}' from '{2}' => '{3}'", e.Guid, e.Type, m_CurrentReadFilename, m_CurrentWriteFilename);
                    break;

                case DefinitionType.Mix:
                    {
                        // Builds a delimited line of the form label, MixGuidList count, Mix count,
                        // each Mix GUID, then each trace entry. With ";" as the delimiter, 2 list
                        // entries and one Mix GUID g give "Processed MIX;2;1;g". A null list
                        // counts as "0".
                        string msg = AddCSV("Processed MIX", e.MixGuidList != null ? e.MixGuidList.Count.ToString() : "0");
                        msg = AddCSV(msg, e.Mix != null ? e.Mix.Count.ToString() : "0");
                        foreach (Guid g in e.Mix ?? Enumerable.Empty<Guid>()) msg = AddCSV(msg, g.ToString());
                        // Trace text is added without replacing delimiters, so a trace that
                        // contains the delimiter adds extra fields.
                        foreach (string t in e.MixTrace ?? Enumerable.Empty<string>()) msg = AddCSV(msg, t, false);
                        LogDebug(msg);
                        break;
                    }

                case DefinitionType.ProcessingLoop:
                    LogInfo("Processing loop LOOP#{0}#{1} OF {2}>{3}({4}) COUNT {5}", e.Loop, e.GetTrimmedPhrase("STREAMNAME"), e.GetTrimmedPhrase("INVALUESBND"), e.GetTrimmedPhrase("OUTVALUESBND"), e.GetTrimmedPhrase("GOODSBND"), e.Count);
                    break;

                case DefinitionType.ProcessingLoopIndex:
                    LogInfo("Processing loop LOOPINDEX#{0}#{1} OF {2}>{3}({4}) COUNT {5}", e.Loop, e.GetTrimmedPhrase("STREAMNAME"), e.GetTrimmedPhrase("INVALUESBND"), e.GetTrimmedPhrase("OUTVALUESBND"), e.GetTrimmedPhrase("GOODSBND"), e.Count);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void fitter_Message(object sender, FHMessageEventArgs e)
        {
            switch (e.Type)
            {
                case FHMessageType.DefinitionIOError:
                    // ERR_READ_DB entries also print the code a second time with format X8, which
                    // gives eight hex digits for an integer code.
                    if (e.Category == "ERR_READ_DB")
                        LogErr("{0}={1} {2:X8} {3}.", "ProtocolEntry", e.CodeID, e.CodeID, e.CodeText);
                    else
                        LogErr("{0}={1} {2}.", "ProtocolEntry", e.CodeID, e.CodeText);
                    break;

                case FHMessageType.TraceWrite:
                    LogDebug("Write trace file for '{0}' to '{1}'", e.Source, e.CodeText);
                    break;

                case FHMessageType.WriteTimeInterval:
                    LogInfo("Conversion '{0}' from '{1}' to '{2}' needs {3}", e.Source, e.GuidValue, e.GuidValue2, e.CodeText);
                    break;

                default:
                    // Every other message type is logged by its error level. Warnings show only
                    // with /WARN, and unlisted levels are logged as info.
                    switch (e.ErrorLevel)
                    {
                        case errlevel.info: LogInfo("[{0}]{1}='{2}' at '{3}'", e.ErrorLevel, e.Category, e.Message, e.Source); break;
                        case errlevel.abort: LogErr("[{0}]{1}='{2}' at '{3}'", e.ErrorLevel, e.Category, e.Message, e.Source); break;
                        case errlevel.warning: LogWarn("[{0}]{1}='{2}' at '{3}'", e.ErrorLevel, e.Category, e.Message, e.Source); break;
                        default: LogInfo("[{0}]{1}='{2}' at '{3}'", e.ErrorLevel, e.Category, e.Message, e.Source); break;
                    }
                    break;
            }
        }

        #endregion

        #region Method ThreadServerFeedback

        [MethodImpl(MethodImplOptions.NoInlining)]
        static private void ThreadServerFeedback(object data)
        {
            // Static, so it works only with the static flag, lock and status.
            string namedpipes = (string)data;
            int indicator = 0;

            for (; ; )
            {
                // Reads the flag under the same lock that DoWork uses to clear it.
                lock (m_SyncObject) if (!m_bRun) break;
                try
                {
                    ProgressMessage pmessage = new();

                    // Copies the status fields while holding the lock so this loop does not read
                    // them while DoWork clears the flag.
                    lock (m_SyncObject)
                    {
                        pmessage.Value = m_NotifyTaskStatus.Value;
                        pmessage.Total = m_NotifyTaskStatus.Total;
                        // Indicator[0] carries the current progress and Indicator[1] the total
                        // progress, both truncated to int.
                        pmessage.Progress = (int)m_NotifyTaskStatus.Indicator[0];
                        pmessage.TotalProgress = (int)m_NotifyTaskStatus.Indicator[1];
                        pmessage.Add("LIMITS", Encoding.Serialize(m_NotifyTaskStatus.Problem.Limits));
                        pmessage.Add("Operations", Encoding.Serialize(m_NotifyTaskStatus.Operations));
                        pmessage.Add("ResTable", Encoding.Serialize(m_NotifyTaskStatus.Color));
                        pmessage.Add("Filename", m_NotifyTaskStatus.ReadFile);
                    }

                    // The reply is discarded. Any failure is swallowed so that an absent server
                    // does not end the polling.
                    SendReceiveNamedPipe(pmessage);
                }
                catch { }

                Thread.Sleep(500);
            }

            // After the run ends, this loop checks every 500 ms for the client pipe, sends one
            // empty message when it appears, and stops. Any exception also ends the loop.
            for (; ; )
            {
                try
                {
                    if (NamedPipes.ClientPipeExists(namedpipes))
                    {
                        NamedPipes np = new(PipeDirection.Out);
                        BaseMessage m = new();
                        Encoding.CreateMessage(m, false);
                        np.Write(m.Write());
                        np.Send();
                        np.Dispose();
                        np = null;
                        break;
                    }

                    Thread.Sleep(500);
                }
                catch
                {
                    break;
                }
            }
        }

        #endregion

        #region Parameter access and help

        #region Getter and setter

        /// <summary>
        /// Takes Filename, or RPA when Filename is absent, and caches the result. A null result is
        /// not kept, so the lookup repeats on the next access.
        /// </summary>
        private string Filename => m_Filename ??= GetParameter("Filename") ?? GetParameter("RPA");

        /// <summary>
        /// IsOptionSet compares in upper case, so "/help" matches. IsParameterName compares
        /// exactly, so "/h" matches none of the other three.
        /// </summary>
        private bool NeedHelp => IsOptionSet("Help") || IsParameterName("H") || IsParameterName("HELP") || IsParameterName("?");
        
        /// <summary>
        /// "/Rows=100" gives 100, while "/Rows=abc" or a missing option gives 500.
        /// </summary>
        private int MaxRows => int.TryParse(GetParameter("Rows"), out int rows) ? rows : m_MaxRows;

        private string[] Args => m_Args;

        #endregion

        #region Write help message

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShowHelp()
        {
            Console.Out.WriteLine("Useage:");
            Console.Out.WriteLine("Only for debugging:          FlowHeater.Batch.exe /DEBUG ...");
            Console.Out.WriteLine("Definition file:             FlowHeater.Batch.exe /rpa=<filename> ...");
            Console.Out.WriteLine("                                                     /WPA /DEBF /LF=<filename> /LM /RPA2=<filename> /LF2=<filename> /AUX ...");
            Console.Out.WriteLine("Either set the task server:  FlowHeater.Batch.exe /ServerTask=<named pipes name> ...");
            Console.Out.WriteLine("                                                     /Wait...");
            Console.Out.WriteLine("Either set the task server:  FlowHeater.Batch.exe /Task:0=\"/ReadDefinition:0=<filename> /LF:0=<filename> /LM:0 overwrite\" ... ");
            Console.Out.WriteLine("                                               or:   FlowHeater.Batch.exe /Task:1=\"/ReadDefinition:1=<filename> /LF:1=<filename> /LM:1 append\" ... ");
            Console.Out.WriteLine("                                               or:   FlowHeater.Batch.exe /Task:2=\"/ReadDefinition:2=<filename> /LF:2=<filename> /LM:2 append\" ... ");
            Console.Out.WriteLine("Set operation id's:          FlowHeater.Batch.exe /OpId:0=<operation0>,...,<operationN> /OpId:1=<operation1>,...,<operationM> /OpId:2=<operation2>,...,<deviceK> ...");
            Console.Out.WriteLine("Compatibility:               FlowHeater.Batch.exe /OutputEpsCompatible");
            Console.Out.WriteLine("FileUpdateProtocol:          FlowHeater.Batch.exe /FileUpdateProtocol");
            Console.Out.WriteLine();
            Console.Out.WriteLine($"Data directory is {AppWork.DataPath}");
            Console.Out.WriteLine($"AppPath  directory is {AppWork.FlowHeaterPath}");
        }

        #endregion

        #region Return paramater

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CheckParameterNames()
        {
            // True if any of the listed options appears in the arguments, with or without a value.
            return(
                IsOptionSet("WRP") || IsOptionSet("WPA") || IsOptionSet("RPA") ||
                IsOptionSet("WRP2") || IsOptionSet("WPA2") || IsOptionSet("RPA2") ||
                IsOptionSet("PF:Math") || IsOptionSet("PF:Convert") ||
                IsOptionSet("FF:Math") || IsOptionSet("FF:Convert") || IsOptionSet("MF") || 
                IsOptionSet("EF:Math") || IsOptionSet("EF:Convert") || IsOptionSet("EDF:Util")
                );
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsOptionSet(string optionname)
        {
            // The canonical alias is matched as written, so it can only match an upper-case
            // option; unknown names give null.
            string name = GetParameterName(optionname);

            foreach (string s in Args)
            {
                string t = s;
                // Only arguments starting with "/" are considered; all leading slashes are
                // trimmed.
                if (t.ToUpper().StartsWith("/")) t = t.TrimStart('/');
                else continue;

                // The part before "=" is upper-cased and compared with the alias and with the
                // upper-cased requested name. "/debug" matches "DEBUG", but "/LogFile=x" does not
                // match IsOptionSet("LF"), because neither "LogFile" nor "LF" equals "LOGFILE".
                string option = (t.ToUpper().Split(new[] { '=' })[0]);
                if (name == option || optionname.ToUpper() == option) return true;
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetParameter(string name)
        {
            return GetParameter(name, null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetParameter(string name, string defaultvalue)
        {
            // Maps the requested name to its canonical alias; names without an alias are kept as
            // given.
            name = GetParameterName(name) ?? name;

            foreach (string s in Args)
            {
                string t = s;
                // Accepts both "/" and "-" prefixes.
                if (t.StartsWith("/")) t = t.TrimStart('/');
                else if (t.StartsWith("-")) t = t.TrimStart('-');
                else continue;

                string value = null; 
                // Only the text between the first and second "=" becomes the value, so a value
                // that contains "=" is cut at that point.
                string[] tmp = t.Split(new[] { '=' });
                string option = tmp.Length > 0 ? tmp[0] : null;
                if (tmp.Length > 1) value = tmp[1];
                if (String.IsNullOrEmpty(option)) continue;

                // The match is exact and case-sensitive against the alias. For example,
                // GetParameter("LF") looks for the option "LogFile", so "/LF=x" is not found but
                // "/LogFile=x" is.
                if (name == option)
                {
                    // '/' und '-' entfernen, die fuer Paramter an der 1. Stelle 
                    // stehen muessen sind. Ersetzten von "\" untereinander und mit "/"
                    // und zum Schluss werden Quotes gestrichen, falls vorhanden, die
                    // in einem "fail /" enthalten sind.
                    return value != null ? value.Replace("/", @"\").Trim(new char[] { '"', '\'' }) : "";
                }
            }
            // An option present without "=" returns "" rather than the default. For example,
            // "/LogFile:0=C:/a.log" returns "C:\a.log".
            return defaultvalue;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string[] GetParameterArray()
        {
            List<string> list = new List<string>();
            // Looks up EDF:Util through its alias ST:Loop, takes the part after the first ":" and
            // splits it on commas. "x:a,b,,c" gives a, b and c, with empty items dropped and
            // slashes turned into backslashes.
            string[] values = GetParameter("EDF:Util").Split(new[] { ':' });
            if (values.Length > 1) foreach (string s in values[1].Split(new[] { ',' }))
                {
                    string t = s.Replace("/", @"\").Trim(new char[] { '"', '\'' });
                    if (!string.IsNullOrEmpty(t)) list.Add(t);
                }
            return list.ToArray();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsParameterName(string name)
        {
            // True when the option is present at all, even without a value.
            return GetParameter(name) != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetParameterName(string name)
        {
            // Several spellings map to one canonical name. The Mondata names map to
            // AppWork.WriteMondataFileName, and unknown names return null.
            switch (name)
            {
                case "SenderNet":
                case "NAB": return "SenderNet";

                case "ReceiverNet":
                case "NZU": return "ReceiverNet";

                case "WRP":
                case "WRD": return "WRP";

                case "WRP2":
                case "WRD2": return "WRP2";

                case "WPA": return "WPA";

                case "WPA2": return "WPA2";

                case "RPA": return "RPA";

                case "RPA2": return "RPA2";

                case "LogFile":
                case "Log":
                case "LF": return "LogFile";

                case "LogFile2":
                case "Log2":
                case "LF2": return "LogFile2";

                case "ServerTask": return "ServerTask";

                case "LogMode":
                case "LM": return "LogMode";

                case "LogMode2":
                case "LM2": return "LogMode2";

                case "ParameterFile":
                case "PF:Math":
                case "WV": return "PF:Math";

                case "FormatFile":
                case "ConvertConfig":
                case "CF": return "CF";

                case "FF":
                case "FF:Math": return "FF";

                case "ScriptFile":
                case "ExpressionFile":
                case "EF":
                case "EF:Math": return "EF:Math";

                case "ConvertFile":
                case "FF:Convert": return "FF:Convert";

                case "ExpressionConvertFile":
                case "EF:Convert": return "EF:Convert";

                case "ExpressionDataFile":
                case "EF:Eval":
                case "MF": return "MF";

                case "EDF":
                case "EF:Util":
                case "ST:Loop": return "ST:Loop";

                case "Mondata":
                case "MONDATA": return AppWork.WriteMondataFileName;
            }
            return null;
        }

        #region Task server

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected static BaseMessage SendReceiveNamedPipe(BaseMessage request)
        {
            BaseMessage message = null;
            try
            {
                // Message mode makes each reply arrive as a whole message.
                NamedPipes np = new(PipeDirection.InOut) { ReadMode = PipeTransmissionMode.Message };
                byte[] sm = Encoding.SerializeByteArray(request);
                np.Write(sm);
                np.Send();
                while (message == null) message = ReceiveByteArraytoMessage(np);
                np.Dispose();
                np = null;
            }
            catch { }
            return message;
        }

        #endregion

        #endregion

        #endregion

        #region Write to log

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LogDebug(string msg, params object[] args)
        {
            // Debug output depends on the current definition's /DEBUG option.
            if (!m_bShowDebug) return;
            WriteLog("DEBUG", msg, args);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LogInfo(string msg, params object[] args)
        {
            WriteLog("INFO", msg, args);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LogWarn(string msg, params object[] args)
        {
            // Warnings depend on the current definition's /WARN option.
            if (!m_bShowWarning) return;
            WriteLog("WARN", msg, args);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LogErr(string msg, params object[] args)
        {
            WriteLog("ERROR", msg, args);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WriteLog(string type, string msg, params object[] args)
        {
            // String.Format runs only when arguments are given, so a message with braces and no
            // arguments is printed unchanged.
            string text = args.Length > 0 ? String.Format(msg, args) : msg;
            string fmsg = $"[{type}]" + text;

            try
            {
                // The file is opened and closed for each line, appending to it.
                using (StreamWriter sw = File.AppendText(m_LogFile))
                {
                    // Each line carries a timestamp and, unless compact, the milliseconds. CR and
                    // LF are escaped, so "a\nb" is stored as the literal text a\nb and every entry
                    // stays on one file line.
                    sw.WriteLine(DateTime.Now +
                                ":" + ((m_LogCompact ? "" : DateTime.Now.Millisecond + ":") +
                                fmsg).Replace("\r", "\\r").Replace("\n", "\\n"));
                    sw.Flush();
                }
            }
            catch { }

            if (m_LogCompact)
            {
                Console.WriteLine(fmsg);
            }
            else
            {
                // Outside compact mode, INFO and unknown types print only the text, while ERROR,
                // WARN and DEBUG are prefixed, as in "ERROR:text".
                switch (type)
                {
                    case "INFO":
                        Console.Write(text);
                        Console.WriteLine();
                        break;
                    case "ERROR":
                    case "WARN":
                    case "DEBUG":
                        Console.WriteLine(type + ":" + text);
                        break;

                    default:
                        Console.Write(text);
                        Console.WriteLine();
                        break;
                }
            }
        }

        #endregion

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string AddCSV(string line, string value, bool bReplaceDelimiter = true)
        {
            // The first value starts the line, and each later value is joined with the delimiter.
            // With ";" as the delimiter, adding "x;y" to "A" gives "A;x" plus CSVConst.Replace
            // plus "y".
            if (String.IsNullOrEmpty(line)) return bReplaceDelimiter && !String.IsNullOrEmpty(value) ? value.Replace(Delimiter, CSVConst.Replace) : value; 
            return line + Delimiter + (bReplaceDelimiter && !String.IsNullOrEmpty(value) ? value.Replace(Delimiter, CSVConst.Replace) : value);
        }

        /// <summary>
        /// Exposes m_Delimiter, which stays null until DoWork resolves it for the first definition.
        /// </summary>
        private string Delimiter
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => m_Delimiter; 
        }
    }
}
