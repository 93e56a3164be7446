/*
 * Shared enums, paths and small helpers for the core: the fixed culture for reading numbers, the
 * application and data folders, the names of the result and trace files, a running or fixed time
 * span, the CSV delimiter, and lookup of command line switches such as /SILENT or /name=value.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace FlowHeater.Core
{
    /// <summary>
    /// TYPE column values are stored as these numbers, from 0 for Normal to 3 for
    /// ProcessingLoopIndex; text that fails to parse falls back to Normal.
    /// </summary>
    public enum DefinitionType { Normal, Mix, ProcessingLoop, ProcessingLoopIndex }

    public enum FHFileForward { None, V400, Eps }

    public enum FHMessageType { Message, DefinitionIOError, TraceWrite, WriteTimeInterval }

    public enum errlevel { info, warning, abort }

    public enum tp { Mix, Optmix, VarPrZ, Time, Sys, Sensor, MinMaxTime, Error, Output, Test, Env, Mondata }

    public enum cs { ols }

    public static class Config
    {
        // Zahlen in Dateien lesen sich ueberall gleich
        public static void SetCulture()
        {
            // Sets both the default for new threads and the culture of the calling thread, because
            // threads that already exist keep their own culture.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        }
    }

    public static class AppVersion
    {
        public static string AssemblyVersion => typeof(AppVersion).Assembly.GetName().Version.ToString();
    }

    public static class AppWork
    {
        public static string FlowHeaterPath => AppDomain.CurrentDomain.BaseDirectory;

        public static string WorkingDirectory => Environment.CurrentDirectory;

        public static string DataPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FlowHeater");

        /// <summary>
        /// Matches a whole argument regardless of case, so /silent also counts.
        /// </summary>
        public static bool IsSilentMode => Environment.GetCommandLineArgs().Any(a => a.ToUpper() == "/SILENT");

        /// <summary>
        /// Suffixes appended to the write file name: [0] for results, [1] for the trace that
        /// FHFitter writes at trace level 3.
        /// </summary>
        public static string[] TableNames { get; } = { ".result.csv", ".trace.csv" };

        public static string FilterFile => Path.Combine(FlowHeaterPath, "Filter.ini");

        public static string LanguageIni => Path.Combine(FlowHeaterPath, "Language.ini");

        public const string WriteMondataFileName = "Mondata";

        public static string CreateDatabaseFilename(string name, string ext)
        {
            return Path.Combine(DataPath, name + "." + ext);
        }
    }

    public class TimeDiff
    {
        private readonly DateTime m_Start;

        private readonly DateTime? m_End;

        public TimeDiff() : this(DateTime.Now, null)
        {
        }

        public TimeDiff(DateTime start, DateTime? end)
        {
            m_Start = start;
            m_End = end;
        }

        /// <summary>
        /// Without an end time the span keeps growing, measured against the clock at each read.
        /// </summary>
        public TimeSpan Elapsed => (m_End ?? DateTime.Now) - m_Start;

        public override string ToString() => Elapsed.ToString();
    }

    public static class CSVConst
    {
        public const string Delimiter = ";";

        // Was ein Trennzeichen in einem Wert wird
        public const string Replace = ",";
    }

    public static class fmParameterReader
    {
        public static bool IsParameter(string a, string b)
        {
            return Environment.GetCommandLineArgs().Any(s => s == a || s == b);
        }

        // Wert von /name=value oder -name=value
        public static string GetParameter(string name, string defaultvalue)
        {
            foreach (string s in Environment.GetCommandLineArgs())
            {
                // Cuts off the leading slash or dash, the name and the equals sign; for example,
                // /port=80 with name port gives 80. The first matching argument wins, and names
                // are compared case-sensitively.
                if (s.StartsWith("/" + name + "=") || s.StartsWith("-" + name + "=")) return s.Substring(name.Length + 2);
            }
            return defaultvalue;
        }
    }
}
