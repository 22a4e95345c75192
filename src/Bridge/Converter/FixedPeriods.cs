/*
 * Pairs a Period with a mode string; both are set once at construction and can only be read
 * through properties.
 */
using MideVio.Neo.Optimization.Variables;

namespace MideVio.Neo.Optimization.Bridge.Converter
{
    class FixedPeriods
    {
        private Period period;
        private string mode;
        public Period Period
        {
            get
            {
                return period;
            }
        }
        public string Mode
        {
            get
            {
                return mode;
            }
        }
        /// <summary>
        /// Both arguments are stored as given, with no null or value checks.
        /// </summary>
        public FixedPeriods(Period p, string mode)
        {
            this.period = p;
            this.mode = mode;
        }
    }
}
