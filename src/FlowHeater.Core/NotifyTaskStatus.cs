/*
 * Progress state of one batch run, shared between the fitter, which updates counts, percentages,
 * color, limits and performed operations, and whatever displays them.
 */
using System.Collections.Generic;

namespace FlowHeater.Core
{
    public class NotifyTaskStatus
    {
        public class ProblemList
        {
            public List<string> Limits { get; } = new List<string>();
        }

        #region Properties

        public string ReadFile { get; set; } = "";

        // Zeilen verarbeitet / Zeilen der Definition
        public int Value { get; set; }

        public int Total { get; set; }

        // [0] Prozent der Zeilen, [1] 100 am Ende
        public double[] Indicator { get; } = new double[2];

        public ProblemList Problem { get; } = new ProblemList();

        public List<string> Operations { get; } = new List<string>();

        public string Color { get; set; } = "";

        #endregion

        #region Methods

        public void Clear()
        {
            // Start sets Color to Green, and then it is blanked again, so after Clear the color is
            // empty.
            Start();
            ReadFile = "";
            Color = "";
            Problem.Limits.Clear();
            Operations.Clear();
        }

        public void Start()
        {
            Value = Total = 0;
            Indicator[0] = Indicator[1] = 0;
            Color = "Green";
        }

        public void Stop()
        {
            // Only the second indicator is set; Indicator[0] keeps the last row percentage.
            Indicator[1] = 100;
        }

        #endregion
    }
}
