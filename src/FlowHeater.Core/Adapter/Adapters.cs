/*
 * Adapters plug into FHFitter: Add sets their Fitter, then each one receives every unfiltered
 * definition row through Take, in the order the adapters were added, and Close once at the end of
 * Execute. AdapterFactory ties the fitter to an AdapterBatch, which reads the definition table,
 * creates and appends to the result file, and numbers loop rows per stream. AdapterSim combines
 * mix rows from the values of earlier rows, AdapterOper collects points and fits a straight line
 * on Close, and AdapterPrint writes one summary line per type. The same row object passes through
 * every adapter, so a value set by one adapter is seen by the next, and AdapterPrint needs
 * AdapterOper closed before it to report the fit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace FlowHeater.Core.Adapter
{
    // Ein Adapter sieht jede Zeile des Fitters und wird danach geschlossen
    public abstract class AdapterBase
    {
        internal FHFitter Fitter { get; set; }

        internal abstract void Take(AfterRowProceededEventArgs row);

        internal virtual void Close()
        {
        }

        /// <summary>
        /// Records the name in Notify.Operations once, via ToString so enum values give their
        /// names; repeated calls with the same name add nothing. Needs Fitter and Fitter.Notify
        /// set, as they are during Execute.
        /// </summary>
        protected void Worked(object name)
        {
            if (!Fitter.Notify.Operations.Contains(name.ToString())) Fitter.Notify.Operations.Add(name.ToString());
        }
    }

    #region AdapterBatch and AdapterFactory

    // Ein- und Ausgabe des Batch
    public class AdapterBatch
    {
        private readonly string m_ReadFilename;

        private readonly string m_ResultFile;

        /// <summary>
        /// Number of Normal rows seen so far for each STREAMNAME.
        /// </summary>
        private readonly Dictionary<string, int> m_Counts = new Dictionary<string, int>();

        /// <summary>
        /// Next loop number; Read resets it to Parameter.FirstLoop and each loop row increases it.
        /// </summary>
        private int m_Loop;

        public AdapterBatch(string readfilename, string resultfile)
        {
            m_ReadFilename = readfilename;
            m_ResultFile = resultfile;
        }

        public AdapterFactory Factory { get; set; }

        public DataTable InputClass { get; set; }

        public FHFitter Parameter { get; set; }

        public NotifyTaskStatus Notify { get; set; }

        // invalue oder outvalue
        public string Direction { get; set; }

        public string Projekt { get; set; }

        /// <summary>
        /// Reads the definition table and resets the progress total and the loop counter, so it
        /// must run before Take for a batch.
        /// </summary>
        internal DataTable Read()
        {
            InputClass = Parameter.DefinitionDb.ReadDefinition();
            Notify.ReadFile = m_ReadFilename;
            Notify.Total = InputClass.Rows.Count;
            m_Loop = Parameter.FirstLoop;
            return InputClass;
        }

        internal void Create()
        {
            // Overwrites any existing result file with just the header line; Write then appends
            // lines below it.
            File.WriteAllText(m_ResultFile, "NAME;VALUE" + Environment.NewLine);
        }

        internal void Write(string line)
        {
            File.AppendAllText(m_ResultFile, line + Environment.NewLine);
        }

        /// <summary>
        /// Normal rows only add to the count of their stream. Loop rows get the next loop number
        /// and, as Value and Count, the number of Normal rows of the same stream before them.
        /// Example: with FirstLoop 1, rows A Normal, A Normal, A ProcessingLoop give the loop row
        /// Loop 1 and Count 2; the next loop row of A gets Loop 2 and still Count 2 unless more
        /// Normal rows came between. A row without a STREAMNAME column counts under the empty name.
        /// </summary>
        internal void Take(AfterRowProceededEventArgs row)
        {
            string stream = row.GetTrimmedPhrase("STREAMNAME");
            m_Counts.TryGetValue(stream, out int count);
            if (row.Type == DefinitionType.Normal) m_Counts[stream] = count + 1;
            if (row.Type != DefinitionType.ProcessingLoop && row.Type != DefinitionType.ProcessingLoopIndex) return;

            row.Loop = m_Loop++;
            row.Value = row.Count = count;
            // Any Direction other than invalue or outvalue adds no limit entry; otherwise the
            // entry reads stream=bound, with the bound taken from the matching column.
            string bound = Direction == "invalue" ? "INVALUESBND" : Direction == "outvalue" ? "OUTVALUESBND" : null;
            if (bound != null) Notify.Problem.Limits.Add(stream + "=" + row.GetTrimmedPhrase(bound));
        }
    }

    // Verbindet einen AdapterBatch mit dem Fitter; der Batch dient als Ein- und Ausgabetyp
    public class AdapterFactory : AdapterBase
    {
        /// <summary>
        /// Links both ways so the batch can reach its factory; only the batch argument is kept.
        /// </summary>
        public AdapterFactory(AdapterBatch adapter, Type inputType, Type outputType)
        {
            Adapter = adapter;
            adapter.Factory = this;
        }

        internal AdapterBatch Adapter { get; }

        internal DataTable Read() => Adapter.Read();

        internal void Create() => Adapter.Create();

        internal void Write(string line) => Adapter.Write(line);

        internal override void Take(AfterRowProceededEventArgs row) => Adapter.Take(row);
    }

    #endregion

    #region AdapterSim

    // Mischzeilen: Mittel, naechste Zeile und Varianz der gemischten Werte
    public class AdapterSim : AdapterBase
    {
        private readonly tp m_Type;

        /// <summary>
        /// The last Value of each row this adapter has seen, keyed by Guid and including mix
        /// results, so a later mix can build on an earlier one.
        /// </summary>
        private readonly Dictionary<Guid, double> m_Values = new Dictionary<Guid, double>();

        public AdapterSim(tp type)
        {
            m_Type = type;
        }

        /// <summary>
        /// Only the Mix type parses the MIX column. Optmix and VarPrZ use the row.Mix list left by
        /// a Mix adapter added before them; without one they find no values and do nothing.
        /// </summary>
        internal override void Take(AfterRowProceededEventArgs row)
        {
            if (row.Type == DefinitionType.Mix)
            {
                if (m_Type == tp.Mix)
                {
                    // The MIX column holds comma-separated Guids; entries that do not parse are
                    // dropped, and only Guids of rows already seen stay in Mix, with a warning for
                    // each of the others. Example: "g1, x, g2" with only g1 seen yields
                    // MixGuidList g1, g2, Mix g1, and one warning for g2.
                    row.MixGuidList = row.GetTrimmedPhrase("MIX").Split(',').Select(s => Guid.TryParse(s.Trim(), out Guid g) ? g : Guid.Empty).Where(g => g != Guid.Empty).ToList();
                    row.Mix = row.MixGuidList.Where(m_Values.ContainsKey).ToList();
                    foreach (Guid g in row.MixGuidList.Except(row.Mix)) Fitter.Raise(errlevel.warning, "Mix", $"Row {g} of mix {row.Guid} is not processed");
                }

                double[] values = (row.Mix ?? new List<Guid>()).Select(g => m_Values[g]).ToArray();
                if (values.Length > 0)
                {
                    double mean = values.Average();
                    switch (m_Type)
                    {
                        case tp.Mix:
                            row.Value = mean;
                            row.MixTrace.Add($"Mix={mean}");
                            break;
                        case tp.Optmix:
                            // Reports the mixed row whose stored value is closest to the row's
                            // current Value, which is the mean when a Mix adapter ran first.
                            row.MixTrace.Add($"Optmix={row.Mix.OrderBy(g => Math.Abs(m_Values[g] - row.Value)).First()}");
                            break;
                        case tp.VarPrZ:
                            // Population variance, the mean squared deviation from the mean: for
                            // example, values 1 and 3 give mean 2 and variance 1.
                            row.MixTrace.Add($"VarPrZ={values.Average(v => (v - mean) * (v - mean))}");
                            break;
                    }
                    Worked(m_Type);
                }
            }
            // Stored for every row after any mix result is set, so rows later in the table can mix
            // it.
            m_Values[row.Guid] = row.Value;
        }
    }

    #endregion

    #region AdapterOper

    // Kleinste Quadrate y = a + b * x ueber die Datenpunkte
    public class AdapterOper : AdapterBase
    {
        private readonly cs m_Type;

        private readonly string m_LanguageIni;

        /// <summary>
        /// Points come from Normal rows only and are kept in the same order, so m_X[i] pairs with
        /// m_Y[i].
        /// </summary>
        private readonly List<double> m_X = new List<double>();

        private readonly List<double> m_Y = new List<double>();

        public AdapterOper(cs type, string languageIni)
        {
            m_Type = type;
            m_LanguageIni = languageIni;
        }

        internal override void Take(AfterRowProceededEventArgs row)
        {
            if (row.Type != DefinitionType.Normal) return;
            m_X.Add(row.X);
            m_Y.Add(row.Y);
        }

        /// <summary>
        /// Ordinary least squares: b is the sum of (x-mx)(y-my) over the sum of (x-mx)^2, a = my -
        /// b*mx, and R2 is one minus the residual square sum over the total square sum. Example:
        /// points (1,2), (2,4) and (3,6) give mx 2, my 4, b 4/2 = 2, a 0 and R2 1. With fewer than
        /// two coefficients nothing happens and Fit keeps its value.
        /// </summary>
        internal override void Close()
        {
            if (Fitter.Coefficients < 2) return;
            // Requiring at least two distinct x values keeps the denominator of b above zero.
            if (m_X.Distinct().Count() < 2)
            {
                Fitter.Raise(errlevel.warning, m_Type.ToString(), $"{m_X.Count} points, too few for a fit");
                return;
            }

            double mx = m_X.Average(), my = m_Y.Average();
            double sxy = m_X.Zip(m_Y, (x, y) => (x - mx) * (y - my)).Sum();
            double b = sxy / m_X.Sum(x => (x - mx) * (x - mx));
            double a = my - b * mx;
            // When all y are equal, both sums are zero and R2 comes out NaN.
            double r2 = 1 - m_X.Zip(m_Y, (x, y) => Math.Pow(y - a - b * x, 2)).Sum() / m_Y.Sum(y => (y - my) * (y - my));
            Fitter.Fit = new[] { a, b, r2 };

            // Looks in the language file for a line such as ols=... and uses the text after the
            // equals sign as a format, with {0} for a, {1} for b and {2} for R2; without the file
            // or the line, the built-in text is used.
            string line = File.Exists(m_LanguageIni) ? File.ReadLines(m_LanguageIni).FirstOrDefault(l => l.StartsWith(m_Type + "=")) : null;
            string text = line?.Substring(m_Type.ToString().Length + 1) ?? "y = {0} + {1} * x, R2 = {2}";
            Fitter.Raise(errlevel.info, m_Type.ToString(), String.Format(text, a, b, r2));
            Worked(m_Type);
        }
    }

    #endregion

    #region AdapterPrint

    // Beim Schliessen eine Ergebniszeile <tp>;<Werte>
    public class AdapterPrint : AdapterBase
    {
        private readonly tp m_Type;

        private readonly List<double> m_X = new List<double>();

        public AdapterPrint(tp type)
        {
            m_Type = type;
        }

        internal override void Take(AfterRowProceededEventArgs row)
        {
            if (row.Type == DefinitionType.Normal) m_X.Add(row.X);
        }

        /// <summary>
        /// Writes one result line through WriteResult: the type name, then the values. Output and
        /// Test read Fitter.Fit, which is null unless an AdapterOper closed earlier, and then give
        /// empty fields.
        /// </summary>
        internal override void Close()
        {
            double[] fit = Fitter.Fit;
            switch (m_Type)
            {
                case tp.Time: Fitter.WriteResult(m_Type, Fitter.Duration); break;
                case tp.Sys: Fitter.WriteResult(m_Type, Environment.OSVersion, Environment.Version); break;
                case tp.Sensor: Fitter.WriteResult(m_Type, m_X.Count); break;
                // DefaultIfEmpty makes both values 0 when no Normal row was seen, instead of
                // throwing.
                case tp.MinMaxTime: Fitter.WriteResult(m_Type, m_X.DefaultIfEmpty().Min(), m_X.DefaultIfEmpty().Max()); break;
                case tp.Error: Fitter.WriteResult(m_Type, Fitter.Warnings, Fitter.Errors); break;
                case tp.Output: Fitter.WriteResult(m_Type, fit?[0], fit?[1]); break;
                case tp.Test: Fitter.WriteResult(m_Type, fit?[2]); break;
                case tp.Env: Fitter.WriteResult(m_Type, Environment.MachineName, Environment.UserName); break;
                case tp.Mondata: Fitter.WriteResult(m_Type, Fitter.RowsProcessed, Fitter.RowsTotal); break;
            }
            Worked(m_Type);
        }
    }

    #endregion
}
