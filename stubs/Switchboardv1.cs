// Stand-in for the v1 hardware control board. No board is attached here: it is the
// DevelopmentSwitchboard's simulated machine, with the standard readings taken from the meters
// in the references collection handed to it.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Meters;
using Parameters;

namespace Switchboard
{
    /// <summary>
    /// The v1 control board, reading the references it is handed.
    /// </summary>
    public class Switchboardv1 : DevelopmentSwitchboard
    {
        private readonly ObservableCollection<(IMeters, LoadCellParameters)> references;

        public Switchboardv1(List<double> coeffs, double plungerRatio, double plungerRange, double pumpRatio, ref ObservableCollection<(IMeters, LoadCellParameters)> references, List<string> comPorts) : base(coeffs, comPorts)
        {
            this.references = references;
        }

        protected override IList<(IMeters, LoadCellParameters)> ReferenceMeters => references ?? new ObservableCollection<(IMeters, LoadCellParameters)>();
    }
}
