// Stand-in for the Fluke 8508A reference multimeter reading load cell bridges on its front and
// rear inputs. No meter is attached here: each input reads the load that the simulated machine
// (Switchboard.DevelopmentSwitchboard) applies, through a fixed bridge sensitivity.
using System;
using System.Collections.Generic;
using Switchboard;

namespace Meters
{
    /// <summary>
    /// A reference DMM on a load cell bridge, with front and rear inputs as two channels.
    /// </summary>
    public class Fluke_8508A : MeterBase
    {
        /// <summary>
        /// The simulated bridges' output, in mV/V per lbf.
        /// </summary>
        public const double BridgeSensitivity = 2.0 / 25000;

        /// <summary>
        /// The simulated bridges' excitation, in volts.
        /// </summary>
        public const double Excitation = 10;

        private readonly bool readmV;
        private readonly double divisor;
        private readonly Random noise = new Random();

        /// <summary>
        /// Opens the meter; with readmV it reports mV, else mV divided by the divisor.
        /// </summary>
        public Fluke_8508A(bool readmV, double divisor, string port) : base(port, "8508A-1")
        {
            this.readmV = readmV;
            this.divisor = divisor;
        }

        public override List<string> Channels { get; } = new List<string> { "Front", "Rear" };

        protected override double ReadGross(string channel)
        {
            double mV = (DevelopmentSwitchboard.SimulatedLoadLbs * BridgeSensitivity + (noise.NextDouble() - 0.5) * 2e-6) * Excitation;
            return readmV ? mV : mV / divisor;
        }
    }
}
