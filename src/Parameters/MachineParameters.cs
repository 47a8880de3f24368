using System.Collections.Generic;

namespace Parameters
{
    /// <summary>
    /// The parameters of a load frame, as kept in a machine file.
    /// </summary>
    public class MachineParameters
    {
        /// <summary>
        /// The jack sizes a machine file may name: capacity in lbf and area in square inches, each
        /// rated at the 5000 psi system maximum.
        /// </summary>
        public static readonly List<(string Size, double Capacity, double Area)> JackList = new List<(string Size, double Capacity, double Area)>
        {
            ("2in2", 10000, 2),
            ("5in2", 25000, 5),
            ("10in2", 50000, 10),
            ("20in2", 100000, 20),
        };

        public MachineParameters(string serialNum, double capacity, string displayUnits, string jackSize, double jackArea, double maxSysPress, double pumpSoftness, double plungerSoftness, double valveSoftness, double valveBurstSoftness, double maxPumpSpeed)
        {
            SerialNum = serialNum;
            Capacity = capacity;
            DisplayUnits = displayUnits;
            JackSize = jackSize;
            JackArea = jackArea;
            MaxSysPress = maxSysPress;
            PumpSoftness = pumpSoftness;
            PlungerSoftness = plungerSoftness;
            ValveSoftness = valveSoftness;
            ValveBurstSoftness = valveBurstSoftness;
            MaxPumpSpeed = maxPumpSpeed;
        }

        public string SerialNum { get; }

        /// <summary>
        /// Capacity in lbf.
        /// </summary>
        public double Capacity { get; }

        public string DisplayUnits { get; }

        public string JackSize { get; }

        /// <summary>
        /// Jack area in square inches.
        /// </summary>
        public double JackArea { get; }

        /// <summary>
        /// Maximum system pressure in psi.
        /// </summary>
        public double MaxSysPress { get; set; }

        /// <summary>
        /// Pump run (full speed seconds) per psi at zero pressure.
        /// </summary>
        public double PumpSoftness { get; }

        /// <summary>
        /// Plunger travel (steps) per psi at zero pressure.
        /// </summary>
        public double PlungerSoftness { get; }

        /// <summary>
        /// Slow-drain valve opening (seconds times psi) per psi at zero pressure.
        /// </summary>
        public double ValveSoftness { get; }

        /// <summary>
        /// Slow-drain and dump valves opened together in a burst (seconds times psi) per psi at
        /// zero pressure.
        /// </summary>
        public double ValveBurstSoftness { get; }

        /// <summary>
        /// The fastest the pump may run, as a fraction of its full speed.
        /// </summary>
        public double MaxPumpSpeed { get; }
    }
}
