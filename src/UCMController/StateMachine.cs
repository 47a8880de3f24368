using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GeneralEventArg;
using Parameters;
using Switchboard;

namespace UCMController
{
    /// <summary>
    /// The control loop: scans the board about every 100 ms and, while controlling, drives the
    /// pump, plunger and valves toward the set point.
    /// </summary>
    public class StateMachine : IDisposable
    {
        public enum SoftnessTypes
        {
            Plunger,
            Pump,
            Valve,
            ValveBurst
        }

        public enum AutomateState
        {
            InAutomaticState,
            InManualState
        }

        public record LookbackData(DateTime TimeStamp, double JackPressure, double JackPressureDeriv, double LoopPressure);

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private static readonly TimeSpan ScanPeriod = TimeSpan.FromMilliseconds(100);

        /// <summary>
        /// The smallest pressure change, in psi, that a softness is measured from.
        /// </summary>
        private const double MinimumMeasuredChange = 0.5;

        /// <summary>
        /// The most the valves let down in a scan, as a fraction of capacity pressure, so that
        /// the loop pressure, read a little later than the jack pressure, stays close to it.
        /// </summary>
        private const double MaxValveDropFraction = 0.006;

        private readonly ISwitchboard board;
        private readonly TimeSpan lookbackTime;
        private readonly double[,] plungerMaxSpeedMap;
        private readonly double[,] pumpMinSpeedMap;
        private readonly double plungerGainPToGainIRatio;
        private readonly double plungerLowPressureGainIMultiplier;
        private readonly double plungerDifficultPressure;
        private readonly double plungerMinControlPressure;
        private readonly double plungerLowPressureDrawbackMoveBackRatio;
        private readonly double[] plungerLowPressureMoveMultiplier;
        private readonly double plungerDescendingGainIMultiplier;
        private readonly double plungerTensionGainMultiplier;
        private readonly double plungerLowPressureControlError;
        private readonly double plungerMinIntegralEngagementRange;
        private readonly double plungerMaxIntegralEngagementRange;
        private readonly double plungerMinControlError;
        private readonly Dictionary<SoftnessTypes, List<double>> measuredSoftness = new Dictionary<SoftnessTypes, List<double>>();
        private readonly Dictionary<SoftnessTypes, double> actuation = new Dictionary<SoftnessTypes, double>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private MachineParameters machine;
        private double referenceCapacity;
        private object scanRun;
        private bool compression = true;
        private DateTime stepStart = DateTime.Now;
        private double integral = 0;
        private double pumpStarted;
        private double lastActuationTime;
        private (double Pressure, double PlungerPosition)? lastScan;

        public StateMachine(MachineParameters machine, ISwitchboard board, string configurationVersion, TimeSpan lookbackTime, double[,] plungerMaxSpeedMap, double[,] pumpMinSpeedMap, double settleRangeFraction, int pumpMinOnTimeMs, double overshootTampdown, double plungerGainPToGainIRatio, double plungerLowPressureGainIMultiplier, double plungerDifficultPressure, double plungerMinControlPressure, double plungerLowPressureDrawbackMoveBackRatio, double[] plungerLowPressureMoveMultiplier, double plungerDescendingGainIMultiplier, double plungerTensionGainMultiplier, double plungerLowPressureControlError, double plungerMinIntegralEngagementRange, double plungerMaxIntegralEngagementRange, double plungerMinControlError)
        {
            this.machine = machine;
            this.board = board;
            this.lookbackTime = lookbackTime;
            this.plungerMaxSpeedMap = plungerMaxSpeedMap;
            this.pumpMinSpeedMap = pumpMinSpeedMap;
            SettleRangeFraction = settleRangeFraction;
            PumpMinRunTime = TimeSpan.FromMilliseconds(pumpMinOnTimeMs);
            OvershootTampdown = overshootTampdown;
            this.plungerGainPToGainIRatio = plungerGainPToGainIRatio;
            this.plungerLowPressureGainIMultiplier = plungerLowPressureGainIMultiplier;
            this.plungerDifficultPressure = plungerDifficultPressure;
            this.plungerMinControlPressure = plungerMinControlPressure;
            this.plungerLowPressureDrawbackMoveBackRatio = plungerLowPressureDrawbackMoveBackRatio;
            this.plungerLowPressureMoveMultiplier = plungerLowPressureMoveMultiplier;
            this.plungerDescendingGainIMultiplier = plungerDescendingGainIMultiplier;
            this.plungerTensionGainMultiplier = plungerTensionGainMultiplier;
            this.plungerLowPressureControlError = plungerLowPressureControlError;
            this.plungerMinIntegralEngagementRange = plungerMinIntegralEngagementRange;
            this.plungerMaxIntegralEngagementRange = plungerMaxIntegralEngagementRange;
            this.plungerMinControlError = plungerMinControlError;
            foreach (SoftnessTypes type in Enum.GetValues(typeof(SoftnessTypes))) actuation[type] = 0;
            UpdateReferenceCell();
        }

        public event EventHandler NewDataAvailable;
        public event EventHandler ReferenceBeingRead;
        public event EventHandler<GeneralEventArgs> FatalError;

        /// <summary>
        /// The board the loop drives.
        /// </summary>
        public ISwitchboard Switchboard => board;

        public ConcurrentQueue<LookbackData> LookbackDataQueue { get; } = new ConcurrentQueue<LookbackData>();

        /// <summary>
        /// Jack pressure, in psi, from the standard load.
        /// </summary>
        public double JackPress { get; private set; }

        /// <summary>
        /// Loop pressure, in psi, from the loop pressure sensor.
        /// </summary>
        public double LoopPress { get; private set; }

        public DateTime CurrentScanTime { get; private set; } = DateTime.Now;

        /// <summary>
        /// The set point, in psi.
        /// </summary>
        public double SetPoint { get; private set; }

        public double LastSetPoint { get; private set; }

        public bool Ascending { get; private set; }

        public TimeSpan StepTime => CurrentScanTime - stepStart;

        /// <summary>
        /// The largest excursion past the set point in this step, in % of the smaller of machine and reference capacity.
        /// </summary>
        public double Overshoot { get; private set; }

        /// <summary>
        /// The jack has taken up load.
        /// </summary>
        public bool Contact => JackPress > SettleBand;

        public bool SystemSettled => Math.Abs(JackPress - SetPoint) <= SettleBand;

        public bool ReadingPossible => SettleRangeReadingFraction == 0 || Math.Abs(LookbackDataQueue.LastOrDefault()?.JackPressureDeriv ?? 0) <= SettleRangeReadingFraction * CapacityPressure;

        /// <summary>
        /// Where the plunger resets to before the next rise, as a fraction of its range.
        /// </summary>
        public double RetractToPos { get; set; } = 0.125;

        public bool ResettingPlung { get; private set; }

        public double SettleRangeFraction { get; set; }

        public double SettleRangeReadingFraction { get; set; }

        public TimeSpan PumpMinRunTime { get; set; }

        public double OvershootTampdown { get; set; }

        public bool Controlling { get; set; }

        public AutomateState CurrentAutomateState { get; private set; } = AutomateState.InAutomaticState;

        private double JackArea => machine?.JackArea ?? 0;

        private double CapacityPressure => machine == null ? 0 : machine.Capacity / machine.JackArea;

        private double SettleBand => SettleRangeFraction * CapacityPressure;

        /// <summary>
        /// Starts the scan if it is not running.
        /// </summary>
        public void Start()
        {
            if (scanRun != null) return;
            var run = scanRun = new object();
            _ = Task.Run(() => ScanLoopAsync(run));
        }

        public bool GetMovingStatus()
        {
            return board.PlungMoving;
        }

        public void UpdateSetPoint(double lbs, bool compression)
        {
            this.compression = compression;
            LastSetPoint = SetPoint;
            SetPoint = JackArea == 0 ? 0 : lbs / JackArea;
            Ascending = SetPoint > LastSetPoint;
            stepStart = DateTime.Now;
            Overshoot = 0;
            integral = 0;
        }

        /// <summary>
        /// Lets the load down, in automatic control, waits until the system has been settled at
        /// zero for the lookback time, then stops controlling and the scan.
        /// </summary>
        public async Task StopLoopAsync()
        {
            if (!Controlling) return;
            DisengageManualControl();
            UpdateSetPoint(0, compression);
            var settledSince = DateTime.Now;
            while (DateTime.Now - settledSince < lookbackTime)
            {
                await Task.Delay(ScanPeriod);
                if (!SystemSettled) settledSince = DateTime.Now;
            }
            Controlling = false;
            scanRun = null;
        }

        /// <summary>
        /// Stops the pump and opens the valves now.
        /// </summary>
        public void RemoveLoad(bool stopControlling)
        {
            SetActuators(0, false, false);
            if (stopControlling) Controlling = false;
        }

        public void EngageManualControl()
        {
            CurrentAutomateState = AutomateState.InManualState;
            SetActuators(0, true, true);
        }

        public void DisengageManualControl()
        {
            CurrentAutomateState = AutomateState.InAutomaticState;
        }

        public void FlashLight()
        {
            board.LightFlashing = true;
        }

        public void TurnLightOn()
        {
            board.LightFlashing = false;
            board.LightOn = true;
        }

        public void TurnLightOff()
        {
            board.LightFlashing = false;
            board.LightOn = false;
        }

        public void UpdatedMachineParameters(MachineParameters machine)
        {
            this.machine = machine;
        }

        /// <summary>
        /// Takes the reference capacity from the board.
        /// </summary>
        public void UpdateReferenceCell()
        {
            referenceCapacity = board.ReferenceCapacity;
        }

        /// <summary>
        /// Forgets the softnesses measured, going back to the machine's values.
        /// </summary>
        public void NewInstrument(MachineParameters machine)
        {
            this.machine = machine;
            measuredSoftness.Clear();
        }

        /// <summary>
        /// The softness measured from the board's responses while controlling.
        /// </summary>
        /// <exception cref="ApplicationException">None measured yet</exception>
        public double GetSoftness(SoftnessTypes type)
        {
            if (!measuredSoftness.TryGetValue(type, out var samples)) throw new ApplicationException("Softness not measured");
            return samples.Average();
        }

        /// <summary>
        /// New loop pressure sensor coefficients (c0, c1) that read 0 at the zero reading and the
        /// second pressure at the second reading; applied to the board and returned.
        /// </summary>
        public List<double> UpdatePressureSensorCalibration(double zeroReading, double secondPressure, double secondReading)
        {
            var coeffs = board.PressureSensorCoeffs;
            double zeroRaw = (zeroReading - coeffs[0]) / coeffs[1];
            double secondRaw = (secondReading - coeffs[0]) / coeffs[1];
            double slope = secondPressure / (secondRaw - zeroRaw);
            board.PressureSensorCoeffs = new List<double> { -slope * zeroRaw, slope };
            return board.PressureSensorCoeffs;
        }

        private async Task ScanLoopAsync(object run)
        {
            while (scanRun == run)
            {
                try
                {
                    Scan();
                }
                catch (Exception e)
                {
                    Logger.Trace("Scan failed: " + e);
                    if (Controlling)
                    {
                        FatalError?.Invoke(this, new GeneralEventArgs("Controller failure: " + e.Message, 0));
                    }
                }
                await Task.Delay(ScanPeriod);
            }
        }

        private void Scan()
        {
            double load = board.GetCurrentTotalStandardReadingLbs();
            double now = clock.Elapsed.TotalSeconds;
            CurrentScanTime = DateTime.Now;
            ReferenceBeingRead?.Invoke(this, EventArgs.Empty);
            JackPress = JackArea == 0 ? 0 : load / JackArea;
            LoopPress = board.LoopPressure;
            var sample = new LookbackData(CurrentScanTime, JackPress, 0, LoopPress);
            LookbackDataQueue.Enqueue(sample with { JackPressureDeriv = Slope(LookbackDataQueue.Where(x => CurrentScanTime - x.TimeStamp <= lookbackTime).Append(sample).ToList()) });
            while (LookbackDataQueue.TryPeek(out var oldest) && CurrentScanTime - oldest.TimeStamp > lookbackTime) LookbackDataQueue.TryDequeue(out _);
            if (Controlling && machine != null)
            {
                double pastSetPoint = (Ascending ? JackPress - SetPoint : SetPoint - JackPress) * JackArea;
                Overshoot = Math.Max(Overshoot, 100 * pastSetPoint / Math.Min(machine.Capacity, referenceCapacity));
            }
            MeasureSoftness(now);
            if (Controlling && CurrentAutomateState != AutomateState.InManualState && machine != null) Control(now);
            NewDataAvailable?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The rate of change of jack pressure over the samples, in psi per second, by least squares.
        /// </summary>
        private static double Slope(List<LookbackData> samples)
        {
            if (samples.Count < 2) return 0;
            double meanTime = samples.Average(x => (x.TimeStamp - samples[0].TimeStamp).TotalSeconds);
            double meanPressure = samples.Average(x => x.JackPressure);
            double covariance = samples.Sum(x => ((x.TimeStamp - samples[0].TimeStamp).TotalSeconds - meanTime) * (x.JackPressure - meanPressure));
            double variance = samples.Sum(x => Math.Pow((x.TimeStamp - samples[0].TimeStamp).TotalSeconds - meanTime, 2));
            return variance == 0 ? 0 : covariance / variance;
        }

        private void Control(double now)
        {
            double target = Math.Min(SetPoint, machine.MaxSysPress);
            double error = target - JackPress;
            double scan = ScanPeriod.TotalSeconds;
            ResettingPlung = false;
            if (target <= 0)
            {
                // unload: pump off, valves open, plunger back to where the next rise starts from
                SetActuators(0, false, false);
                double retractTo = RetractToPos * board.PlungRange;
                ResettingPlung = board.PlungMoving || Math.Abs(board.PlungPos - retractTo) > 1;
                if (ResettingPlung) board.PlungMoveTo(retractTo - board.PlungPos, board.PlungMaxSpeed);
                return;
            }
            double plungerRatio = JackPress < plungerMinControlPressure
                ? plungerLowPressureMoveMultiplier.Select((x, i) => x * Math.Pow(JackPress, i)).Sum() * board.PlungRange
                : SoftnessCalcs.GetControlDerivRatio(Softness(SoftnessTypes.Plunger), JackPress);
            // the pump is planned at the target's (stiffer) pressure, so that it falls short rather than overshoots
            double pumpRatePerSpeed = 1 / SoftnessCalcs.GetControlDerivRatio(Softness(SoftnessTypes.Pump), target);
            double pumpMinSpeed = Interpolate(pumpMinSpeedMap, JackPress);
            double pumpHorizon = PumpMinRunTime.TotalSeconds * OvershootTampdown;
            double plungerReachUp = (board.PlungRange - board.PlungPos) / plungerRatio;
            if (board.PumpSpeed > 0)
            {
                // once on, the pump runs its minimum time unless the set point is passed
                bool minimumRun = now - pumpStarted < PumpMinRunTime.TotalSeconds;
                if (error <= 0 || (!minimumRun && error <= pumpMinSpeed * pumpRatePerSpeed * pumpHorizon && error <= plungerReachUp)) SetActuators(0, true, true);
                else if (!minimumRun) SetActuators(PumpSpeedFor(error, pumpRatePerSpeed, pumpMinSpeed, pumpHorizon), true, true);
                return;
            }
            if (error > pumpMinSpeed * pumpRatePerSpeed * pumpHorizon || error > plungerReachUp)
            {
                pumpStarted = now;
                // the plunger holds where it is while the pump runs
                board.PlungMoveTo(0, board.PlungMaxSpeed);
                SetActuators(PumpSpeedFor(error, pumpRatePerSpeed, pumpMinSpeed, pumpHorizon), true, true);
                return;
            }
            // larger drops go through the valves, bursts of both for the largest, a timed opening a
            // scan; the plunger takes the rest
            double valveDrop = MaxValveDropFraction * CapacityPressure;
            if (-error > 2 * valveDrop)
            {
                OpenValves(Math.Min(-error / 2, valveDrop), -error > 4 * valveDrop ? SoftnessTypes.ValveBurst : SoftnessTypes.Valve, scan);
                return;
            }
            SetActuators(0, true, true);
            MovePlunger(error, plungerRatio, scan);
        }

        /// <summary>
        /// Opens the slow-drain valve, with the dump valve for a burst, for as long as the drop
        /// needs, at most a scan.
        /// </summary>
        private void OpenValves(double drop, SoftnessTypes valve, double scan)
        {
            double time = Math.Min(scan, drop * SoftnessCalcs.GetControlDerivRatio(Softness(valve), JackPress) / JackPress);
            SetActuators(0, false, valve == SoftnessTypes.Valve);
            Thread.Sleep(TimeSpan.FromSeconds(time));
            SetActuators(0, true, true);
        }

        /// <summary>
        /// The pump speed that would add the error over the pump's horizon, within its minimum
        /// speed and the machine's maximum.
        /// </summary>
        private double PumpSpeedFor(double error, double pumpRatePerSpeed, double pumpMinSpeed, double pumpHorizon)
        {
            return Math.Max(pumpMinSpeed, Math.Min(machine.MaxPumpSpeed, error / (pumpRatePerSpeed * pumpHorizon)));
        }

        private void MovePlunger(double error, double plungerRatio, double scan)
        {
            bool lowPressure = SetPoint < plungerMinControlPressure;
            double deadband = lowPressure ? plungerLowPressureControlError : plungerMinControlError * CapacityPressure;
            if (Math.Abs(error) < deadband) return;
            double gainP = compression ? 1 : plungerTensionGainMultiplier;
            double gainI = gainP * plungerGainPToGainIRatio * (JackPress < plungerDifficultPressure ? plungerLowPressureGainIMultiplier : 1) * (Ascending ? 1 : plungerDescendingGainIMultiplier);
            if (Math.Abs(error) >= plungerMinIntegralEngagementRange * CapacityPressure && Math.Abs(error) <= plungerMaxIntegralEngagementRange * CapacityPressure) integral += error * scan;
            double move = (gainP * error + gainI * integral) * plungerRatio;
            if (move < 0 && lowPressure) move *= 1 - plungerLowPressureDrawbackMoveBackRatio;
            double speed = Interpolate(plungerMaxSpeedMap, JackPress) * board.PlungRange;
            move = Math.Max(-speed * scan, Math.Min(speed * scan, move));
            board.PlungMoveTo(move, speed);
        }

        private double Softness(SoftnessTypes type)
        {
            if (measuredSoftness.ContainsKey(type)) return GetSoftness(type);
            return type switch
            {
                SoftnessTypes.Plunger => machine.PlungerSoftness,
                SoftnessTypes.Pump => machine.PumpSoftness,
                SoftnessTypes.Valve => machine.ValveSoftness,
                _ => machine.ValveBurstSoftness,
            };
        }

        /// <summary>
        /// Sets the pump and valves, adding up what each has done since the last scan.
        /// </summary>
        private void SetActuators(double pumpSpeed, bool slowDrainClosed, bool dumpClosed)
        {
            AddActuation(clock.Elapsed.TotalSeconds);
            board.PumpSpeed = pumpSpeed;
            board.SysSlowDrainValveState = slowDrainClosed;
            board.DumpValveState = dumpClosed;
        }

        private void AddActuation(double now)
        {
            double time = now - lastActuationTime;
            actuation[SoftnessTypes.Pump] += board.PumpSpeed * time;
            bool slowDrainOpen = !board.SysSlowDrainValveState;
            actuation[SoftnessTypes.Valve] += slowDrainOpen && board.DumpValveState ? time : 0;
            actuation[SoftnessTypes.ValveBurst] += slowDrainOpen && !board.DumpValveState ? time : 0;
            lastActuationTime = now;
        }

        /// <summary>
        /// Measures a softness from the pressure change since the last scan, where only one of
        /// the pump, plunger and valves acted over it.
        /// </summary>
        private void MeasureSoftness(double now)
        {
            AddActuation(now);
            double position = board.PlungPos;
            actuation[SoftnessTypes.Plunger] = lastScan == null ? 0 : position - lastScan.Value.PlungerPosition;
            var acted = actuation.Where(x => x.Value != 0).ToList();
            if (Controlling && lastScan != null && acted.Count == 1 && Math.Min(JackPress, lastScan.Value.Pressure) > plungerMinControlPressure)
            {
                double change = JackPress - lastScan.Value.Pressure;
                double pressure = (JackPress + lastScan.Value.Pressure) / 2;
                // valve flow grows with pressure, so their opening times count at the mean pressure
                double acting = acted[0].Key == SoftnessTypes.Valve || acted[0].Key == SoftnessTypes.ValveBurst ? acted[0].Value * pressure : acted[0].Value;
                double sample = acting / (Math.Abs(change) * SoftnessCalcs.GetControlDerivRatio(1, pressure));
                if (Math.Abs(change) > MinimumMeasuredChange)
                {
                    if (!measuredSoftness.ContainsKey(acted[0].Key)) measuredSoftness[acted[0].Key] = new List<double>();
                    measuredSoftness[acted[0].Key].Add(Math.Abs(sample));
                }
            }
            foreach (var type in actuation.Keys.ToList()) actuation[type] = 0;
            lastScan = (JackPress, position);
        }

        /// <summary>
        /// A map's value at a pressure, by linear interpolation between its rows (pressure, value).
        /// </summary>
        private static double Interpolate(double[,] map, double pressure)
        {
            int rows = map.GetLength(0);
            if (pressure <= map[0, 0]) return map[0, 1];
            for (int i = 1; i < rows; i++)
            {
                if (pressure <= map[i, 0]) return map[i - 1, 1] + (map[i, 1] - map[i - 1, 1]) * (pressure - map[i - 1, 0]) / (map[i, 0] - map[i - 1, 0]);
            }
            return map[rows - 1, 1];
        }

        public void Dispose()
        {
            scanRun = null;
            Controlling = false;
        }
    }
}
