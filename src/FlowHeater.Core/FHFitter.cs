/*
 * Runs one pass over a definition table. FHFitter uses the AdapterFactory among its adapters to
 * read the rows, wraps each in AfterRowProceededEventArgs, skips rows matched by Filter.ini, hands
 * the rest to every adapter in order, and can forward each row to the result file. After the last
 * row, or an abort requested through Finish, every adapter is closed, a trace CSV may be written,
 * and a closing message reports the time taken. Progress, warning and error counts and the status
 * color are kept in the NotifyTaskStatus passed to Execute, which adapters also reach through
 * Fitter.Notify.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using FlowHeater.Core.Adapter;
using Mono.Data.Sqlite;

namespace FlowHeater.Core
{
    #region Event args

    public class FHMessageEventArgs : EventArgs
    {
        public FHMessageType Type { get; set; }

        public errlevel ErrorLevel { get; set; }

        public string Category { get; set; }

        public string Message { get; set; }

        public string Source { get; set; }

        public int CodeID { get; set; }

        public string CodeText { get; set; }

        public Guid GuidValue { get; set; }

        public Guid GuidValue2 { get; set; }
    }

    public class FHFitterFinishEventArgs : EventArgs
    {
        public bool Abort { get; set; }
    }

    // Eine Zeile der Tabelle Definition, wie sie durch den Fitter geht
    public class AfterRowProceededEventArgs : EventArgs
    {
        private readonly DataRow m_Row;

        public AfterRowProceededEventArgs(DataRow row)
        {
            // Missing columns read as empty: a row without a GUID gets Guid.Empty, one without a
            // valid TYPE becomes Normal, and an X or Y that fails to parse becomes 0.
            m_Row = row;
            Guid.TryParse(GetTrimmedPhrase("GUID"), out Guid guid);
            Guid = guid;
            int.TryParse(GetTrimmedPhrase("TYPE"), out int type);
            Type = (DefinitionType)type;
            X = ToDouble("X");
            Y = ToDouble("Y");
            // Rows of other types start with Value 0 until an adapter sets it.
            if (Type == DefinitionType.Normal) Value = Y;
        }

        public Guid Guid { get; }

        public DefinitionType Type { get; }

        public double X { get; }

        public double Y { get; }

        public double Value { get; set; }

        public List<Guid> MixGuidList { get; set; }

        public List<Guid> Mix { get; set; }

        public List<string> MixTrace { get; } = new List<string>();

        public int Loop { get; set; }

        public int Count { get; set; }

        public string GetTrimmedPhrase(string name)
        {
            // Returns the empty string for a column the table lacks, so callers get no exception
            // for a missing column.
            return m_Row.Table.Columns.Contains(name) ? m_Row[name].ToString().Trim() : "";
        }

        private double ToDouble(string name)
        {
            // Uses invariant culture with Float style, so 1.5 and 1e3 parse, but 1,5 fails and
            // yields 0.
            double.TryParse(GetTrimmedPhrase(name), NumberStyles.Float, CultureInfo.InvariantCulture, out double value);
            return value;
        }
    }

    #endregion

    public class FHFitter
    {
        #region Fields

        private readonly List<AdapterBase> m_Adapters = new List<AdapterBase>();

        private readonly int m_TraceLevel;

        private AdapterFactory m_Factory;

        #endregion

        #region Ctor

        public FHFitter(int coefficients, int traceLevel, int firstLoop)
        {
            Coefficients = coefficients;
            m_TraceLevel = traceLevel;
            FirstLoop = firstLoop;
        }

        #endregion

        #region Events and properties

        public event EventHandler<FHMessageEventArgs> Message;

        public event EventHandler<AfterRowProceededEventArgs> AfterRowProceeded;

        public event EventHandler<FHFitterFinishEventArgs> Finish;

        public FHFileForward FileForward { get; set; }

        public string FilterIni { get; set; }

        public DefinitionDb DefinitionDb { get; set; }

        public int RowsProcessed { get; private set; }

        public int RowsTotal { get; private set; }

        public int Coefficients { get; }

        public int FirstLoop { get; }

        public int Warnings { get; private set; }

        public int Errors { get; private set; }

        public TimeDiff Duration { get; private set; }

        public NotifyTaskStatus Notify { get; private set; }

        // a, b und R2 der Ausgleichsgeraden, null ohne Fit
        public double[] Fit { get; set; }

        public string Projekt => m_Factory?.Adapter.Projekt;

        #endregion

        #region Methods

        /// <summary>
        /// Adapters run Take and Close in the order they are added here.
        /// </summary>
        public void Add(AdapterBase adapter)
        {
            adapter.Fitter = this;
            m_Adapters.Add(adapter);
        }

        public void Remove(AdapterBase adapter)
        {
            m_Adapters.Remove(adapter);
        }

        public void Execute(NotifyTaskStatus notify, string readfilename, string writefilename)
        {
            Notify = notify;
            Duration = new TimeDiff();
            RowsProcessed = Warnings = Errors = 0;
            // First throws when no AdapterFactory was added.
            m_Factory = m_Adapters.OfType<AdapterFactory>().First();

            DataTable table;
            try
            {
                table = m_Factory.Read();
            }
            catch (SqliteException ex)
            {
                // A read failure returns before Create, so the result file of an earlier run is
                // left as it was.
                Raise(new FHMessageEventArgs { Type = FHMessageType.DefinitionIOError, ErrorLevel = errlevel.abort, Category = "ERR_READ_DB", CodeID = (int)ex.ErrorCode, CodeText = ex.Message, Source = Projekt });
                return;
            }
            RowsTotal = table.Rows.Count;
            m_Factory.Create();

            // Filter.ini: Zeilen COLUMN=value
            string[] filter = File.Exists(FilterIni) ? File.ReadAllLines(FilterIni).Where(l => l.Contains("=")).ToArray() : new string[0];
            List<AfterRowProceededEventArgs> processed = new List<AfterRowProceededEventArgs>();

            foreach (DataRow r in table.Rows)
            {
                AfterRowProceededEventArgs row = new AfterRowProceededEventArgs(r);
                // A row is skipped when any filter line's value equals the row's trimmed column. A
                // column the table lacks reads as empty, so a line with an empty value matches
                // rows whose column is empty or missing. Example: STREAMNAME = A skips rows whose
                // STREAMNAME is A. Skipped rows reach no adapter and do not count toward
                // RowsProcessed.
                string match = filter.FirstOrDefault(l => row.GetTrimmedPhrase(l.Split('=')[0].Trim()) == l.Substring(l.IndexOf('=') + 1).Trim());
                if (match != null)
                {
                    Raise(errlevel.info, "Filter", $"Row {row.Guid} left out by '{match}'");
                    continue;
                }

                foreach (AdapterBase adapter in m_Adapters) adapter.Take(row);

                // V400 forwards Guid;type;value and Eps forwards Guid;value, after the adapters,
                // so Value includes their results.
                if (FileForward == FHFileForward.V400) WriteResult(row.Guid, (int)row.Type, row.Value);
                if (FileForward == FHFileForward.Eps) WriteResult(row.Guid, row.Value);

                processed.Add(row);
                notify.Value = ++RowsProcessed;
                // Percent of all definition rows, e.g. 3 of 12 gives 25; skipped rows make it end
                // below 100. The division runs only inside the loop, so an empty table never
                // divides by zero.
                notify.Indicator[0] = 100.0 * RowsProcessed / RowsTotal;
                AfterRowProceeded?.Invoke(this, row);

                FHFitterFinishEventArgs finish = new FHFitterFinishEventArgs();
                // A Finish handler can stop the run after any row by setting Abort; the adapters
                // are still closed below.
                Finish?.Invoke(this, finish);
                if (finish.Abort)
                {
                    Raise(errlevel.abort, "Abort", "Batch aborted");
                    break;
                }
            }

            foreach (AdapterBase adapter in m_Adapters) adapter.Close();

            // Only trace level 3 writes the trace: a header of all column names, then one line per
            // processed row with its trimmed column values joined by ;.
            if (m_TraceLevel == 3)
            {
                string tracefile = writefilename + AppWork.TableNames[1];
                string[] columns = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
                File.WriteAllLines(tracefile, processed.Select(row => String.Join(CSVConst.Delimiter, columns.Select(row.GetTrimmedPhrase))).Prepend(String.Join(CSVConst.Delimiter, columns)));
                Raise(new FHMessageEventArgs { Type = FHMessageType.TraceWrite, Source = Projekt, CodeText = tracefile });
            }

            // Guid.Empty stands for the first and last row when no row was processed.
            Raise(new FHMessageEventArgs { Type = FHMessageType.WriteTimeInterval, Source = Projekt, GuidValue = processed.FirstOrDefault()?.Guid ?? Guid.Empty, GuidValue2 = processed.LastOrDefault()?.Guid ?? Guid.Empty, CodeText = Duration.ToString() });
        }

        internal void WriteResult(params object[] values)
        {
            // Values are joined by ;, and a null value gives an empty field.
            m_Factory.Write(String.Join(CSVConst.Delimiter, values));
        }

        internal void Raise(errlevel level, string category, string message)
        {
            Raise(new FHMessageEventArgs { ErrorLevel = level, Category = category, Message = message, Source = Projekt });
        }

        /// <summary>
        /// Warnings are counted and turn the color Yellow unless it is already Red; aborts count as
        /// errors and always set Red; info leaves both unchanged. Needs Notify, which Execute sets
        /// first.
        /// </summary>
        private void Raise(FHMessageEventArgs e)
        {
            if (e.ErrorLevel == errlevel.warning)
            {
                Warnings++;
                if (Notify.Color != "Red") Notify.Color = "Yellow";
            }
            if (e.ErrorLevel == errlevel.abort)
            {
                Errors++;
                Notify.Color = "Red";
            }
            Message?.Invoke(this, e);
        }

        #endregion
    }
}
