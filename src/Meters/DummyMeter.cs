using System;
using Attributes;
using Parameters;
using Switchboard;

namespace Meters
{
    /// <summary>
    /// The demonstration meter: a simulated load cell bridge that reads, in mV/V, the load that
    /// the DevelopmentSwitchboard's simulated machine applies, through the simulated cell.
    /// </summary>
    [DoesNotUseComPort]
    public class DummyMeter : MeterBase
    {
        private readonly Random noise = new Random();

        public DummyMeter() : this("")
        {
        }

        public DummyMeter(string connection) : base(connection, "Demo")
        {
        }

        protected override double ReadGross(string channel)
        {
            return ParameterCalculations.ConvertToMVV(DevelopmentSwitchboard.SimulatedLoadLbs, DevelopmentSwitchboard.SimulatedCell) + (noise.NextDouble() - 0.5) * 2e-6;
        }
    }
}
