// Stand-in for the v2 hardware control board. No board is attached here: it is the
// DevelopmentSwitchboard's simulated machine, with the standard readings taken from the meters
// in the references collection handed to it.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Meters;
using Parameters;

namespace Switchboard
{
    /// <summary>
    /// The v2 control board, reading the references it is handed.
    /// </summary>
    public class Switchboardv2 : Switchboardv1
    {
        public Switchboardv2(List<double> coeffs, double[,] pumpMinSpeedMap, double plungerRatio, double plungerRange, double pumpRatio, ref ObservableCollection<(IMeters, LoadCellParameters)> references, List<string> comPorts) : base(coeffs, plungerRatio, plungerRange, pumpRatio, ref references, comPorts)
        {
        }
    }
}
