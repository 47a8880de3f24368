using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Attributes;

namespace Meters
{
    /// <summary>
    /// A gauge that a person reads: its reading is asked of the front end.
    /// </summary>
    [DoesNotUseComPort]
    public class ManualMeter : MeterBase, IMeters_UI_Reading
    {
        private Func<string, string, Task<double>> readingMethod;

        public ManualMeter(string connection) : base(connection, "Manual")
        {
        }

        public void Initialize(Func<string, string, Task<double>> readingMethod)
        {
            this.readingMethod = readingMethod;
        }

        /// <summary>
        /// A person zeroes the gauge, so there is nothing to tare here.
        /// </summary>
        public override void Tare()
        {
        }

        public override async Task<List<double>> ReadNetValueAsync(List<string> channels = null)
        {
            return new List<double> { await readingMethod(Name, SerialNumber) };
        }

        protected override double ReadGross(string channel)
        {
            return readingMethod(Name, SerialNumber).Result;
        }
    }
}
