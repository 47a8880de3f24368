using System;
using System.Collections.Generic;
using Meters;
using Parameters;

namespace Switchboard
{
    /// <summary>
    /// The machine's control board (pump, plunger stepper, valves, light, loop pressure sensor,
    /// tank level switch and limit switches) and the reference meters it reads.
    /// </summary>
    public interface ISwitchboard : IDisposable
    {
        /// <summary>
        /// The last reading of each reference, in mV/V, with its cell.
        /// </summary>
        List<(IMeters, double, LoadCellParameters)> CurrentStandardReadings { get; }

        /// <summary>
        /// The last reading of each reference, in lbf relative to its tare.
        /// </summary>
        List<(IMeters, double)> CurrentStandardReadingsLbs { get; }

        /// <summary>
        /// The sum of the references' last readings, in lbf.
        /// </summary>
        double CurrentTotalStandardReadingLbs { get; }

        /// <summary>
        /// Reads the references now and returns their total, in lbf.
        /// </summary>
        double GetCurrentTotalStandardReadingLbs();

        /// <summary>
        /// The sum of the references' capacities, in lbf.
        /// </summary>
        double ReferenceCapacity { get; }

        /// <summary>
        /// The reference readings, in mV/V, that lbf readings are relative to.
        /// </summary>
        List<double> ReferenceTares { get; set; }

        /// <summary>
        /// The ports in use.
        /// </summary>
        List<string> Connections { get; }

        /// <summary>
        /// UUT channels on a reference's own meter, read along with it.
        /// </summary>
        List<(MeterChannel, string)> UUTsForSwitchboardToRead { get; set; }

        List<(MeterChannel, double)> CurrentReadingsForUUTsForSwitchboardToRead { get; }

        /// <summary>
        /// Sets the limit switches that stop the pump, in lbf on a jack of the given area.
        /// </summary>
        void SetLimitSwitchs(double upperLbs, double lowerLbs, double jackArea);

        void SetReferenceMeterForRun();

        void RestoreReferenceMeterSettings();

        /// <summary>
        /// Moves the plunger by a distance in steps at a speed in steps per second.
        /// </summary>
        void PlungMoveTo(double distance, double speed);

        /// <summary>
        /// The plunger position, in steps from fully retracted.
        /// </summary>
        double PlungPos { get; }

        /// <summary>
        /// The plunger's travel, in steps.
        /// </summary>
        double PlungRange { get; }

        /// <summary>
        /// The plunger's fastest speed, in steps per second.
        /// </summary>
        double PlungMaxSpeed { get; }

        /// <summary>
        /// True while the plunger is moving.
        /// </summary>
        bool PlungMoving { get; }

        /// <summary>
        /// The pump speed, as a fraction of full speed.
        /// </summary>
        double PumpSpeed { get; set; }

        /// <summary>
        /// True while the slow-drain valve is closed.
        /// </summary>
        bool SysSlowDrainValveState { get; set; }

        /// <summary>
        /// True while the dump valve is closed.
        /// </summary>
        bool DumpValveState { get; set; }

        /// <summary>
        /// True while the oil level is fine.
        /// </summary>
        bool TankLowLevelState { get; }

        /// <summary>
        /// The loop pressure in psi, read through PressureSensorCoeffs.
        /// </summary>
        double LoopPressure { get; }

        /// <summary>
        /// The loop pressure sensor's coefficients: psi = c0 + c1 * raw.
        /// </summary>
        List<double> PressureSensorCoeffs { get; set; }

        bool LightOn { get; set; }

        bool LightFlashing { get; set; }
    }
}
