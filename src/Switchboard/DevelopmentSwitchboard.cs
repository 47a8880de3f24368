using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Meters;
using Parameters;
using UCMController;

namespace Switchboard
{
    /// <summary>
    /// A simulated connection which bypasses all hardware connections: a simulated machine whose
    /// pump, plunger and valves move oil into and out of the jack, read through a simulated
    /// 25000 lbf reference load cell. It advances by the time that passes between calls.
    /// </summary>
    public class DevelopmentSwitchboard : ISwitchboard
    {
        /// <summary>
        /// The simulated machine's plunger travel (steps) per psi at zero pressure.
        /// </summary>
        public const double SimulatedPlungerSoftness = 25;

        /// <summary>
        /// The simulated machine's pump run (full speed seconds) per psi at zero pressure.
        /// </summary>
        public const double SimulatedPumpSoftness = 0.0055;

        /// <summary>
        /// The simulated machine's slow-drain valve opening (seconds times psi) per psi at zero pressure.
        /// </summary>
        public const double SimulatedValveSoftness = 3;

        /// <summary>
        /// The simulated machine's slow-drain and dump valves opened together (seconds times psi)
        /// per psi at zero pressure.
        /// </summary>
        public const double SimulatedValveBurstSoftness = 0.6;

        /// <summary>
        /// The simulated loop pressure sensor's own calibration: psi = c0 + c1 * raw.
        /// </summary>
        private static readonly double[] SensorCoeffs = { -688, 0.385 };

        private const double IntegrationStep = 0.002;

        /// <summary>
        /// The simulated reference load cell.
        /// </summary>
        public static readonly LoadCellParameters SimulatedCell = new LoadCellParameters("Demo", "Demo", "lbf", new double[] { 2.76372E-05, 0.000162065, 7.69850376123699E-12, -3.22501880520301E-17, 0, 0 }, new double[] { -0.1703126, 6170.36000000001, -1.80721030810348, 0.0472818705141293, 0.0, 0.0 }, 25000);

        private static DevelopmentSwitchboard current;

        private readonly object simulationLock = new object();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly List<(IMeters, LoadCellParameters)> demoReference;
        private double lastAdvance = 0;
        private double pressure = 0;
        private double plungerPosition;
        private double plungerTarget;
        private double plungerSpeed = 0;
        private double pumpSpeed = 0;
        private bool slowDrainClosed = true;
        private bool dumpClosed = true;
        private double jackArea = MachineParameters.JackList[0].Area;
        private double upperLimitLbs = double.PositiveInfinity;

        public DevelopmentSwitchboard(List<double> pressureSensorCoeffs, List<string> comPorts)
        {
            PressureSensorCoeffs = pressureSensorCoeffs;
            Connections = comPorts;
            plungerPosition = plungerTarget = PlungRange / 4;
            demoReference = new List<(IMeters, LoadCellParameters)> { (new DummyMeter(), SimulatedCell) };
            current = this;
            GetCurrentTotalStandardReadingLbs();
        }

        /// <summary>
        /// The load, in lbf, that the latest simulated machine applies now.
        /// </summary>
        public static double SimulatedLoadLbs => current == null ? 0 : current.Advance() * current.jackArea;

        /// <summary>
        /// The references read for the standard readings, each with its cell.
        /// </summary>
        protected virtual IList<(IMeters, LoadCellParameters)> ReferenceMeters => demoReference;

        public List<(IMeters, double, LoadCellParameters)> CurrentStandardReadings { get; private set; }

        public List<(IMeters, double)> CurrentStandardReadingsLbs { get; private set; }

        public double CurrentTotalStandardReadingLbs { get; private set; }

        public double ReferenceCapacity => ReferenceMeters.Sum(x => x.Item2.Capacity);

        public List<double> ReferenceTares { get; set; } = new List<double>();

        public List<string> Connections { get; }

        public List<(MeterChannel, string)> UUTsForSwitchboardToRead { get; set; } = new List<(MeterChannel, string)>();

        public List<(MeterChannel, double)> CurrentReadingsForUUTsForSwitchboardToRead { get; private set; } = new List<(MeterChannel, double)>();

        public double PlungRange => 111000;

        public double PlungMaxSpeed => 5000;

        public double PlungPos
        {
            get { lock (simulationLock) { Advance(); return plungerPosition; } }
        }

        public bool PlungMoving
        {
            get { lock (simulationLock) { Advance(); return plungerPosition != plungerTarget; } }
        }

        public double PumpSpeed
        {
            get { return pumpSpeed; }
            set { lock (simulationLock) { Advance(); pumpSpeed = value; } }
        }

        public bool SysSlowDrainValveState
        {
            get { return slowDrainClosed; }
            set { lock (simulationLock) { Advance(); slowDrainClosed = value; } }
        }

        public bool DumpValveState
        {
            get { return dumpClosed; }
            set { lock (simulationLock) { Advance(); dumpClosed = value; } }
        }

        public bool TankLowLevelState => true;

        public double LoopPressure
        {
            get
            {
                double raw = (Advance() - SensorCoeffs[0]) / SensorCoeffs[1];
                return PressureSensorCoeffs[0] + PressureSensorCoeffs[1] * raw;
            }
        }

        public List<double> PressureSensorCoeffs { get; set; }

        public bool LightOn { get; set; }

        public bool LightFlashing { get; set; }

        public double GetCurrentTotalStandardReadingLbs()
        {
            var readings = ReferenceMeters.Select(x => (x.Item1, x.Item1.ReadNetValueAsync().Result[0], x.Item2)).ToList();
            CurrentStandardReadingsLbs = readings.Select((x, i) => (x.Item1, ParameterCalculations.ConvertToLbs(x.Item2, x.Item3) - ParameterCalculations.ConvertToLbs(i < ReferenceTares.Count ? ReferenceTares[i] : 0, x.Item3))).ToList();
            CurrentReadingsForUUTsForSwitchboardToRead = UUTsForSwitchboardToRead.Select(x => (x.Item1, x.Item1.ReadNetValueAsync().Result[0])).ToList();
            CurrentStandardReadings = readings;
            CurrentTotalStandardReadingLbs = CurrentStandardReadingsLbs.Sum(x => x.Item2);
            return CurrentTotalStandardReadingLbs;
        }

        public void SetLimitSwitchs(double upperLbs, double lowerLbs, double jackArea)
        {
            lock (simulationLock)
            {
                Advance();
                upperLimitLbs = upperLbs;
                this.jackArea = jackArea;
            }
        }

        /// <summary>
        /// The simulated reference has no run settings to change.
        /// </summary>
        public void SetReferenceMeterForRun()
        {
        }

        /// <summary>
        /// The simulated reference has no run settings to restore.
        /// </summary>
        public void RestoreReferenceMeterSettings()
        {
        }

        public void PlungMoveTo(double distance, double speed)
        {
            lock (simulationLock)
            {
                Advance();
                plungerTarget = Math.Max(0, Math.Min(PlungRange, plungerPosition + distance));
                plungerSpeed = Math.Min(Math.Abs(speed), PlungMaxSpeed);
            }
        }

        /// <summary>
        /// Brings the simulation up to now and returns the jack pressure, in psi.
        /// </summary>
        private double Advance()
        {
            lock (simulationLock)
            {
                double now = clock.Elapsed.TotalSeconds;
                for (; lastAdvance < now; lastAdvance += IntegrationStep)
                {
                    double step = Math.Min(IntegrationStep, now - lastAdvance);
                    double move = Math.Max(-plungerSpeed * step, Math.Min(plungerSpeed * step, plungerTarget - plungerPosition));
                    plungerPosition += move;
                    // flow through the valves grows with pressure; the dump valve adds to the slow drain
                    double drain = (slowDrainClosed ? 0 : 1 / SimulatedValveSoftness) + (dumpClosed ? 0 : 1 / SimulatedValveBurstSoftness - 1 / SimulatedValveSoftness);
                    // the volume change, in psi at zero pressure, turned into pressure at this pressure
                    double volume = move / SimulatedPlungerSoftness + pumpSpeed * step / SimulatedPumpSoftness - drain * step * pressure;
                    pressure = Math.Max(0, pressure + volume / SoftnessCalcs.GetControlDerivRatio(1, pressure));
                    if (pressure * jackArea > upperLimitLbs) pumpSpeed = 0;
                }
                lastAdvance = now;
                return pressure;
            }
        }

        public void Dispose()
        {
            PumpSpeed = 0;
        }
    }
}
