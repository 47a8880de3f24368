// Stand-in for the Mantracourt T24 wireless base station and the one load transmitter it reads.
// No radio is attached here: the transmitter reads, in lbf, the load that the simulated machine
// (Switchboard.DevelopmentSwitchboard) applies.
using Attributes;
using Switchboard;

namespace Meters
{
    /// <summary>
    /// A wireless base station reading one transmitter, by its meter id and data tag.
    /// </summary>
    [SingleInstanceMeter]
    public class Mantracourt_T24_BSU : MeterBase
    {
        public Mantracourt_T24_BSU(int meterId, int dataTag) : base("T24 tag " + dataTag, "T24-" + meterId)
        {
        }

        protected override double ReadGross(string channel)
        {
            return DevelopmentSwitchboard.SimulatedLoadLbs;
        }
    }
}
