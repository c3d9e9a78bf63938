/*
 * Gives every simulated sensor the same clock: one lazily created stopwatch whose elapsed time is
 * read in tenths of a millisecond, e.g. 2.5 ms as 25, and which reads 0 until started.
 */
using System.Diagnostics;

namespace SensorEvaluation.Communications.Simulation
{
    internal class TimeStampGenerator
    {
        private static TimeStampGenerator _instance;
        private TimeStampGenerator()
        {
            this._stopwatch = new Stopwatch();
        }

        private readonly Stopwatch _stopwatch;

        public static TimeStampGenerator Instance => _instance ?? (_instance = new TimeStampGenerator());

        public void Start()
        {
            this._stopwatch.Start();
        }
        public long TimeStamp => (long) (this._stopwatch.Elapsed.TotalMilliseconds * 10);
    }
}
