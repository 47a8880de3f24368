using System.Collections.ObjectModel;
using Helpers;
using System.Collections.Generic;
using Parameters;
using UCMController;
using Switchboard;
using GeneralEventArg;
using Meters;
using System;
using System.Diagnostics;
using CalibrationCalcs;
using System.Collections.Concurrent;
using Attributes;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace ProgramInt
{
    public class ProgramInterface
    {
        public enum RunState
        {
            Running,
            Ending,
            Complete,
            Cancelling,
            Cancelled
        }

        //-----------------------------------------------------------------------------------------------------------
        // Use this enum to tell the ProgramInterface what type of loading run to perform
        public enum RunType
        {
            Automated,
            Manual,
            Exercise,
            Tuning,
            TempTuning,
            PressureSensorCal
        }

        public record LookbackData(DateTime TimeStamp, double JackPress, double JackPressDeriv);

        public record UUTLookbackData(DateTime TimeStamp, double JackPress, double JackPressDeriv, List<(string, double)> UUTReadings);

        public record CalData(DateTime TimeStamp, double TargetLoadApplied, double ActualLoadApplied, List<(IMeters, double, LoadCellParameters)> referenceReadings, double HoldTime, double Reading, double MaxOvershoot, double StepTime);


        //-----------------------------------------------------------------------------------------------------------
        // bool used to stop silent overshoot shutdown requests once it has been triggered
        public bool OvershootShutdownRequestFlag = false;
        public RunType CurrentRunType;
        //-----------------------------------------------------------------------------------------------------------
        public string SupPassword;
        //-----------------------------------------------------------------------------------------------------------
        // bool to decide weather or not, when taking reading, to force the reading to wait for the instrument to reach the set point for reading
        private bool _ReachSetPointForReading;

        private bool UUTsBeingReadFlag = false;
        // this list is constantly updated throughout the run data reading time.
        // it stores the most recent reading from each UUT
        public List<(string, double)> CurrentUUTsReadings = new List<(string, double)>();
        public ConcurrentQueue<LookbackData> LookbackDataQueue = new ConcurrentQueue<LookbackData>();
        public Queue<(DateTime, double)> ReferenceFilterQueue = new();
        private bool _UseDefaultRefResolution;
        //-----------------------------------------------------------------------------------------------------------
        // boolian denoting a simulated connection which bypasses all hardware connections
        public bool Demo = false;

        //-----------------------------------------------------------------------------------------------------------
        private bool _UUTLoadCorrection;
        public double UutSafeOverload { get; set; } = 1.1;
        private bool _AutoTareUUTs;
        public double _AllowableOvershootFraction = 0;
        public int _NumberOfAverageReadings=0;
        public double _PressureBuildTimeoutSeconds = 0;
        public int _PumpMinOnTime = 0;
        public double _OvershootTampdown = 0;
        private bool PressureBuildWatchdogTimedout = false;
        public List<string> ReferenceDisplayFilterTimeList = new() { "0", "1", "2", "5" };
        public List<string> ReferenceZeroCorrectionList = new() { "Initial Zero", "Initial & Final Zero" };

        public readonly double SystemSafeOverload = 1.05;
        public readonly double safetyPointRatio = 0.1;
        public readonly TimeSpan MaxContactTime = new TimeSpan(0, 1, 0);

        private bool ExerciseSafetyPointHoldFlag = false;
        public ObservableCollection<(Meters.IMeters, LoadCellParameters)> References = new ObservableCollection<(Meters.IMeters, Parameters.LoadCellParameters)>();
        public Switchboard.ISwitchboard Switchboard;
        public ObservableCollection<(string name,Meters.IMeters meter, double UUTcapacity, string CapacityUnits, string ChannelID)> UUTs = new ObservableCollection<(string name,Meters.IMeters meter,double UUTcapacity, string UUTunits, string ChannelID)>();
        public ObservableCollection<Meters.IMeters> OpenMeters = new ObservableCollection<Meters.IMeters>();
        private UCMController.StateMachine Controller;
        private CancellationTokenSource cancelSequence = new CancellationTokenSource();

        private RunState _CurrentRunState = RunState.Complete;

    private int _CurrentExerciseRun = 0;

	//-----------------------------------------------------------------------------------------------------------
	public ConcurrentQueue<UUTLookbackData> SettledLookbackDataQueue = new ConcurrentQueue<UUTLookbackData>();

	public bool KillReferenceReadings = false;
	public ObservableCollection<ObservableCollection<(double? Readability, CalData InitialReading, ObservableCollection<CalData>, CalData FinalReading)>> CalDataListRaw = new ObservableCollection<ObservableCollection<(double? Readability, CalData InitialReading, ObservableCollection<CalData>, CalData FinalReading)>>();
        public List<List<List<CalData>>> CalDataListReferenceReadingsCorrected = new List<List<List<CalData>>>();
        public List<List<List<CalData>>> CalDataListReferenceAndUUTReadingsCorrected = new List<List<List<CalData>>>();
        public double PressureSensorCalZeroReading = double.NaN;
        public double PressureSensorCalSecondReading = double.NaN;
        public double PressureSensorCalSecondPressure = double.NaN;

        private Stopwatch testTimer = new Stopwatch();

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        //-----------------------------------------------------------------------------------------------------------
        public event EventHandler NewDataAvailable;
        public event EventHandler NewCalPointAvailable;
        public event EventHandler<GeneralEventArgs> FatalError;
        public event EventHandler<GeneralEventArgs> ShutdownRequest;
        public event EventHandler<GeneralEventArgs> ManualReadingNeeded;
        public event EventHandler<System.ComponentModel.PropertyChangedEventArgs> RunStateChanged;
        public event EventHandler<EventArgs> ExerciseRunComplete;
        public event EventHandler<EventArgs> ExerciseSafetyPoint;
        public static event EventHandler<EventArgs> UUTReadError;

        //-----------------------------------------------------------------------------------------------------------
        public List<(string, double)> StandardReadings => Switchboard.CurrentStandardReadings.Select(x => (x.Item1.SerialNumber, x.Item2)).ToList();
        public List<(string, double)> StandardLoads => Switchboard.CurrentStandardReadingsLbs.Select(x => (x.Item1.SerialNumber, x.Item2)).ToList();
        // the reference load, averaged over the selected display filter time
        public double StandardLoadsFiltered => ReferenceDisplayFilterTime == "0"
            ? StandardLoads.Select(x => x.Item2).Sum()
            : ReferenceFilterQueue.Count == 0
                ? StandardLoads.Select(x => x.Item2).Sum()
                : ReferenceFilterQueue.Select(x => x.Item2).Average();
        public double ReferenceCapacity => Switchboard.ReferenceCapacity;
        public double LoopPressure => Controller.LoopPress;
        public double JackPressure => Controller.JackPress;
        public double Overshoot => Controller.Overshoot;
        public double TotalSetPointLbs => Controller.SetPoint * Machine.JackArea;
        public Func<(int?, int?, bool)> GetT24MeterIdAndDataTag { private get; set; }
        public Func<(bool, double, bool)> GetFlukeSettingsAndDivisor { private get; set; }
        /// <summary>
        /// The total set point is divided evenly among the references. Each share is converted to
        /// mV/V with that reference's own parameters.
        /// </summary>
        public List<(string, double)> SetPointsMvv => References.Select(x => (x.Item1.SerialNumber, Parameters.ParameterCalculations.ConvertToMVV(TotalSetPointLbs / References.Count, x.Item2))).ToList();
        public DateTime CurrentTime => Controller.CurrentScanTime;
        public bool SystemSettled => Controller.SystemSettled;
        public bool ReadingPossible => Controller.ReadingPossible;
        public TimeSpan StepTime => Controller.StepTime;

        public RunState CurrentRunState
        {
            get { return _CurrentRunState; }
            set
            {
                _CurrentRunState = value;
                if (RunStateChanged != null) RunStateChanged(this, new System.ComponentModel.PropertyChangedEventArgs("CurrentRunState"));
            }
        }

        public int CurrentExerciseRun
        {
            get { return _CurrentExerciseRun; }
            set
            {
                _CurrentExerciseRun = value;
                if (ExerciseRunComplete != null) ExerciseRunComplete(this, new EventArgs());
            }
        }

        public int RunNumber
        {
            get { return CalDataListRaw[0].Count; }
        }

        public bool ReachSetPointForReading
        {
            get { return _ReachSetPointForReading; }
            set
            {
                ConfigReaderWriter.WriteSysConfig(ConfigReaderWriter.ConfigurationDataTypes.ReachSetPointForReading, new List<string> { value.ToString() });
                _ReachSetPointForReading = value;
            }
        }

        public string DefaulUnit
        {
            get { return ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.DefaultUnits)[0]; }
            set { ConfigReaderWriter.WriteSysConfig(ConfigReaderWriter.ConfigurationDataTypes.DefaultUnits, new List<string> { value.ToString() }); }
        }

        public bool UseDefaultRefResolution
        {
            get { return _UseDefaultRefResolution; }
            set
            {
                ConfigReaderWriter.WriteSysConfig(ConfigReaderWriter.ConfigurationDataTypes.UseDefaultRefResolution, new List<string> { value.ToString() });
                _UseDefaultRefResolution = value;
            }
        }

        public double ReferenceDisplayResolutionLbs
        {
            get { return Convert.ToDouble(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.ReferenceDisplayResolution)[0]); }
            set { ConfigReaderWriter.WriteSysConfig(ConfigReaderWriter.ConfigurationDataTypes.ReferenceDisplayResolution, new List<string> { value.ToString() }); }
        }

        public string ReferenceDisplayFilterTime
        {
            get { return ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.ReferenceDisplayFilterTime)[0]; }
            set { ConfigReaderWriter.WriteSysConfig(ConfigReaderWriter.ConfigurationDataTypes.ReferenceDisplayFilterTime, new List<string> { value.ToString() }); }
        }

        public string ReferenceZeroCorrection
        {
            get { return ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.ReferenceZeroCorrection)[0]; }
            set { ConfigReaderWriter.WriteSysConfig(ConfigReaderWriter.ConfigurationDataTypes.ReferenceZeroCorrection, new List<string> { value.ToString() }); }
        }

        public bool UUTLoadCorrection
        {
            get { return _UUTLoadCorrection; }
            set
            {
                ConfigReaderWriter.WriteSysConfig(ConfigReaderWriter.ConfigurationDataTypes.UUTLoadCorreciton, new List<string> { value.ToString() });
                _UUTLoadCorrection = value;
            }
        }

        public bool AutoTareUUTs
        {
            get { return _AutoTareUUTs; }
            set
            {
                ConfigReaderWriter.WriteSysConfig(ConfigReaderWriter.ConfigurationDataTypes.TareUUTsAtRunBeginning, new List<string> { value.ToString() });
                _AutoTareUUTs = value;
            }
        }

        public MachineParameters Machine { get; private set; }

        public bool NullController
        {
            get
            {
                if (Controller == null) return true;
                else return false;
            }
        }

        public double AllowableOvershootFraction
        {
            get
            {
                // A stored value of 0 means the value has not been set in this session, so it is
                // read from the config file. Setting it to 0 therefore always falls back to the
                // file.
                if (_AllowableOvershootFraction == 0) return Convert.ToDouble(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.AllowableOvershoot)[0]);
                else return _AllowableOvershootFraction;
            }
            set
            {
                _AllowableOvershootFraction = value;
                ConfigReaderWriter.WriteSysConfig(ConfigReaderWriter.ConfigurationDataTypes.AllowableOvershoot, new List<string> { value.ToString() });
            }
        }

        public int NumberOfAverageReadings
        {
            get
            {
                if (_NumberOfAverageReadings == 0) return Convert.ToInt32(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.NumberofAveragedReadings)[0]);
                else return _NumberOfAverageReadings;
            }
            set
            {
                _NumberOfAverageReadings = value;
                ConfigReaderWriter.WriteSysConfig(ConfigReaderWriter.ConfigurationDataTypes.NumberofAveragedReadings, new List<string> { value.ToString() });
            }
        }

        public double SettleRangeFraction
        {
            get
            {
                if (Controller != null) return Controller.SettleRangeFraction;
                else return Convert.ToDouble(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.SettleRange)[0]);
            }
            set
            {
                ConfigReaderWriter.WriteSysConfig(ConfigReaderWriter.ConfigurationDataTypes.SettleRange, new List<string> { value.ToString() });
                if (Controller != null) Controller.SettleRangeFraction = value;
            }
        }

        public double SettleRangeReadingFraction
        {
            get
            {
                if (Controller == null) return Convert.ToDouble(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.SettleReadingRange)[0]);
                else if (Controller.SettleRangeReadingFraction != 0) return Controller.SettleRangeReadingFraction;
                else
                {
                    Controller.SettleRangeReadingFraction = Convert.ToDouble(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.SettleReadingRange)[0]);
                    return Controller.SettleRangeReadingFraction;
                }
            }
            set
            {
                ConfigReaderWriter.WriteSysConfig(ConfigReaderWriter.ConfigurationDataTypes.SettleReadingRange, new List<string> { value.ToString() });
                if (Controller != null) Controller.SettleRangeReadingFraction = value;
            }
        }

        public double PressureBuildTimeoutSeconds
        {
            get
            {
                if (_PressureBuildTimeoutSeconds == 0) return Convert.ToDouble(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PressureBuildTimeout)[0]);
                else return _PressureBuildTimeoutSeconds;
            }
            set
            {
                _PressureBuildTimeoutSeconds = value;
                ConfigReaderWriter.WriteSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PressureBuildTimeout, new List<string> { value.ToString() });
            }
        }

        public int PumpMinOnTime
        {
            get
            {
                if (_PumpMinOnTime == 0) return Convert.ToInt32(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PumpMinOnTime)[0]);
                else return _PumpMinOnTime;
            }
            set
            {
                _PumpMinOnTime = value;
                ConfigReaderWriter.WriteSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PumpMinOnTime, new List<string> { value.ToString() });
                // PumpMinOnTime is in milliseconds.
                if (Controller != null) Controller.PumpMinRunTime = new TimeSpan(0, 0, 0, 0, value);
            }
        }

        public double OvershootTampdown
        {
            get
            {
                if (_OvershootTampdown == 0) return Convert.ToDouble(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.OvershootTampdown)[0]);
                else return _OvershootTampdown;
            }
            set
            {
                _OvershootTampdown = value;
                ConfigReaderWriter.WriteSysConfig(ConfigReaderWriter.ConfigurationDataTypes.OvershootTampdown, new List<string> { value.ToString() });
                if (Controller != null) Controller.OvershootTampdown = value;
            }
        }

        public List<(double, double)> Sequence { get; private set; }

        public double MeasuredPlungerSoftness => GetSoftness(StateMachine.SoftnessTypes.Plunger, Machine.PlungerSoftness);
        public double MeasuredPumpSoftness => GetSoftness(StateMachine.SoftnessTypes.Pump, Machine.PumpSoftness);
        public double MeasuredValveSoftness => GetSoftness(StateMachine.SoftnessTypes.Valve, Machine.ValveSoftness);
        public double MeasuredValveBurstSoftness => GetSoftness(StateMachine.SoftnessTypes.ValveBurst, Machine.ValveBurstSoftness);

        public ProgramInterface(string configurationVersion = "")
        {
            if (!ConfigReaderWriter.CheckForSystemConfigFile())
            {
                // Without a system config file, the requested configuration version must be a
                // known constant, or construction fails.
                if (!GetPossibleConfigurations().Contains(configurationVersion)) throw new ApplicationException();
                if (!ConfigReaderWriter.CheckForSystemConfigFile(true, configurationVersion)) Logger.Info("System Config file created");
            }

            try
            {
                LoadPlungerMaxSpeedMap();
                LoadPumpMinSpeedMap();
                ReadSupHash();
                _ReachSetPointForReading = Convert.ToBoolean(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.ReachSetPointForReading)[0]);
                _UUTLoadCorrection = Convert.ToBoolean(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.UUTLoadCorreciton)[0]);
                _AutoTareUUTs = Convert.ToBoolean(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.TareUUTsAtRunBeginning)[0]);
                _UseDefaultRefResolution = Convert.ToBoolean(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.UseDefaultRefResolution)[0]);
                try
                {
                    UpdateMachineParas(GetDefaultMachine());
                }
                catch (FileFormatException)
                {
                }
                // The stored configuration version must be one of the ConfigruationVersions
                // constants.
                if (!GetPossibleConfigurations().Contains(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.ConfigurationVersion)[0])) throw new FileFormatException();
                try
                {
                    if (ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.ConfigurationVersion)[0] != ConfigruationVersions.Demo)
                    {
                        var defaultCells = SearchForDefaultMeters();
                        foreach (var cell in defaultCells)
                        {
                            References.Add(cell);
                            OpenMeters.Remove(cell.Item1);
                        }
                    }

                }
                catch (IOException)
                {
                }
            }
            catch (FileFormatException)
            {
                throw new FileFormatException("Invalid System Config Or Default File");
            }

            FileWriter.MoveTemplates(ConfigReaderWriter.fileDir);

            UUTReadError += UUTReadErrorHandler;
            // The reading loop runs in the background for the whole lifetime of the object, until
            // KillReferenceReadings is set.
            _ = ReferenceAndUUTReadingLoop();
            CalDataListRaw.CollectionChanged += UpdateCalDataLists;
        }

        public static List<string> GetPossibleConfigurations()
        {
            return typeof(ConfigruationVersions).GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                .Where(fi => fi.IsLiteral && !fi.IsInitOnly && fi.FieldType == typeof(string))
                .Select(x => (string)x.GetRawConstantValue()).ToList();
        }

        //connects to a switchboard.  Uses pre-sets to determine type of switchboard to connect to.
        public void Connect()
        {
            //ensure not already connected
            if (Controller != null)
            {
                Controller.Dispose();
            }
            if (Switchboard != null)
            {
                Switchboard.Dispose();
            }

            try
            {
                if (ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.ConfigurationVersion)[0] == ConfigruationVersions.Demo)
                {
                    Switchboard = new Switchboard.DevelopmentSwitchboard(
                        LoadPressureSensorCoeffs(),
                        ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.ComPorts)
                        );
                    References.Add((Switchboard.CurrentStandardReadings[0].Item1, Switchboard.CurrentStandardReadings[0].Item3));
                    Demo = true;
                }
                else if (ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.ConfigurationVersion)[0] == ConfigruationVersions.v1)
                    Switchboard = new Switchboard.Switchboardv1(
                      LoadPressureSensorCoeffs(),
                      Convert.ToDouble(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PlungerRatio)[0]),
                      Convert.ToDouble(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PlungerRange)[0]),
                      Convert.ToDouble(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PumpRatio)[0]),
                        ref References,
                      ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.ComPorts)
                      );
                else if (ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.ConfigurationVersion)[0] == ConfigruationVersions.v2)
                    Switchboard = new Switchboard.Switchboardv2(
                      LoadPressureSensorCoeffs(),
                      LoadPumpMinSpeedMap(),
                      Convert.ToDouble(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PlungerRatio)[0]),
                      Convert.ToDouble(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PlungerRange)[0]),
                      Convert.ToDouble(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PumpRatio)[0]),
                        ref References,
                      ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.ComPorts)
                      );
                UUTs.CollectionChanged -= UpdateSwitchboardUUTs;
                UUTs.CollectionChanged += UpdateSwitchboardUUTs;
                Logger.Trace("Switchboard Connected");
                Controller = new UCMController.StateMachine(
                    Machine,
                    Switchboard,
                    ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.ConfigurationVersion)[0],
                    new TimeSpan(0, 0, 0, 3),
                    LoadPlungerMaxSpeedMap(),
                    LoadPumpMinSpeedMap(),
                    Convert.ToDouble(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.SettleRange)[0]),
                    PumpMinOnTime,
                    OvershootTampdown,
                    Convert.ToDouble(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PlungerGainPToGainIRatio)[0]),
                    Convert.ToDouble(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PlungerLowPressureGainIMultiplier)[0]),
                    Convert.ToDouble(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PlungerDifficultPressure)[0]),
                    Convert.ToDouble(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PlungerMinControlPressure)[0]),
                    Convert.ToDouble(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PlungerLowPressureDrawbackMoveBackRatio)[0]),
                    ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PlungerLowPressureMoveMultiplier).Select(x => Convert.ToDouble(x)).ToArray(),
                    Convert.ToDouble(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PlungerDescendingGainIMultiplier)[0]),
                    Convert.ToDouble(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PlungerTensionGainMultiplier)[0]),
                    Convert.ToDouble(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PlungerLowPressureControlError)[0]),
                    Convert.ToDouble(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PlungerMinIntegralEngagementRange)[0]),
                    Convert.ToDouble(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PlungerMaxIntegralEngagementRange)[0]),
                    Convert.ToDouble(ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PlungerMinControlError)[0])
                );
                Logger.Trace("Controller Connected");
                Controller.NewDataAvailable += NewDataRecieved;
                Controller.ReferenceBeingRead += ReadUUTs;
                Controller.FatalError += FatalErrorHandler;
                ConfigReaderWriter.WriteSysConfig(ConfigReaderWriter.ConfigurationDataTypes.ComPorts, Switchboard.Connections);

                //create a CSVWriter attached to the controller to record system data at regular intervals
				new UCMController.CSVRecorder(Controller);
				UpdateMachineParas(GetDefaultMachine());

            }
            catch (ApplicationException e)
            {
                Logger.Trace("Failed to connect to controller: " + e);
                throw;
            }

        }

        /// <summary>
        /// try to delete a file of the specified name
        /// </summary>
        public void DeleteFile(string fileName)
        {
            try
            {
                ConfigReaderWriter.DeleteFile(fileName);
            }
            catch (FileNotFoundException e)
            {
                throw new FileNotFoundException(e.Message);
            }

        }

        /// <summary>
        /// Return a list of saved sequence names
        /// </summary>
        /// <returns></returns>
        public List<string> GetSequenceNames()
        {
            return ConfigReaderWriter.GetSequenceNames();
        }
        /// <summary>
        /// Attempt to write new sequence to a list.  Fails if there is already a sequence witht he same file name
        /// </summary>
        /// <param name="name"></param>
        /// <param name="sequence"></param>
        /// <exception cref="ArgumentException"></exception>
        public void WriteSequence(string name, List<(double,double)> sequence, string units)
        {
            ConfigReaderWriter.WriteSequence(name, sequence, units);
        }

        /// <summary>
        /// Attempt to load a specific sequence file
        /// </summary>
        /// <param name="sequence"></param>
        /// <returns></returns>
        /// <exception cref="FileFormatException"></exception>
        public (string,List<(double,double)>,string) LoadSequence(string sequence)
        {
            return ConfigReaderWriter.LoadSequence(sequence);
        }


        /// <summary>
        /// return a list of the saved machine files
        /// </summary>
        /// <returns></returns>
        public List<string> GetMachineNames()
        {
            return ConfigReaderWriter.GetMachineNames();
        }

        /// <summary>
        /// save machine paremters to a file, limiting the maximum system pressure
        /// </summary>
        /// <param name="machine"></param>
        /// <param name="name"></param>
        public void WriteMachineParas(MachineParameters machine, string name)
        {
            // The maximum system pressure is capped at 5000 before saving.
            if(machine.MaxSysPress > 5000)
            {
                machine.MaxSysPress = 5000;
            }

            ConfigReaderWriter.WriteMachinePara(machine, name);
        }


        /// <summary>
        /// load the paremeters from a machine file into a machine object, but does not update the controller
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public MachineParameters LoadMachineParas(string name)
        {

            try
            {
                return ConfigReaderWriter.LoadMachineParas(name);
            }
            catch (FileFormatException e)
            {
                Logger.Trace(e.Message);
                throw;
            }
        }

        /// <summary>
        /// load machine paras without writhing to the default.  This also updates the controllers parameters.
        /// </summary>
        public void UpdateMachineParas(string name)
        {
            try
            {
                Machine = ConfigReaderWriter.LoadMachineParas(name);
                if (Controller != null)
                {
                    Controller.UpdatedMachineParameters(Machine);
                }
            }
            catch (FileFormatException e)
            {
                Logger.Trace(e.Message);
                throw new FileFormatException(e.Message);
            }
        }
        /// <summary>
        /// return the name of the default machine
        /// </summary>
        /// <returns></returns>
        public string GetDefaultMachine()
        {
            return ConfigReaderWriter.GetDefaultFileName(ConfigReaderWriter.FileTypes.Machine);
        }

        /// <summary>
        /// return the parameter file names of the default reference cells
        /// </summary>
        /// <returns></returns>
        public List<string> GetDefaultCells()
        {
            //return default cell name, without path info.
            return ConfigReaderWriter.GetDefaultReferences().Select(x => x.ParaFileName).ToList();
        }

        /// <summary>
        /// return a list of the saved reference cell files
        /// </summary>
        /// <returns></returns>
        public List<string> GetCellNames()
        {
            return ConfigReaderWriter.GetRefCellNames();
        }

        /// <summary>
        /// Save the parameters within the RefCellPara object as a load cell file
        /// </summary>
        /// <param name="loadCell"></param>
        public void WriteCellParas(LoadCellParameters loadCell)
        {
            ConfigReaderWriter.WriteReferenceParas(loadCell);
        }

        /// <summary>
        /// load a load cell file into a RefCellParameters object
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public LoadCellParameters LoadCellParas(string name)
        {

            try
            {
                return ConfigReaderWriter.LoadReferenceParas(name);
            }
            catch (FileFormatException e)
            {
                Logger.Trace(e.Message);
                throw;
            }
        }

        public void UpdateReferenceParas(List<(string SerialNumber, string LoadCellParaName)> cells)
        {
            var tempReferences = new List<(Meters.IMeters, LoadCellParameters)>();
            foreach (var cell in cells)
            {
                try
                {
                    //first try for already connected meter
                    var cellMeter = OpenMeters.Single(x => x.SerialNumber == cell.SerialNumber);
                    var cellType = cellMeter.GetType();
                    if (cellType == typeof(MeterChannel)) cellType = ((MeterChannel)cellMeter).meter.GetType();
                    if (!Meters.MeterTypes.TypeList.Single(x => x.Type == cellType).CanBeStandard) throw new ArgumentException("Meter not capable of being a standard");
                    tempReferences.Add((cellMeter, ConfigReaderWriter.LoadReferenceParas(cell.LoadCellParaName)));
                }
                catch (FileFormatException)
                {
                    References.Clear();
                    throw;
                }
                catch (InvalidOperationException)
                {
                    try
                    {
                        tempReferences.Add((References.Single(x => x.Item1.SerialNumber == cell.SerialNumber).Item1, ConfigReaderWriter.LoadReferenceParas(cell.LoadCellParaName)));
                    }
                    catch (FileFormatException)
                    {
                        References.Clear();
                        throw;
                    }
                    
                }
            }
            try
            {
                foreach (var oldCell in References.ToList())
                {
                    // Old references not in the new set are returned to OpenMeters, but only if
                    // they are manual meters or have an open connection.
                    if (!tempReferences.Contains(oldCell))
                    {
                        References.Remove(oldCell);
                        if (oldCell.Item1.GetType() == typeof(ManualMeter) || oldCell.Item1.IsConnectionOpen()) OpenMeters.Add(oldCell.Item1); //dont add if its a com port that hasnt even been opened
                    }
                }
                foreach (var cell in tempReferences)
                {
                    if (OpenMeters.Contains(cell.Item1)) OpenMeters.Remove(cell.Item1);
                    if (!References.Contains(cell)) References.Add(cell);
                    // A meter used as a reference cannot also be a UUT.
                    foreach (var uut in UUTs.ToList()) if (uut.meter == cell.Item1) UUTs.Remove(uut);
                }

            }
            catch (ArgumentException e)
            {
                throw new ArgumentException(e.Message);
            }

            WriteDefaultReFerences(); // save the refrences
            if (Controller != null)
            {
                Controller.UpdateReferenceCell();
            }
        }

        /// <summary>
        /// Save the name of a machine or sequence that should be loaded by default when starting the program
        /// </summary>
        /// <param name="type"></param>
        /// <param name="name"></param>
        public void WriteDefaultFile(string type, string name)
        {
            ConfigReaderWriter.FileTypes fileType;
            if (type == "machine")
            {
                fileType = ConfigReaderWriter.FileTypes.Machine;
            }
            else if (type == "sequence")
            {
                fileType = ConfigReaderWriter.FileTypes.Sequence;
            }
            else
            {
                throw new ArgumentException("Invalid type");
            }
            ConfigReaderWriter.WriteDefaultFileName(fileType, name);
        }
        /// <summary>
        /// Save the names of the reference cells that are currently being used as the defaults
        /// </summary>
        public void WriteDefaultReFerences()
        {
            ConfigReaderWriter.WriteDefaultReferences(References.Select(x=>(x.Item1.ConnectionName,x.Item1.SerialNumber,x.Item1.Name,x.Item2.Name)).ToList());
        }

        public void ReadSupHash()
        {
            SupPassword = ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.SupPass)[0];
        }
        public void WriteSupPassword(string hash)
        {
            ConfigReaderWriter.WriteSysConfig(ConfigReaderWriter.ConfigurationDataTypes.SupPass, new List<string> { hash });
            SupPassword = hash;
        }
        /// <summary>
        /// convert the Raw cal data, along with the UUT data into the correct format and save it as a csv
        /// </summary>
        /// <param name="fileLocation"></param>
        /// <param name="units"></param>
        public void SaveCalDataToCSV(string fileLocation, string units)
        {
            Logger.Trace("Save data to csv start");
            if (CalDataListRaw.Count == 0) throw new ArgumentException("No Data To Export");
            //define a list of lists to write to the csv
            var toWrite = new List<List<string>>();
            //First, create and add the header for the csv file
            //Make header

            var header = new List<string> { $"Target Load({units})", "Hold Time (s)" };
            for (int i = 0; i < CalDataListRaw[0].Count; i++)
            {
                header.Add($"TimeStamp, Run {i + 1}");
                header.Add($"Step Time (s), Run {i + 1}");
                header.Add($"Maximum Overshoot(% Min FS), Run {i + 1}");
                // The reference columns are taken from the first point of the first run.
                foreach (var meter in CalDataListRaw[0][0].Item3[0].referenceReadings) header.Add($"Reference Reading, Run {i + 1} ({meter.Item3.SerialNum})(mV/V)");
                header.Add($"Actual Load Run {i + 1}, corrected for {ReferenceZeroCorrection} zeroe(s) ({units})");
                for (int j = 0; j < CalDataListRaw.Count; j++)
                {
                    header.Add($"{UUTs[j].name} Reading, Run {i + 1}");
                    header.Add($"{UUTs[j].name} Reading, Run {i + 1}, corrected to target load");
                }

            }
            //Convert the data being read into a list of Lists to be fed to the csv writer
            int elements = CalDataListRaw[0][0].Item3.Count;
            for (int i = 0; i < elements; i++)
            {
                var dataToAppend = new List<string> { UnitsHelpers.ConvertUnits(CalDataListRaw[0][0].Item3[i].TargetLoadApplied,"lbf",units).ToString(), CalDataListRaw[0][0].Item3[i].HoldTime.ToString() };
                for (int j = 0; j < CalDataListRaw[0].Count; j++)
                {
                    dataToAppend.Add(CalDataListRaw[0][j].Item3[i].TimeStamp.ToString());
                    dataToAppend.Add(CalDataListRaw[0][j].Item3[i].StepTime.ToString());
                    dataToAppend.Add(CalDataListRaw[0][j].Item3[i].MaxOvershoot.ToString());
                    foreach(var ReferenceReading in CalDataListRaw[0][j].Item3[i].referenceReadings) dataToAppend.Add(ReferenceReading.Item2.ToString());
                    dataToAppend.Add(UnitsHelpers.ConvertUnits(CalDataListReferenceAndUUTReadingsCorrected[0][j][i].ActualLoadApplied, "lbf", units).ToString());
                    for (int k = 0; k < CalDataListRaw.Count; k++)
                    {
                        dataToAppend.Add(CalDataListRaw[k][j].Item3[i].Reading.ToString());
                        dataToAppend.Add(CalDataListReferenceAndUUTReadingsCorrected[k][j][i].Reading.ToString());
                    }

                }
                toWrite.Add(dataToAppend);
            }
            try { FileWriter.WriteData(fileLocation, header, toWrite); }
            catch (ApplicationException)
            {
                throw;
            }
            
            
            Logger.Trace("Save data to csv end");
        }


        /// <summary>
        /// convert the Raw cal data, along with the UUT data into the correct format and save it as a csv,
        /// without any corrections (no accounting for floating zero, dwell effects, simple load drop, etc)
        /// </summary>
        /// <param name="fileLocation"></param>
        /// <param name="units"></param>
        public void SaveSimpleCalDataToCSV(string fileLocation, string units)
        {
            Logger.Trace("Save simplte data to csv");
            if (CalDataListRaw.Count == 0) throw new ArgumentException("No Data To Export");
            //define a list of lists to write to the csv
            var toWrite = new List<List<string>>();
            //First, create and add the header for the csv file
            //Make header

            var header = new List<string> { $"Target Load({units})" };
            for (int i = 0; i < CalDataListRaw[0].Count; i++)
            {
                for (int j = 0; j < CalDataListRaw.Count; j++)
                {
                    header.Add($"{UUTs[j].name} Reading, Run {i + 1}");
                    header.Add($"{UUTs[j].name} Reading (corrected to target load), Run {i + 1}");
                }

            }
            //Convert the data being read into a list of Lists to be fed to the csv writer
            int elements = CalDataListRaw[0][0].Item3.Count;
            for (int i = 0; i < elements; i++)
            {
                var dataToAppend = new List<string> { UnitsHelpers.ConvertUnits(CalDataListRaw[0][0].Item3[i].TargetLoadApplied,"lbf", units).ToString() };
                for (int j = 0; j < CalDataListRaw[0].Count; j++)
                {
                    for (int k = 0; k < CalDataListRaw.Count; k++)
                    {
                        dataToAppend.Add(CalDataListRaw[k][j].Item3[i].Reading.ToString());
                        dataToAppend.Add(CalDataListReferenceAndUUTReadingsCorrected[k][j][i].Reading.ToString());
                    }

                }
                toWrite.Add(dataToAppend);
            }

            try { FileWriter.WriteData(fileLocation, header, toWrite); }
            catch (Exception)
            {
                throw;
            }
        }


		/// <summary>
		/// get lists of meter serial numbers that correspond to intended functions.
		/// first list are meters that dont require an input to connect
		/// second list are meters that can be used as a reference meter
		/// third list are meters that are UI_Readable
		/// </summary>
		/// <returns></returns>
		public (List<string>,List<string>,List<string>) GetMeterNames()
        {
            var list = (new List<string>(), new List<string>(), new List<string>());
            foreach (var type in Meters.MeterTypes.TypeList)
            {
                if (type.NoRequiredConnectionInfo) list.Item1.Add(type.Name);
                if (Meters.MeterTypes.TypeList.Single(x => x == type).CanBeStandard) list.Item2.Add(type.Name);
                if (typeof(Meters.IMeters_UI_Reading).IsAssignableFrom(type.Type)) list.Item3.Add(type.Name);
            }
            return list;
        }
        /// <summary>
        /// perform a query for each provided meter name, adding valid meters to the openMeters ObservableCollection and returning successful serial numbers
        /// </summary>
        /// <param name="meters"></param>
        /// <returns></returns>
        public List<string> MeterSearch(List<(string name, (string ComPort, string SerialNum) data)> meters, List<(string name, (string ComPort, string SerialNum) data, Func<string, string, Task<double>> ReadingMethod)> UIReadingMeters = null)
        {


            List<string> foundSerialNumbers = new List<string>();
            //check for open connections -- all open connections should be maintained except those being actively sought to be closed
            for (int i = OpenMeters.Count-1; i >= 0; i--)
            {
                // Meters that do not use a COM port, or whose connection is still open, are kept.
                // Closed ones are disposed and removed, iterating in reverse so indexes stay
                // valid.
                if (System.Attribute.GetCustomAttribute(OpenMeters[i].GetType(), typeof(DoesNotUseComPortAttribute)) != null || OpenMeters[i].IsConnectionOpen()) continue;
                OpenMeters[i].Dispose();
                OpenMeters.Remove(OpenMeters[i]);
            }

            var types = Meters.MeterTypes.TypeList;
            //iterate through all selected meter types
            foreach(var meter in meters)
            {
                //find the corresponding type that will be instantiated>..
                //type includes the type descriptor, a string name, and a bool denoting if the meter type calibration can be performed
                foreach(var type in types)
                {

                    if (type.Name == meter.name)
                    {

                        //verify uniqueness
                        if (System.Attribute.GetCustomAttribute(type.Type, typeof(SingleInstanceMeterAttribute)) != null)
                            if (UUTs.Any(m => m.meter.GetType() == type.Type)) continue;

                        try
                        {

                            IMeters foundMeter;
                            //if t24 connection handling
                            if (type.Type == typeof(Meters.Mantracourt_T24_BSU))
                            {
                                (int? meterId, int? meterTagId, bool meterConfigured) = GetT24MeterIdAndDataTag();
                                if (!meterConfigured || !meterId.HasValue || !meterTagId.HasValue) continue;
                                foundMeter = (Meters.Mantracourt_T24_BSU)Activator.CreateInstance(type.Type, meterId.Value, meterTagId.Value);
                            }
                            //if fluke, disallow duplicates
                            else if (type.Type == typeof(Meters.Fluke_8508A))
                            {
                                if (GetFlukeSettingsAndDivisor != null)
                                {
                                    var (readmV, divisor, displayConfigured) = GetFlukeSettingsAndDivisor();
                                    if (!displayConfigured) continue; //continue if user does not intend for the display to be connected

                                    if (OpenMeters.Any(x => x.GetType() == typeof(Meters.Fluke_8508A)) || References.Any(x=>x.Item1.GetType() == typeof(Meters.Fluke_8508A)) || UUTs.Any(x=>x.meter.GetType()==typeof(Meters.Fluke_8508A))) MessageBox.Show("This will not change the settings for any Flukes already connected.");

                                    Logger.Trace($"Searching for Fluke, Set to read mV: {readmV}, Divisor: {divisor}");
                                    foundMeter = new Meters.Fluke_8508A(readmV, divisor, null);
                                }
                                else throw new ApplicationException();
                            }
                            //all other meters
                            else
                                foundMeter = (IMeters)Activator.CreateInstance(type.Type, "");

                            if (foundMeter.Channels.Count > 1)
                            {
                                foreach(var channel in foundMeter.Channels)
                                {
                                    var channelMeter = new MeterChannel(foundMeter, channel);
                                    OpenMeters.Add(channelMeter);
                                    foundSerialNumbers.Add(channelMeter.SerialNumber);
                                }
                            }
                            else
                            {
                                OpenMeters.Add(foundMeter);
                                
                                foundSerialNumbers.Add(foundMeter.SerialNumber);
                            }


                        }
                        catch (ApplicationException)
                        {
                            //do nothing, because the typr did not match up with the connection - this just means the program received an incorrect message from a port...
                            //specifically, reading a serial number failed
                            continue;
                        }
                        catch (IOException)
                        {
                            continue;
                        }

                    }
                }
            }

            if (UIReadingMeters == null) return foundSerialNumbers;
            foreach (var meter in UIReadingMeters)
            {
                foreach (var type in types)
                {

                    if (type.Name == meter.name)
                    {
                        IMeters_UI_Reading foundMeter;
                        try
                        {
                            foundMeter = (IMeters_UI_Reading)Activator.CreateInstance(type.Type, "");
                            foundMeter.Initialize(meter.ReadingMethod);
                            if (foundMeter.Channels.Count > 1)
                            {
                                foreach (var channel in foundMeter.Channels)
                                {
                                    var channelMeter = new MeterChannel(foundMeter, channel);
                                    OpenMeters.Add(channelMeter);
                                    foundSerialNumbers.Add(channelMeter.SerialNumber);
                                }
                            }
                            else
                            {
                                // The counts take the meters in each list with a matching name.
                                // A count above 0 appends that number to the serial number.
                                var sameNameCount = OpenMeters.Where(x => x.Name == foundMeter.Name).ToList().Count;
                                sameNameCount += UUTs.Where(x => x.meter?.Name == foundMeter.Name).ToList().Count;
                                sameNameCount += References.Where(x => x.Item1.Name == foundMeter.Name).ToList().Count;
                                if (sameNameCount > 0) foundMeter.SerialNumber += sameNameCount.ToString();
                                OpenMeters.Add(foundMeter);
                                //verify S/N uniqueness (add some increment to the end if multiple meters of the same type lack S/Ns)

                                foundSerialNumbers.Add(foundMeter.SerialNumber);
                            }
                            // When the meter was named with a specific port or serial, the search
                            // stops after the first successful instance.
                            if (meter.data != (null, null)) return foundSerialNumbers; //if the meter is specified, we dont need to look for more
                        }
                        catch (ApplicationException)
                        {
                            //do nothing, because the typr did not match up with the connection - this just means the program received an incorrect message from a port...
                            //specifically, reading a serial number failed
                            continue;
                        }
                    }
                }
            }
            return foundSerialNumbers;
        }
        /// <summary>
        /// Connect to a series of tools, one of each meter type, and save the connection based on serial number.
        /// </summary>
        /// <returns></returns>
        private List<(Meters.IMeters, LoadCellParameters)> SearchForDefaultMeters()
        {
            var list = new List<(Meters.IMeters, LoadCellParameters)>();
            
            var data = ConfigReaderWriter.GetDefaultReferences();
            
            foreach(var meter in data)
            {
                if (typeof(IMeters_UI_Reading).IsAssignableFrom(Meters.MeterTypes.TypeList.Single(x=>x.Name == meter.MeterType).Type)) continue; //we cant use ui readable meters as defaults
                MeterSearch(new List<(string, (string ComPort, string SerialNum))>() { (meter.MeterType, (meter.ConnectionName, meter.SerialNumber)) });
                // Each default meter must be found, or startup raises IOException.
                if (OpenMeters.Count > 0)
                {
                    try
                    {

                        list.Add((OpenMeters.Single(x => x.SerialNumber == meter.SerialNumber), LoadCellParas(meter.ParaFileName)));
                    }
                    catch (IOException)
                    {
                        throw;
                    }
                    catch (InvalidOperationException)
                    {
                        //do nothing
                    }
                }
                else throw new IOException("Default Meter Not Found");
            }
            // The search only succeeds if every default reference was found.
            if (list.Count == data.Count) return list;
            else throw new IOException("Default Meter Not Found");
        }
        /// <summary>
        /// get list of meter serial numbers of actively connected meters - this scans the ports for new connections every time it is called
        /// </summary>
        /// <returns></returns>
        public List<string> SearchForStandardMeters()
        {
            return MeterSearch(Meters.MeterTypes.TypeList.Where(x=>x.CanBeStandard).Select(x => (x.Name, ("", ""))).ToList());
        }

        public void InitialLimitSwitchSetup(string meterSN)
        {
            IMeters standardMeter;
            try { standardMeter = References.Single(x => x.Item1.SerialNumber == meterSN).Item1; }
            catch
            {
                SearchForStandardMeters();
                try { standardMeter = OpenMeters.Single(x => x.SerialNumber == meterSN); }
                catch(ArgumentNullException)
                {
                    throw new ApplicationException("Meter not found");
                }
                catch (Exception e)
                {
                    throw new ApplicationException(e.Message);
                }
            }

            standardMeter.SetLimitSwitch(1, 0, 4, 3,false,true);
            standardMeter.SetLimitSwitch(2, 0, 4, 3,false,true);
        }

        /// <summary>
        /// Updates the list of UUTs being read (after all removals and additions have been made)
        /// Only performs the queries if the UUTs have changed.
        /// </summary>
        /// <param name="newUUTs"></param>
        public void UpdateUUTList(List<(string name,string meterSerialNumber, double capacity, string units, string channelID)> newUUTs)
        {
            //compare new and old lists
            List<int> indexToRemove = new List<int>();
            for(int i=0; i<UUTs.Count; i++)
            {
                // Removal indexes are processed from the highest down, so earlier indexes stay
                // valid while items are removed. Removed meters return to OpenMeters.
                if (!newUUTs.Contains((UUTs[i].name,UUTs[i].meter?.SerialNumber ?? "", UUTs[i].UUTcapacity, UUTs[i].CapacityUnits, UUTs[i].ChannelID))) indexToRemove.Add(i);
            }
            indexToRemove.Sort();
            indexToRemove.Reverse();
            foreach(int index in indexToRemove)
            {
                if (UUTs[index].meter != null) OpenMeters.Add(UUTs[index].meter);
                UUTs.RemoveAt(index);
            }
            foreach(var newUUT in newUUTs)
            {
                
                Meters.IMeters meter=null;
                if (UUTs.Select(x=>(x.name,x.meter?.SerialNumber ?? "",x.UUTcapacity,x.CapacityUnits, x.ChannelID)).ToList().Contains((newUUT.name,newUUT.meterSerialNumber,newUUT.capacity,newUUT.units,newUUT.channelID))) continue;
                //find the meter from the list of open meters

                if (newUUT.meterSerialNumber != "")
                {
                    foreach (var openMeter in OpenMeters)
                    {
                        if (newUUT.meterSerialNumber == openMeter.SerialNumber)
                        {
                            meter = openMeter;
                            continue;
                        }
                    }
                    if (meter == null)
                    {
                        throw new ArgumentException("Invalid Meter");
                    }
                }
                if (OpenMeters.Contains(meter)) OpenMeters.Remove(meter);
                UUTs.Add((newUUT.name,meter,newUUT.capacity,newUUT.units, newUUT.channelID));
            }

        }
        public void AddOrChangeDummyMeter(double capacitylbs, string capacityUnits)
        {
            if (OpenMeters.Any(x => x.GetType() == typeof(Meters.DummyMeter))) OpenMeters.Remove(OpenMeters.Single(x => x.GetType() == typeof(Meters.DummyMeter)));
            OpenMeters.Add(new Meters.DummyMeter());
            var currentUUTs = UUTs.Select(x => (x.name,x.meter?.SerialNumber ?? "",x.UUTcapacity,x.CapacityUnits, x.ChannelID)).ToList();
            currentUUTs.Add(("Demo","Demo",capacitylbs,capacityUnits, ""));
            UpdateUUTList(currentUUTs);

        }
        public void RemoveDummyMeter()
        {
            OpenMeters.Remove(OpenMeters.Single(x => x.GetType() == typeof(Meters.DummyMeter)));
        }
        /// <summary>
        /// This function updateds the switchboard with the meters being actively read that should also be read by the switchboard
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpdateSwitchboardUUTs(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
			if (this.Switchboard is null)
				return;
			List<(MeterChannel, string)> metersToConnect = new List<(MeterChannel, string)>();

			//look through all selected standards
			foreach (var standard in References)
            {

                //filter to only ones that are meter Channels
                if (standard.Item1.GetType() == typeof(MeterChannel))
                {
                    //then look at all selected UUTs, find meterchannels that use the same meter
                    foreach (var uut in UUTs)
                    {
                        if (uut.meter?.GetType() == typeof(MeterChannel))
                        {
                            //if the channels are on the same meter, then the switchboard should read that one from within the meter itself, instead of the normal way
                            if ((standard.Item1 as MeterChannel).meter == (uut.meter as MeterChannel).meter)
                            {
                                metersToConnect.Add((uut.meter as MeterChannel, uut.ChannelID));
                            }
                        }
                    }
                }
            } 
            Switchboard.UUTsForSwitchboardToRead = metersToConnect;

		}

        /// <summary>
        /// update manual meters to use the correct readability as determined from setup.
        /// </summary>
        /// <param name="readability"></param>
        public void UpdateManualMeterReadability(string meterSerialNumber, double readability)
        {
            foreach(var uut in UUTs)
            {
                if (uut.meter.SerialNumber == meterSerialNumber && uut.meter.GetType() == typeof(ManualMeter))
                {
                    uut.meter.Readability = readability;
                    break;
                }
            }
            foreach (var meter in OpenMeters)
            {
                if (meter.SerialNumber == meterSerialNumber && meter.GetType() == typeof(ManualMeter))
                {
                    meter.Readability = readability;
                    break;
                }
            }

        }

        /// <summary>
        /// starts an automated or manual run with the given sequence.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="sequence"></param>
        /// <param name="compression"></param>
        /// <returns></returns>
        public async Task StartRunAsync(RunType type, List<(double, double)> sequence, bool compression)
        {

            try
            {
				//ensure the run sequence is possible with the selected machines and UUTs
				foreach (var point in sequence)
				{
					if (point.Item1 > Machine.Capacity)
					{
						throw new ArgumentException("Sequence Max Load Over Machine Capacity");
					}
					if (point.Item1 > Switchboard.ReferenceCapacity)
					{
						throw new ArgumentException("Sequence Max Load Over Reference Cell Capacity");
					}
					foreach (var UUT in UUTs)
					{
						if (point.Item1 > UUT.UUTcapacity)
						{
							throw new ArgumentException("Sequence Max Load Over UUT Capacity");
						}
					}
				}

				//no need for type-specific handling, as this overload of the method only handles Manual and Automated runs
				if (type != RunType.Automated && type != RunType.Manual)
				{
					FatalError(this, new GeneralEventArgs("Invalid StartRunAsync call", 0));
					return;
				}

				//this is a tweak to alow manual updates to the setpoint if a manual run has alrealy been started
				if (type == RunType.Manual && CurrentRunState == RunState.Running && CurrentRunType == RunType.Manual)
				{
					Sequence[Sequence.Count - 1] = sequence[0];
					Controller.UpdateSetPoint(sequence[0].Item1, compression);
					return;
				}

				await StartRunAsyncOverload(type, sequence, compression);
			}
            catch (Exception ex)
            {
                //if anything goes wrong, send event so program doesnt just hang
                FatalError(this, new GeneralEventArgs(ex.Message, 0));
                if (CurrentRunState == RunState.Running) StopRun();
            }
        }
        /// <summary>
        /// specifically handles asynchrous dispatch of exercise runs
        /// </summary>
        /// <param name="type"></param>
        /// <param name="capacity"></param>
        /// <param name="safetyPoint"></param>
        /// <param name="exerciseNum"></param>
        /// <param name="exerciseHoldTime"></param>
        /// <param name="compression"></param>
        /// <returns></returns>
        public async Task StartRunAsync(RunType type, double capacity, bool safetyPoint, int exerciseNum, TimeSpan exerciseHoldTime, bool compression)
        {
            if (type != RunType.Exercise)
            {
                FatalError(this, new GeneralEventArgs("Invalid StartRunAsync call", 0));
                return;
            }

            var sequence = GetLoadSequence(type, capacity, safetyPoint, exerciseNum, exerciseHoldTime);
            CurrentExerciseRun = 1;
            await StartRunAsyncOverload(type, sequence, compression);
        }

        /// <summary>
        /// loads, setups up, and begins the selected sequence based on the run type.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="capacity"></param>
        /// <param name="compression"></param>
        /// <returns></returns>
        public async Task StartRunAsync(RunType type, double capacity, bool compression)
        {
            if (type != RunType.TempTuning && type != RunType.Tuning && type != RunType.PressureSensorCal)
            {
                FatalError(this, new GeneralEventArgs("Invalid StartRunAsync call", 0));
                return;
            }

            var sequence = GetLoadSequence(type, capacity);
            await StartRunAsyncOverload(type, sequence, compression);
        }

        /// <summary>
        /// a common handler for the asynchronous setup of all run types where a sequence is already defined
        /// </summary>
        /// <param name="type"></param>
        /// <param name="sequence"></param>
        /// <param name="compression"></param>
        /// <returns></returns>
        private async Task StartRunAsyncOverload(RunType type, List<(double, double)> sequence, bool compression)
		{
			//if the controller is already controlling, and this is not a manual control, fail
			//manual runs overwrite existing run types to allow for manual updates
			if (Controller.Controlling && type != RunType.Manual)
			{
				FatalError(this, new GeneralEventArgs("Control in progress", 0));
				return;
			}

			//perform setup checks
			try
			{
				if (Controller.GetMovingStatus())
				{
					FatalError(this, new GeneralEventArgs("Wait for plunger to finish retracting", 0));
					return;
				}
				CurrentRunType = type;
				CurrentRunState = RunState.Running;

				await Task.CompletedTask;

				//will throw an exception if not; 
				await RunSetup(sequence);


				//see if the references need tareing
				TareStandard();
				if (AutoTareUUTs) TareUUTs();
				// This delay gives the tares time to complete before the sequence starts.
				await Task.Delay(500); //Allow Time for tare to complete

            }
            catch (IOException e)
            {
                FatalErrorHandler(this, new GeneralEventArgs("Limit switch setting failure.  Check E-Stop then restart program\r\r\r " + e.Message, 0));
                return;

            }
            catch (Exception e)
            {

                FatalErrorHandler(this, new GeneralEventArgs(e.Message, 0));
                CurrentRunState = RunState.Cancelled;
                return;
            }
            Sequence = sequence;
            //With the controller ready, the standards zeroed, the sequence defined, handle the remainder of the run.
            //UI programs should use the states read from the ProgramInterface object to update themselves.
            try
            {
                // Tuning runs use the valve burst softness divided by 3. The cleanup code restores
                // the original machine parameters.
                if (CurrentRunType == RunType.Tuning || CurrentRunType == RunType.TempTuning) Controller.UpdatedMachineParameters(new MachineParameters(Machine.SerialNum, Machine.Capacity, Machine.DisplayUnits, Machine.JackSize, Machine.JackArea,Machine.MaxSysPress,Machine.PumpSoftness, Machine.PlungerSoftness, Machine.ValveSoftness, Machine.ValveBurstSoftness/3, Machine.MaxPumpSpeed));
                await SequenceHandlerAsync(compression);
            }

            catch (OperationCanceledException) //task complete on cancel
            {
                try
                {
                    Logger.Trace("Sequence Canceled");
                    await CancelSequenceCleanUpAsync();
                }
                catch (Exception ex) //if anything goes wrong, send event so program doesnt just hang
                {
                    FatalErrorHandler(this, new GeneralEventArgs("Sequence Handler: " + ex.Message, 0));
                }
                return;
            }
            catch (Exception ex) //if anything goes wrong, send event so program doesnt just hang
            {
                FatalErrorHandler(this, new GeneralEventArgs("Sequence Handler: " + ex.Message, 0));
                return;
            }

            //if made it here, the sequence ended from running all the points, not a cancellation
            Logger.Trace("Run Complete");
            await RunCompleteHandlerAsync();
            
        }
        /// <summary>
        /// Handler for generating the exercise sequence based on input parameters
        /// </summary>
        /// <param name="type"></param>
        /// <param name="capacity"></param>
        /// <param name="safetyPoint"></param>
        /// <param name="exerciseNum"></param>
        /// <param name="exerciseHoldTime"></param>
        /// <returns></returns>
        public List<(double,double)> GetLoadSequence(RunType type, double capacity, bool safetyPoint, int exerciseNum, TimeSpan exerciseHoldTime)
        {

            List<(double, double)> sequence = new List<(double, double)>();
            // The optional safety point is at 10% of capacity with no hold time, followed by
            // exerciseNum full-load and zero-load pairs.
            if (safetyPoint) sequence.Add((capacity * safetyPointRatio, 0));
            for (int i = 0; i < exerciseNum; i++)
            {
                sequence.Add((capacity, exerciseHoldTime.TotalSeconds));
                sequence.Add((0, exerciseHoldTime.TotalSeconds));
            }
            return sequence;
        }

        /// <summary>
        /// Handler for generating the tuning/temtuning/pressuresensor/sequences based on input parameters
        /// </summary>
        /// <param name="type"></param>
        /// <param name="capacity"></param>
        /// <returns></returns>
        public List<(double, double)> GetLoadSequence(RunType type, double capacity)
        {
            var sequence = new List<(double, double)>();
            TimeSpan holdTime = new TimeSpan(0);
            switch (type)
            {
                case RunType.Tuning:
                    sequence.Add((capacity * 3 / 4, holdTime.TotalSeconds));
                    sequence.Add((capacity / 4, holdTime.TotalSeconds));
                    sequence.Add((0, holdTime.TotalSeconds));
                    break;
                case RunType.PressureSensorCal:
                    sequence.Add((capacity * 3 / 4, holdTime.TotalSeconds));
                    sequence.Add((0, holdTime.TotalSeconds));
                    break;
                case RunType.TempTuning:
                    sequence.Add((capacity * 3 / 4, holdTime.TotalSeconds));
                    sequence.Add((capacity / 2, holdTime.TotalSeconds));
                    sequence.Add((0, holdTime.TotalSeconds));
                    break;
            }
            return sequence;

        }
        /// <summary>
        /// Handler for all setup that needs to be performed before the loading sequence is dispatched - set limit switches and so forth
        /// </summary>
        /// <param name="sequence"></param>
        /// <returns></returns>
        private async Task RunSetup(List<(double, double)> sequence)
        {
            await Task.CompletedTask;

            //exceptions thrown but seem to be handled by the caller
            if (Machine == null) { throw new ArgumentException("No Machine Selected/Invalid Machine File"); }
            if (References.Count == 0) { throw new ArgumentException("No Reference Cell Selected"); }
            if (Controller == null) { throw new ArgumentException("No Controller Connected"); }


			//ensure the run sequence is possible with the selected machines and UUTs
			foreach (var point in sequence)
			{
				if (point.Item1 > Machine.Capacity)
				{
					throw new ArgumentException("Sequence Max Load Over Machine Capacity");
				}
				if (point.Item1 > Switchboard.ReferenceCapacity)
				{
					throw new ArgumentException("Sequence Max Load Over Reference Cell Capacity");
				}
				foreach (var UUT in UUTs)
				{
					if (point.Item1 > UUT.UUTcapacity)
					{
						throw new ArgumentException("Sequence Max Load Over UUT Capacity");
					}
				}
			}


			//define a new row of the calData list in advance, so it can be appended to in realtime without worring about asynchronous editing
			while (CalDataListRaw.Count < UUTs.Count) CalDataListRaw.Add(new ObservableCollection<(double? Readability, CalData initialReading, ObservableCollection<CalData>, CalData finalReading)>());

            foreach (var uut in CalDataListRaw)
                uut.Add((new double?(), null, new ObservableCollection<CalData>(), null));




            // The limit switch capacity is the smallest of 105% of the machine capacity, 105% of
            // the reference capacity, and 110% of each UUT capacity. The lower switch is set to
            // 10% of that value.
            double systemMaxCap = Math.Min(Machine.Capacity * SystemSafeOverload, Switchboard.ReferenceCapacity * SystemSafeOverload);
            foreach (var UUT in UUTs)
            {
                systemMaxCap = Math.Min(systemMaxCap, UUT.UUTcapacity * UutSafeOverload);
            }
            // Limit switches are only reprogrammed while the loop is idle. A manual update during
            // control skips this step.
            if (!Controller.Controlling)
            {
                try
                {
                    
					await Task.Run(() => Switchboard.SetLimitSwitchs(systemMaxCap, systemMaxCap * 0.1, Machine.JackArea));
					await Task.Run(() => Switchboard.SetReferenceMeterForRun());
					await Task.Delay(1000); //to make sure everything is properly updated
				}
                catch (Exception e)
                {
                    FatalError(this, new GeneralEventArgs("Error: Check E-Stop and restart program.\r\r\r" + e.Message, 0));
                    throw;
                }


            }
        }
        public void StopRun()
        {
            cancelSequence.Cancel();
        }

        /// <summary>
        /// transition from loop control to manual, then move the plunger to engage the weights.
        /// </summary>
        /// <param name="stepperMove"></param>
        public void StopAutoControlAndMoveStepper(double stepperMove)
        {
			if (Controller.Controlling)
			{
				Controller.EngageManualControl();
				Switchboard.PlungMoveTo(-(Switchboard.PlungPos - stepperMove), Switchboard.PlungMaxSpeed);
			}
        }


        /// <summary>
        /// handles the overal logic associated with running a sequence
        /// </summary>
        /// <returns></returns>
        private async Task SequenceHandlerAsync(bool compression)
        {
            Logger.Trace("SequenceHandler Begin");
            var cancelToken = cancelSequence.Token;
            cancelToken.ThrowIfCancellationRequested();
            await BeginningOfSequence(cancelToken);
            for (int i = 0; i < Sequence.Count; i++)
            {
                cancelToken.ThrowIfCancellationRequested();
				// The overshoot prompt is allowed once per point.
				OvershootShutdownRequestFlag = false;
                // The retract position is computed before the new set point is sent, so the
                // controller has it when the move starts.
                Controller.RetractToPos = CalculateRetractPosition(i);
				Controller.UpdateSetPoint(Sequence[i].Item1, compression);
                // Samples from the previous point are discarded, so readings for this point only
                // use data gathered after the set point changed.
                if (LookbackDataQueue.Any())
                {
                    cancelToken.ThrowIfCancellationRequested();
                    LookbackDataQueue.Clear();
                }
				if (SettledLookbackDataQueue.Any())
				{
					cancelToken.ThrowIfCancellationRequested();
					SettledLookbackDataQueue.Clear();
				}

				//if any of the connected meters are cameras, start recording
				foreach (var camera in UUTs.Where(x => x.meter != null && x.meter.GetType() == typeof(Meters.Camera)).ToList())
				{
					var timeStamp = DateTime.Now.ToString("yy,MM,dd;HH,mm,ss");
					// The point number comes from the first UUT's current run, so CalDataListRaw
					// must already have a row for this run, which RunSetup adds.
					var fileName = $"{camera.name} - {timeStamp} - Run {RunNumber} Point {CalDataListRaw[0][RunNumber - 1].Item3.Count}.mp4v";
					(camera.meter as Meters.Camera).StartCapture(Path.Combine(Path.Combine(ConfigReaderWriter.fileDir, "Videos"),fileName));
				}

                Stopwatch watchdog = new Stopwatch();
                watchdog.Start();
                //wait for conditions to be met for a valid reading (set point reached, sufficient data in lookback queues, system not still settling down)
                while (!EvaluateIfReadyForReading(i))
                {
                    // This loop breaks on cancellation without throwing. The
                    // ThrowIfCancellationRequested after the loop is what actually ends the
                    // sequence.
                    if (cancelToken.IsCancellationRequested) {

                        break;
                    }
                    
                    if (TotalSetPointLbs == 0) watchdog.Restart();
                    if (!Controller.Contact && Switchboard.PumpSpeed != 0 && watchdog.Elapsed.TotalSeconds > PressureBuildTimeoutSeconds && TotalSetPointLbs != 0) //we are definitely stuck for too long.  Flag it for cancellation
                    {
                        Logger.Trace($"Watchdog Tripped: {watchdog.Elapsed.TotalSeconds}");
                        PressureBuildWatchdogTimedout = true;
                    }

                    await Task.Delay(100);

                } 
                watchdog.Reset();
                cancelToken.ThrowIfCancellationRequested();
					
				Logger.Trace("Ready For Reading");
				
                //Dispatch read all UUTs simultaneously:
                var readingTasks = new List<Task>();
                // All UUTs are read concurrently. Each TakeReading appends to its own
                // CalDataListRaw row.
                for(int j=0; j<UUTs.Count;j++)
                {
                    readingTasks.Add(TakeReading(i, j));
                }
                await Task.WhenAll(readingTasks);
                //exit manual state if necessary
				if (Controller.CurrentAutomateState == StateMachine.AutomateState.InManualState) Controller.DisengageManualControl();


				//update the UI about a completed point for calibration runs
				if (CurrentRunType != RunType.Exercise && CurrentRunType != RunType.Tuning && CurrentRunType!=RunType.TempTuning && CurrentRunType!=RunType.PressureSensorCal)
                {
                    NewCalPointAvailable.Invoke(this, new EventArgs());
                }

                //managing the pressure sensor calibration stuff
                if (CurrentRunType == RunType.PressureSensorCal)
                {
                    if (Sequence[i].Item1 == 0)
                    {
                        PressureSensorCalZeroReading = Controller.LoopPress;
                    }
                    else
                    {
                        PressureSensorCalSecondPressure = Controller.JackPress;
                        PressureSensorCalSecondReading = Controller.LoopPress;
                    }
                }

                // Sequence can be edited while a run is in progress. An empty sequence ends the
                // loop.
                if (Sequence.Count == 0) break; //to allow in-run removal of the last point so the sequence ends automatically
            }
        }
        /// <summary>
        /// Handles all pre-run functions, namely, setting the initial retract position, starting the control loop,
        /// clearing the lookback queues, and taking the initial readings.
        /// </summary>
        /// <returns></returns>
        private async Task BeginningOfSequence(CancellationToken cancelToken)
        {
            Logger.Trace("Beginning Sequence");
            //set initial unloading position
            Controller.RetractToPos = CalculateRetractPosition(0);
            Controller.UpdateSetPoint(0, false);
            if (!Controller.Controlling)
            {
                Logger.Trace("Starting Loop");
                Controller.Start();
                Controller.Controlling = true;
            }
            //attempt to clear the Queues.  Sometime after a cancelation, they are still being written to after the first clearing attempt
            if (LookbackDataQueue.Any()) {
                cancelToken.ThrowIfCancellationRequested();
                LookbackDataQueue.Clear(); }
            if (SettledLookbackDataQueue.Any()) {
                cancelToken.ThrowIfCancellationRequested();
                SettledLookbackDataQueue.Clear(); }

            if (CurrentRunType == RunType.Manual || CurrentRunType == RunType.Automated)
            {
                //take the initial reading
                if (Sequence[0].Item1 != 0)
                {
                    await GetInitialReadings(cancelToken);
                }
            }
        }

        /// <summary>
        /// A reading is ready only when the settled queue holds more than NumberOfAverageReadings
        /// samples. The time span is measured from the oldest settled sample to the sample just
        /// before the newest N, so the averaged samples are not counted in the hold time. With N=5
        /// and a hold time of 10 s, the readings before the last five must span at least 10 s.
        /// </summary>
        public bool EvaluateIfReadyForReading(int point)
        {
            if (SettledLookbackDataQueue.Count > NumberOfAverageReadings)
            {
                // An infinite hold time means the point is never ready from this check. It waits
                // for a manual action instead of a timer.
                if (double.IsInfinity(Sequence[point].Item2)) return false;// if set to require button press instead of time-based

                //Determine weather or not sufficient time has passed in the equilibrium zone

                bool enough_time_in_area = (SettledLookbackDataQueue.ElementAt(SettledLookbackDataQueue.Count - NumberOfAverageReadings - 1).TimeStamp - SettledLookbackDataQueue.ElementAt(0).TimeStamp).TotalMilliseconds >= Convert.ToInt32(Sequence[point].Item2) * 1000;

                // The set point counts as reached only if the settled jack pressure has been both
                // at or below and at or above the set point, meaning it crossed it.
                bool hit_set_pressure = (SettledLookbackDataQueue.Any(x => x.JackPress <= Controller.SetPoint) && (SettledLookbackDataQueue.Any(x => x.JackPress >= Controller.SetPoint)));

                //require the system to physically reach the setpoint before reading
                if ((CurrentRunType == RunType.Tuning || CurrentRunType == RunType.TempTuning || CurrentRunType == RunType.PressureSensorCal || CurrentRunType == RunType.Exercise) || !ReachSetPointForReading) hit_set_pressure = true;
                // Zero-load points never need to reach the set point. Only the hold time applies
                // to them.
                return enough_time_in_area && (hit_set_pressure || Sequence[point].Item1 == 0);
            }
            else return false;
        }

        /// <summary>
        /// duplicate the current manual point, removing the hold time from the active copy so a reading is taken now
        /// </summary>
        public void TakeSingleReadingManual()
        {
            // The active point's hold time is set to zero so it reads immediately. The copy added
            // after it keeps the original hold time for the next reading.
            Sequence.Add((Sequence[Sequence.Count - 1].Item1, Sequence[Sequence.Count - 1].Item2));
            Sequence[Sequence.Count - 2] = (Sequence[Sequence.Count - 2].Item1, 0);
        }

        /// <summary>
        /// This function takes a reading from a UUT, using the appropriate method
        /// it is designed to support asynchronous dispatch, as each UUT may require a different method of reading
        /// </summary>
        /// <param name="sequenceIndex"></param>
        /// <param name="uutIndex"></param>
        public async Task TakeReading(int sequenceIndex, int uutIndex)
        {
            if (CurrentRunType == RunType.Exercise || CurrentRunType == RunType.Tuning || CurrentRunType == RunType.TempTuning || CurrentRunType == RunType.PressureSensorCal)
            {
                //exercise handling
                if (CurrentRunType == RunType.Exercise && Sequence[sequenceIndex].Item1 == 0 && uutIndex == 0)
                {
                    CurrentExerciseRun++; //exercise runs are now unloading

                }
                else if (CurrentRunType == RunType.Exercise && Sequence[sequenceIndex].Item1 == safetyPointRatio * Sequence.Select(x => x.Item1).ToList().Max() && uutIndex == 0)
                {
                    if (ExerciseSafetyPointHoldFlag) throw new ApplicationException("Manual Entry Flag Thrown Unexpectedly");
                    ExerciseSafetyPointHoldFlag = true;
                    ExerciseSafetyPoint(this, new EventArgs());
                    while (ExerciseSafetyPointHoldFlag) await Task.Delay(50);
                }
                return;
            }
            //UUTs
            double average = 0;
            if (UUTs[uutIndex].meter != null && UUTs[uutIndex].meter.GetType() == typeof(Meters.Camera))
            {
                (UUTs[uutIndex].meter as Meters.Camera).StopCapture();
            }
            else if (UUTs[uutIndex].meter is IMeters_UI_Reading)
            {
                average = (await UUTs[uutIndex].meter.ReadNetValueAsync())[0];
            }
            else
            {
                // Non-UI meters average the last NumberOfAverageReadings settled samples. uutIndex
                // must match the order of the UUT readings inside each sample, which comes from
                // the UUTs list.
                for (int i = 0; i < NumberOfAverageReadings; i++)
                {
                    average += SettledLookbackDataQueue.ElementAt(SettledLookbackDataQueue.Count - i - 1).UUTReadings[uutIndex].Item2;
                }
                average /= NumberOfAverageReadings;
            }

            double actualLoad = Switchboard.CurrentTotalStandardReadingLbs;
            // When the first point of the sequence is at zero load, it becomes the run's zero
            // reading. The run row is rebuilt so it carries the meter readability with an empty
            // initial reading.
            if (sequenceIndex == 0 && Sequence[sequenceIndex].Item1 == 0)
            {
                CalDataListRaw[uutIndex].RemoveAt(RunNumber - 1);
                CalDataListRaw[uutIndex].Add((UUTs[uutIndex].meter.Readability, null, new ObservableCollection<CalData>(), null));
            }
            CalDataListRaw[uutIndex][RunNumber - 1].Item3.Add(new CalData(DateTime.Now, Sequence[sequenceIndex].Item1, actualLoad, Switchboard.CurrentStandardReadings, Sequence[sequenceIndex].Item2, average, Overshoot, StepTime.TotalSeconds));
            // A final zero point is also kept in the point list. The row is rebuilt with the
            // current readability and the existing initial reading, and the final reading is left
            // null.
            if (sequenceIndex == Sequence.Count - 1 && Sequence[sequenceIndex].Item1 == 0)
            {//this is the unload the UUT reading, so it needs to be placed in the item 4 location of the calData tuple/
                var calList = CalDataListRaw[uutIndex][RunNumber - 1].Item3;
                var initialReading = CalDataListRaw[uutIndex][RunNumber - 1].InitialReading;
                CalDataListRaw[uutIndex].RemoveAt(RunNumber - 1);
                CalDataListRaw[uutIndex].Add((UUTs[uutIndex].meter.Readability, initialReading, calList, null));
            }
			await Task.Delay(50);
		}
        /// <summary>
        /// a handler to produce an unloaded reading that will have a value at the beginning of the run
        /// </summary>
        /// <returns></returns>
        private async Task GetInitialReadings(CancellationToken cancelToken)
        {
            // This waits for enough settled samples to average before the zero readings are taken.
            while (SettledLookbackDataQueue.Count < NumberOfAverageReadings)
            {
                cancelToken.ThrowIfCancellationRequested();
                await Task.Delay(100);
            }
            for (int i = 0; i < UUTs.Count; i++)
            {
                double average = 0;

				// Manual meters always record zero as their initial reading.
				if (UUTs[i].meter != null && UUTs[i].meter.GetType() == typeof(Meters.ManualMeter))
				{
					average = 0;
				}
				else
				{
					for (int j = 0; j < NumberOfAverageReadings; j++)
					{
						average += SettledLookbackDataQueue.ElementAt(SettledLookbackDataQueue.Count - j - 1).UUTReadings[i].Item2;
					}
					average /= NumberOfAverageReadings;
				}

                CalDataListRaw[i].RemoveAt(RunNumber - 1);
                CalDataListRaw[i].Add((UUTs[i].meter.Readability, new CalData(CurrentTime, 0, 0, Switchboard.CurrentStandardReadings, 0, average, 0, StepTime.TotalMilliseconds), new ObservableCollection<CalData>(), null));
                // The reference tares are set from the current standard readings at the same time
                // the initial zero is captured. The assignment sits inside the UUT loop, so it is
                // repeated once for each UUT.
                Switchboard.ReferenceTares = Switchboard.CurrentStandardReadings.Select(x => x.Item2).ToList();
            }
        }

        /// <summary>
        /// a handler to produce an unloaded reading at the end of the run
        /// </summary>
        /// <param name="cancelToken"></param>
        /// <returns></returns>
        private async Task GetFinalReading(CancellationToken cancelToken)
        {
            // Same rule as the initial reading: N settled samples must be present before
            // averaging. Manual meters record zero.
            while (SettledLookbackDataQueue.Count < NumberOfAverageReadings)
            {
                cancelToken.ThrowIfCancellationRequested();
                await Task.Delay(100);
            }
            for (int i = 0; i < UUTs.Count; i++)
            {
                double average = 0;
				if (UUTs[i].meter != null && UUTs[i].meter.GetType() == typeof(Meters.ManualMeter))
				{
					average = 0;
				}
				else
				{
					for (int j = 0; j < NumberOfAverageReadings; j++)
					{
						average += SettledLookbackDataQueue.ElementAt(SettledLookbackDataQueue.Count - j - 1).UUTReadings[i].Item2;
					}
					average /= NumberOfAverageReadings;
				}

                var calList = CalDataListRaw[i][RunNumber - 1].Item3;
                var initialReading = CalDataListRaw[i][RunNumber - 1].InitialReading;
                var initialReadability = CalDataListRaw[i][RunNumber - 1].Item1;
                // The tuple is immutable, so the run row is replaced with one that adds the final
                // reading while keeping readability, the initial reading and the points.
                CalDataListRaw[i].RemoveAt(RunNumber - 1);
                CalDataListRaw[i].Add((initialReadability, initialReading, calList, new CalData(CurrentTime, 0, 0, Switchboard.CurrentStandardReadings, 0, average, 0, StepTime.TotalMilliseconds)));
            }
        }

        /// <summary>
        /// flag to have the run continue
        /// </summary>
        /// <param name="continueBool"></param>
        public void ExerciseSafetyPointComplete(bool continueBool)
        {
            // This must only be called while a safety point is holding. Passing false cancels the
            // run before the hold is released.
            if (!ExerciseSafetyPointHoldFlag) throw new ApplicationException("Exercise Safety Point Flag Cleared Unexpectedly");
            if (!continueBool) cancelSequence.Cancel();
            ExerciseSafetyPointHoldFlag = false;
        }
        /// <summary>
        /// Handles clean-up functions necessary after the sequence is cancelled afterall the queues are cleared, send the plungers back.
        /// </summary>
        /// <returns></returns>
        private async Task CancelSequenceCleanUpAsync()
        {
            // Tuning runs temporarily divided the valve burst softness by 3, so the machine
            // parameters are restored here.
            if (CurrentRunType == RunType.Tuning || CurrentRunType == RunType.TempTuning) Controller.UpdatedMachineParameters(Machine);
            CurrentRunState = RunState.Cancelling;
            Controller.FlashLight();
			// A controlling loop is stopped. Otherwise the load is removed directly. In both cases
			// the set point then goes to zero.
			if (Controller.Controlling) await Controller.StopLoopAsync();
			else
			{
                Controller.RemoveLoad(true);
			}
			Controller.UpdateSetPoint(0, true);
            //unless this is a manual run, remove the active point and the current reading from the datalist before continuing to the end
            if (CurrentRunType != RunType.Manual)
            {
                foreach(var uut in CalDataListRaw)
                {
                    if (uut.Count > 0) uut.RemoveAt(uut.Count - 1);
                }
            }

			//stop any capture instances
			foreach (var camera in UUTs.Where(x => x.meter != null && x.meter.GetType() == typeof(Meters.Camera)).ToList()) (camera.meter as Meters.Camera).StopCapture();

			//reset readability on the reference cell
			Switchboard.RestoreReferenceMeterSettings();


			CurrentRunState = RunState.Cancelled;
            ExerciseSafetyPointHoldFlag = false;
            PressureBuildWatchdogTimedout = false;
            // This replaces the token source. The waits on IsCancellationRequested elsewhere end
            // once this happens.
            cancelSequence.Dispose();
            cancelSequence = new CancellationTokenSource();
        }
        /// <summary>
        /// Handles closing functions after the run sequence completes (all points pass)
        /// </summary>
        /// <returns></returns>
        private async Task RunCompleteHandlerAsync()
        {
            Logger.Trace("RunComplete Handle");
            // The run state is set to Ending only when the plunger is still in contact, so the UI
            // shows unloading.
            if (Controller.Contact)
            {
                CurrentRunState = RunState.Ending;
            }
            await Controller.StopLoopAsync();
            Controller.UpdateSetPoint(0, false);
            // A final zero reading is needed only when the run did not already end at zero load.
            if(Sequence[Sequence.Count-1].Item1 != 0) await GetFinalReading(cancelSequence.Token);

			await Controller.StopLoopAsync();

            ExerciseSafetyPointHoldFlag = false;
            PressureBuildWatchdogTimedout = false;
            cancelSequence.Dispose();
            cancelSequence = new CancellationTokenSource();
            switch (CurrentRunType)
            {
                case RunType.Automated:
                    Controller.TurnLightOn();
                    break;
                case RunType.Manual:
                    break;
                case RunType.Exercise:
                    Controller.TurnLightOn();
                    ClearData();
                    break;
                case RunType.Tuning:
                    Controller.TurnLightOn();
                    ClearData();
                    break;
                case RunType.TempTuning:
                    Controller.TurnLightOn();
                    //temporarily apply the measured parameters under "Temp"
                    Controller.UpdatedMachineParameters(new MachineParameters("Temp",Machine.Capacity,Machine.DisplayUnits,Machine.JackSize,Machine.JackArea,Machine.MaxSysPress,MeasuredPumpSoftness,MeasuredPlungerSoftness,MeasuredValveSoftness,MeasuredValveBurstSoftness,Machine.MaxPumpSpeed));
                    ClearData();
                    break;
                case RunType.PressureSensorCal:
                    Controller.TurnLightOn();
                    // If any pressure-sensor calibration value is missing, all three are reset
                    // together, so a partial pair is never used.
                    if (double.IsNaN(PressureSensorCalZeroReading) || double.IsNaN(PressureSensorCalSecondPressure) || double.IsNaN(PressureSensorCalSecondReading))
                    {
                        PressureSensorCalZeroReading = double.NaN;
                        PressureSensorCalSecondPressure = double.NaN;
                        PressureSensorCalSecondReading = double.NaN;
                    }    
                    ClearData();
                    NewInstrument();
                    break;
            }
            CurrentRunState = RunState.Complete;
			Switchboard.RestoreReferenceMeterSettings();
		}

        private double GetSoftness(StateMachine.SoftnessTypes type, double defaultValue)
        {
            try
            {
                return Controller.GetSoftness(type);
            }
            catch (ApplicationException)
            {
                return defaultValue;
            }
        }

        public void TurnOffLight()
        {
            Controller.TurnLightOff();
        }
        public void TurnOnLight()
        {
            Controller.TurnLightOn();
        }

        public void ClearData()
        {
            CalDataListRaw.Clear();
            CalDataListReferenceReadingsCorrected.Clear();
            CalDataListReferenceAndUUTReadingsCorrected.Clear();
        }

        public void UpdatePressureSensorCalibration()
        {
            ConfigReaderWriter.WriteSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PressSensCal, Controller.UpdatePressureSensorCalibration(PressureSensorCalZeroReading, PressureSensorCalSecondPressure, PressureSensorCalSecondReading).Select(x => x.ToString()).ToList());
            PressureSensorCalZeroReading = double.NaN;
            PressureSensorCalSecondPressure = double.NaN;
            PressureSensorCalSecondReading = double.NaN;
        }

        public void ReadUUTs(object sender, EventArgs e)
        {
            _ = ReadUUTsThreadAsync(new EventHandler(UUTReadErrorHandler));
        }
        /// <summary>
        /// loop through all UUTs, getting a current reading from them
        /// the next 3 or so functions work together to help this be asynchronously called without worrying about
        /// getting a valid reading everytime
        /// </summary>
        /// <returns></returns>

        public async Task ReadUUTsThreadAsync(EventHandler errorEvent)
        {
            // A pending cancellation or a read already in progress skips this call. Overlapping
            // timer ticks are dropped, not queued.
            if (cancelSequence.IsCancellationRequested) return;
            if (UUTsBeingReadFlag) return;
            try
            {
                UUTsBeingReadFlag = true;
                var readings = new List<(string,double)>();
                // With no UUTs, a single empty reading is added. This keeps CurrentUUTsReadings
                // non-empty, so settled samples can still be enqueued.
                if (UUTs.Count == 0) readings.Add(("",0)); //if no UUTs are selected, just return 0 for any readings
                else
                {
					 
                    for (int i = 0; i < UUTs.Count; i++)
                    {
                        // UI-read meters, cameras and null meters contribute 0 here. Their actual
                        // value comes from TakeReading.
                        if (UUTs[i].meter == null || UUTs[i].meter is IMeters_UI_Reading || UUTs[i].meter.GetType() == typeof(Meters.Camera)) readings.Add((UUTs[i].name,0)); //if the meter is null, just return 0, and if its a frontend-read meter, also just return 0, as it will read itself when the turn comes up
                        //if the meter is a meterchannel, and within the switchboard there is a spot where the switchbiard values replace the readings, then update the reading to the channel value from the switchboard
                        else if (UUTs[i].meter.GetType() == typeof(MeterChannel) && Switchboard.UUTsForSwitchboardToRead.Contains((UUTs[i].meter as MeterChannel, UUTs[i].ChannelID)))
                        {
                            //only fill values if the switchboard has already filled the values; until then this set of readings is skipped.  This only lags behind by one reading.
                            if (Switchboard.CurrentReadingsForUUTsForSwitchboardToRead.Count== Switchboard.UUTsForSwitchboardToRead.Count) readings.Add((UUTs[i].name, Switchboard.CurrentReadingsForUUTsForSwitchboardToRead.Single(x => x.Item1 == UUTs[i].meter).Item2));
                            else return;
                        }
                        else readings.Add((UUTs[i].name, (await UUTs[i].meter.ReadNetValueAsync(new List<string> {UUTs[i].ChannelID}))[0])); //get the reading
                    }
                }
                // The whole list is replaced instead of being edited in place, so NewDataRecieved
                // copies a complete set.
                CurrentUUTsReadings = readings;
                return;
            }
            catch (Exception e)
            {
                errorEvent(e, new EventArgs());
                return;
            }
            finally
            {
                UUTsBeingReadFlag = false;
            }

        }
        /// <summary>
        /// responds to the UUReadError event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void UUTReadErrorHandler(object sender, EventArgs e)
        {
            // While a run is running, this cancels it and blocks the calling thread until cleanup
            // replaces the token source. With no run, there is nothing to cancel.
            if (CurrentRunState == RunState.Running)
            {
                cancelSequence.Cancel();
                while (cancelSequence.IsCancellationRequested) Thread.Sleep(500); //waith for the cancellation to have no longer been requested since slow clearing a queue.
            }
            FatalError(this, new GeneralEventArgs("Run Canceled.  UUT Read Error" + "\r" + "\r" + sender.ToString(), 0));
        }

        /// <summary>
        /// This is the function that responds to every new reading from the switchboard
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void NewDataRecieved(object sender, EventArgs e)
        {


            // Every new data tick adds the summed reference load with its time. The while loop
            // then drops entries older than the filter time but always keeps at least one. With a
            // filter time of "2" and ticks every 250 ms, about 8 to 9 samples stay queued for
            // StandardLoadsFiltered to average.
            ReferenceFilterQueue.Enqueue((DateTime.Now, Switchboard.CurrentTotalStandardReadingLbs));
            while (ReferenceFilterQueue.Count > 1 && (DateTime.Now - ReferenceFilterQueue.Peek().Item1).TotalSeconds > Convert.ToDouble(ReferenceDisplayFilterTime)) ReferenceFilterQueue.Dequeue();
			// Lookback and safety checks only run while the controller loop is controlling and has
			// produced at least one lookback sample. The derivative is taken from its last
			// element, so an empty controller queue would throw here.
			if (Controller != null && Controller.Controlling && (Controller.LookbackDataQueue.Count != 0))
            {
                LookbackDataQueue.Enqueue(new LookbackData(
                    Controller.CurrentScanTime,
                    Controller.JackPress,
                    Controller.LookbackDataQueue.ElementAt(Controller.LookbackDataQueue.Count - 1).JackPressureDeriv
                    ));
                // The settled queue holds only samples taken while the system is settled. Any
                // unsettled tick clears it, so EvaluateIfReadyForReading only ever sees an
                // unbroken settled stretch.
                if (SystemSettled)
                {
                    testTimer.Start();
                    // A settled sample is enqueued only when a fresh UUT reading set exists.
                    // CurrentUUTsReadings is cleared right after it is copied, so each UUT reading
                    // goes into at most one settled sample.
                    if (CurrentUUTsReadings.Count > 0 && ReadingPossible)
                    {
                        SettledLookbackDataQueue.Enqueue(new UUTLookbackData(
                            Controller.CurrentScanTime,
                            Controller.JackPress,
                            Controller.LookbackDataQueue.ElementAt(Controller.LookbackDataQueue.Count - 1).JackPressureDeriv,
                            new List<(string, double)>(CurrentUUTsReadings)
                            ));
                        CurrentUUTsReadings.Clear();
					}
                }
                else
                {
                    testTimer.Reset();
                    if (SettledLookbackDataQueue.Any())
                    {
                        SettledLookbackDataQueue.Clear();
                    }
                }
                // Once a cancellation is pending, the overload and timing checks below are
                // skipped. This keeps late samples still arriving in the queue from raising a
                // second cancel or a second FatalError.
                if (cancelSequence.IsCancellationRequested) return; //dont react to any of the following inputs if this run has already been canceled - if they are stll being written to the queue

                // The machine and reference limits are 105% of capacity (SystemSafeOverload). For
                // example, a 25000 lbf machine cancels the run above 26250 lbf.
                var systemMaxCap = Machine.Capacity * SystemSafeOverload;
                var referenceMaxCap = ReferenceCapacity * SystemSafeOverload;
				if (Switchboard.CurrentTotalStandardReadingLbs > systemMaxCap)
                {
                    Logger.Trace($"Run Canceled, machine overload. Standard Load: {Switchboard.CurrentTotalStandardReadingLbs}, Machine Capacity: {Machine.Capacity}");
                    // Each hard stop cancels the run first, then waits until
                    // CancelSequenceCleanUpAsync swaps in a new token source, and only then raises
                    // FatalError. The UI therefore sees the error after cleanup has started.
                    cancelSequence.Cancel();
                    while (cancelSequence.IsCancellationRequested) await Task.Delay(500); //wait for the cancellation to have no longer been requested since slow clearing a queue.
                    FatalError(this, new GeneralEventArgs("Run Canceled.  Load Exceeded Machine Capacity", 0));
                    return;
                }
                if (Switchboard.CurrentTotalStandardReadingLbs > referenceMaxCap)
                {
                    Logger.Trace($"Run Canceled, reference overload. Standard Load: {Switchboard.CurrentTotalStandardReadingLbs}, Reference Capacity: {Switchboard.ReferenceCapacity}");
                    cancelSequence.Cancel();
                    while (cancelSequence.IsCancellationRequested) await Task.Delay(500); //wait for the cancellation to have no longer been requested since slow clearing a queue.
                    FatalError(this, new GeneralEventArgs("Run Canceled.  Load Exceeded Reference Cell Capacity", 0));
                    return;
                }
                if (PressureBuildWatchdogTimedout)
                {
                    Logger.Trace($"Run Canceled.  System took too long to build pressure.  Check machine setup. Contact: {Controller.Contact} PumpSpeed: {Switchboard.PumpSpeed} PressureTimeout: {PressureBuildTimeoutSeconds} Set point: {TotalSetPointLbs}");
					cancelSequence.Cancel();
                    while (cancelSequence.IsCancellationRequested) await Task.Delay(500); //wait for the cancellation to have no longer been requested since slow clearing a queue.
                    FatalError(this, new GeneralEventArgs("Run Canceled.  System took too long to build pressure.  Check machine setup.", 0));
                    PressureBuildWatchdogTimedout = false;
                    return;
                }
                //the jack pressure should never be far above or below the previous set point a the beginning of the next point (except in exceptional circumstances)
                if ((TotalSetPointLbs > 0 && Controller.LastSetPoint > 0 && Controller.Ascending && Controller.JackPress < Controller.LastSetPoint - UUTs.Select(x=>x.UUTcapacity).DefaultIfEmpty(ReferenceCapacity).Max() * 0.01)
                    || (!Controller.Ascending && Controller.JackPress > Controller.LastSetPoint + UUTs.Select(x=>x.UUTcapacity).DefaultIfEmpty(ReferenceCapacity).Max() * 0.01))
                {
                    Logger.Trace($"Run Canceled, Excessive Overshoot. JackPress: {Controller.JackPress}, LastSetPoint: {Controller.LastSetPoint}, Total Set Point: {TotalSetPointLbs}");
                    cancelSequence.Cancel();
                    while (cancelSequence.IsCancellationRequested) await Task.Delay(500); //wait for the cancellation to have no longer been requested since slow clearing a queue.
                    FatalError(this, new GeneralEventArgs("Run Canceled.  Excessive Overshoot.  Plunger Resetting issue", 0));
                    return;
                }

                //receiving a reading that exceeds the allowable overshoot but is not extreme enough to immediately cancel the run, display a persistent warning that the reading cannot be trusted
                if (TotalSetPointLbs > 0 && 
                    ((Controller.Ascending && Switchboard.CurrentTotalStandardReadingLbs > (ReferenceCapacity) * AllowableOvershootFraction + TotalSetPointLbs)
                    || (!Controller.Ascending && Switchboard.CurrentTotalStandardReadingLbs < TotalSetPointLbs - (ReferenceCapacity)*AllowableOvershootFraction)))
                {
                    Logger.Trace($"Excessive Overshoot. Standard Load: {Switchboard.CurrentTotalStandardReadingLbs}, ReferenceCapacity: {ReferenceCapacity}, Total Set Point: {TotalSetPointLbs}");
                    if (!OvershootShutdownRequestFlag)
                    {
                        OvershootShutdownRequestFlag = true;
                        ShutdownRequest(this, new GeneralEventArgs("Cancel Run?  Excessive Overshoot", 0));
                        await Task.Delay(100);
                    }

                }
                //the total applied load for each new reading should never be less than 0.  These signify for a failure in the load cell
                if (Switchboard.CurrentTotalStandardReadingLbs < -Math.Abs(ReferenceCapacity * 0.001))
                {
                    cancelSequence.Cancel();
                    Logger.Trace($"Run Canceled, negative overload. Standard Load: {Switchboard.CurrentTotalStandardReadingLbs}");
                    while (cancelSequence.IsCancellationRequested) await Task.Delay(500); //wait for the cancellation to have no longer been requested since slow clearing a queue.
                    FatalError(this, new GeneralEventArgs("Run Canceled.  Negative overload.  Check Standard and coefficients", 0));
                    return;
                }
                //none of the UUTs should see overloads or excessive overshoots
                foreach (var UUT in UUTs)
                {
                    // A UUT is allowed UutSafeOverload times its capacity, which is 110% by
                    // default. A 500 lbf UUT cancels the run above 550 lbf of reference load.
                    if (Switchboard.CurrentTotalStandardReadingLbs > UUT.UUTcapacity * UutSafeOverload)
                    {
                        Logger.Trace($"Run Canceled, UUT overload. Standard Load: {Switchboard.CurrentTotalStandardReadingLbs}, UUT Capacity: {UUT.UUTcapacity}");
                        cancelSequence.Cancel();
                        while (cancelSequence.IsCancellationRequested) await Task.Delay(500); //wait for the cancellation to have no longer been requested since slow clearing a queue.
                        FatalError(this, new GeneralEventArgs("Run Canceled.  Load Exceeded UUT Capacity", 0));
                        return;
                    }
                    if (TotalSetPointLbs > 0 &&
                        ((Controller.Ascending && Switchboard.CurrentTotalStandardReadingLbs > UUT.UUTcapacity * AllowableOvershootFraction + TotalSetPointLbs)
                        || (!Controller.Ascending && Switchboard.CurrentTotalStandardReadingLbs < TotalSetPointLbs - UUT.UUTcapacity * AllowableOvershootFraction)))
                    {
                        Logger.Trace($"Excessive Overshoot. Standard Load: {Switchboard.CurrentTotalStandardReadingLbs}, UUT Capacity: {UUT.UUTcapacity}, Total Set Point: {TotalSetPointLbs}");
						if (!OvershootShutdownRequestFlag)
						{
							OvershootShutdownRequestFlag = true;
							if (ShutdownRequest != null) ShutdownRequest(this, new GeneralEventArgs("Cancel Run?  Excessive Overshoot", 0));
							await Task.Delay(100);
						}
						


					}
                    //the jackpressure should never exceed the UUTcapacity * area at any point in the run
                    if(JackPressure * Machine.JackArea > UUT.UUTcapacity && Switchboard.PumpSpeed > 0)
                    {
                        Logger.Trace($"Run Canceled, pressure mismatch. Jack Pressure: {JackPressure}, UUTCap: {UUT.UUTcapacity}, PumpSpeed: {Switchboard.PumpSpeed}");
                        cancelSequence.Cancel();
                        while (cancelSequence.IsCancellationRequested) await Task.Delay(500); //wait for the cancellation to have no longer been requested since slow clearing a queue.
                        FatalError(this, new GeneralEventArgs("Run Canceled, pressure mismatch.  Check Standard", 0));
                        return;
					}
                }
                //the difference between the jackpressure and loopprssure should never exceed a set amount.  this usually denotes an error in the machine file or standard coefficients
                double allowablePressureDifference;
                try
                {
                    // The allowed loop-to-jack difference is 4% of the rated pressure of the
                    // selected jack size, that is capacity divided by area. An unknown JackSize
                    // makes Single throw, which cancels the run as an invalid machine file.
                    allowablePressureDifference = 0.04 * Parameters.MachineParameters.JackList.Single(x => x.Size == Machine.JackSize).Capacity / Parameters.MachineParameters.JackList.Single(x => x.Size == Machine.JackSize).Area;
                }
                catch (InvalidOperationException)
                {
                    Logger.Trace("Run Canceled, Invalid machine file.");
                    cancelSequence.Cancel();
                    while (cancelSequence.IsCancellationRequested) await Task.Delay(500); //wait for the cancellation to have no longer been requested since slow clearing a queue.
                    FatalError(this, new GeneralEventArgs("Invalid Machine File", 0));
                    return;
                }
                // This takes the newest loop pressure that is at least 250 ms older than the
                // latest sample. If no sample is that old, it falls back to the oldest one held.
                var loopPressureLookbackTime = new TimeSpan(0, 0, 0, 0, 250); //make a rolling average of the loop pressure, as it channges a lot during the run
                double loopPressure;
                try
                { loopPressure = Controller.LookbackDataQueue.Last(x => Controller.LookbackDataQueue.Last().TimeStamp - x.TimeStamp > loopPressureLookbackTime).LoopPressure; }
                catch (InvalidOperationException)
                {
                    loopPressure = Controller.LookbackDataQueue.ElementAt(0).LoopPressure;
                }

                // The mismatch check is skipped at a zero set point, while the plunger is
                // resetting, during pressure-sensor calibration, and when the slow-drain valve
                // state is false.
                if (((loopPressure < JackPressure - allowablePressureDifference || loopPressure > JackPressure + allowablePressureDifference) && (TotalSetPointLbs != 0 && !Controller.ResettingPlung && CurrentRunType != RunType.PressureSensorCal) && Switchboard.SysSlowDrainValveState))
                {
                    Logger.Trace($"Run Canceled, pressure mismatch. Jack Pressure: {JackPressure}, Loop Pressure: {loopPressure}, Allowable Difference: {allowablePressureDifference}");
                    cancelSequence.Cancel();
                    while (cancelSequence.IsCancellationRequested) await Task.Delay(500); //wait for the cancellation to have no longer been requested since slow clearing a queue.
                    FatalError(this, new GeneralEventArgs("Run Canceled, pressure mismatch.  Check Standard", 0));
                    return;
                }
                // If contact is not made within MaxContactTime (one minute) of a step with a
                // nonzero set point, the run is cancelled.
                if (TotalSetPointLbs > 0 && !Controller.Contact && StepTime > MaxContactTime)
                {
                    Logger.Trace($"Run Canceled, pressure build time. Step Time: {StepTime}, MaxContactTime: {MaxContactTime}");
                    cancelSequence.Cancel();
                    while (cancelSequence.IsCancellationRequested) await Task.Delay(500); //wait for the cancellation to have no longer been requested since slow clearing a queue.
                    FatalError(this, new GeneralEventArgs("Run Canceled.  System is taking too long to build load.  Check machine gap and manual valves.", 0));
                    return;
                }
                // A false tank low-level state cancels the run.
                if (!Switchboard.TankLowLevelState)
                {
                    Logger.Trace($"Run Canceled, tank low level");
                    cancelSequence.Cancel();
                    while (cancelSequence.IsCancellationRequested) await Task.Delay(500); //wait for the cancellation to have no longer been requested since slow clearing a queue.
                    FatalError(this, new GeneralEventArgs("Run Canceled.  Oil reservoir low.", 0));
                    return;
                }
                
            }
            // NewDataAvailable fires on every tick, including ticks where the control-only block
            // above was skipped.
            if (NewDataAvailable != null) NewDataAvailable(this, new EventArgs());   //let the UI know to update data values
        }


        /// <summary>
        /// This function tells all reference cells to find their zero point for future readings
        /// </summary>
        public void TareStandard()
        {
            foreach (var reference in References) reference.Item1.Tare();
        }

        /// <summary>
        /// this function tells all UUTs to find their zeo point for future readings
        /// </summary>
        public void TareUUTs(List<string> UUTsToTare = null)
        {
            if (UUTs.Count == 0) return;
            if (UUTsToTare == null)
            {
                UUTsToTare = new List<string>();
                foreach (string sn in UUTs.Select(x => x.meter.SerialNumber)) UUTsToTare.Add(sn);
            }
            foreach (var sn in UUTsToTare)
            {
                foreach (var UUT in UUTs.Where(x => x.meter.SerialNumber == sn)) UUT.meter.Tare();
            }
        }

        /// <summary>
        /// this handles cancelling events, declares a fatal run error, and writes it to a logger.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void FatalErrorHandler(object sender, GeneralEventArgs e)
        {
            //finish cleanup
            try
            {
                await CancelSequenceCleanUpAsync();
            }
            catch(Exception)
            {
                try
                {
                    // If cleanup fails, the load is removed as a fallback. The finally block calls
                    // RemoveLoad again in every case.
                    Controller.RemoveLoad(false); //loop will remain controlling if there is a faliure
                }
                catch (Exception ex)
                {
                    FatalError(this,new(ex.Message,0));
				}
			}
            finally
            {
				try
				{
					Controller.RemoveLoad(false); //loop will remain controlling if there is a faliure
				}
				catch (Exception ex)
				{
					FatalError(this, new(ex.Message, 0));
				}
			}

            while(cancelSequence.IsCancellationRequested) await Task.Delay(100);  //wait for the cancellation to execute

            //send the event regardless!
            FatalError(sender, e);
        }
        public void NewInstrument()
        {
            if (Controller != null) Controller.NewInstrument(Machine);
        }

        public void Dispose()
        {
            if (Controller != null) Controller.Dispose();
            foreach (var meter in OpenMeters) if (meter != null) meter.Dispose();
            foreach (var meter in UUTs.Select(x => x.meter)) if (meter != null) meter.Dispose();
            KillReferenceReadings = true;
            foreach (var reference in References) reference.Item1.Dispose();
            if (Switchboard != null) Switchboard.Dispose();
        }

        /// <summary>
        /// open the supplied config file and load pressure sensor coefficients
        /// </summary>
        /// <returns></returns>
        private List<double> LoadPressureSensorCoeffs()
        {
            try
            {
                var config = ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PressSensCal);
                var coefs = new List<double>();
                foreach (var coef in config)
                {
                    coefs.Add(Convert.ToDouble(coef));
                }
                return coefs;
            }
            catch (FileFormatException)
            {
                throw;
            }
            catch (FormatException)
            {
                throw new FileFormatException("Invalid System Config File");
            }
        }

        /// <summary>
        /// open the supplied config file and load the plunger speed map.
        /// </summary>
        /// <returns></returns>
        private double[,] LoadPlungerMaxSpeedMap()
        {


            try
            {
                var plungerSpeedMapList = ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PlungerSpeedMap);
                double[,] map = new double[plungerSpeedMapList.Count, 2]; //initialize an empty matrix for the loaded map
                //convert the given file data into a usable 2D array
                for (int i = 0; i < plungerSpeedMapList.Count; i++)
                {
                    map[i, 0] = Convert.ToDouble(plungerSpeedMapList[i].Split(',')[0]);
                    map[i, 1] = Convert.ToDouble(plungerSpeedMapList[i].Split(',')[1]);
                }
                return map;
            }
            catch (FileFormatException)
            {
                throw new FileFormatException("Invalid System Config File");
            }
            catch (ArgumentOutOfRangeException)
            {
                throw new FileFormatException("Invalid System Config File");
            }
        }

        /// <summary>
        /// open the supplied config file and load the pump speed map
        /// </summary>
        /// <returns></returns>
        private double[,] LoadPumpMinSpeedMap()
        {

            try
            {
                var pumpMinSpeedMapList = ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PumpMinSpeedMap);
                double[,] map = new double[pumpMinSpeedMapList.Count, 2]; //initialize an empty matrix for the loaded map
                //convert the given file data into a usable 2D array
                for (int i = 0; i < pumpMinSpeedMapList.Count; i++)
                {
                    map[i, 0] = Convert.ToDouble(pumpMinSpeedMapList[i].Split(',')[0]);
                    map[i, 1] = Convert.ToDouble(pumpMinSpeedMapList[i].Split(',')[1]);
                }
                return map;
            }
            catch (FileFormatException)
            {
                throw new FileFormatException("Invalid System Config File");
            }
            catch (ArgumentOutOfRangeException)
            {
                throw new FileFormatException("Invalid System Config File");
            }
        }
        /// <summary>
        /// On each time the function is called, calculate the plunger retracting position
        /// </summary>
        /// <param name="currentPoint"></param>
        /// <returns></returns>
        private double CalculateRetractPosition(int currentPoint)
        {
            var loadSeq = new List<double>();
            double retractPoint = 0;
            // At the end of the sequence the retract position is 0.
            if (currentPoint == Sequence.Count)
            {
                retractPoint = 0; //at the end of the sequence, just unload
            }
            else
            {
                for (int i = currentPoint; i < Sequence.Count; i++)
                {
                    // The look-ahead stops at the next zero-load point, because the plunger resets
                    // there anyway.
                    if (i != currentPoint && Sequence[i].Item1 == 0) break; //if the sequence contains a zero - its time to unload before the next round, so use that plungernext time.
                    loadSeq.Add(Sequence[i].Item1 / Machine.JackArea);//add all of the points to the list - using concentric circle surface area, so same as converting raw jackpressure to plunger pos
                }

				//we have a list of jackpressures desired in upcoming points
				//find the plunger position that would give us the first pressure without retracting, than find the others based on speed at the detereminted pressures.
				//normalize to a range of 0-1, and use as a retracting position
				var plannedPositions = new List<double>();
                for (int i = 0; i < loadSeq.Count; i++)
                {
                    int direction;
                    // The first point of a run always counts as ascending. After that, direction
                    // comes from comparing each load with the one before it.
                    if (i + currentPoint == 0) direction = 1; //point a the beginning of the run, so the point is increasing
                    else if (Sequence[i + currentPoint].Item1 > Sequence[i + currentPoint - 1].Item1) direction = 1;
                    else direction = -1;
                    if ( i == 0)
                    {
                        plannedPositions.Add(0);
                    }
                    if (loadSeq.ElementAt(i) == 0) continue;
                    // Descending steps are weighted 1.5 times. Every step is scaled by the number
                    // of points in the look-ahead window.
                    var positionChange = SoftnessCalcs.GetControlDerivRatio(1, loadSeq.ElementAt(i)) * loadSeq.Count * ( direction == -1 ? 1.5 : 1);
                    plannedPositions.Add(plannedPositions.ElementAt(plannedPositions.Count - 1) + direction * positionChange);
                    // The loop breaks one point before the next zero, not right at it.
                    if (i+1 < loadSeq.Count-1 && loadSeq.ElementAt(i + 1) == 0) break; //if we hit a zero after the next point, break off there.  Breaking immediately for 0 leads to collisions.
                }


				// Planned positions are normalised to the 0 to 1 range. A flat plan, with a zero
				// range, uses a divisor of 1 to avoid dividing by zero. The result is clamped to
				// 0.125 to 0.5. For example, positions {0, 2, 4} normalise to {0, 0.5, 1}, and the
				// first value 0 becomes 0.125.
				var normalizationFactor = plannedPositions.Max() - plannedPositions.Min();
				if (normalizationFactor == 0) normalizationFactor = 1;
				plannedPositions = plannedPositions.Select(x=> (x - plannedPositions.Min()) / normalizationFactor).ToList();
                retractPoint = plannedPositions.ElementAt(0);
                if (retractPoint < 0.125) retractPoint = 0.125;
                else if (retractPoint > 0.5) retractPoint = 0.5;

            }
            return retractPoint;
        }
        private async Task ReferenceAndUUTReadingLoop()
        {

            await Task.CompletedTask;
            while (!KillReferenceReadings)
            {
                // Polling only happens while the controller loop is idle. While it controls, the
                // controller's NewDataAvailable event drives readings instead.
                if (Controller != null && !Controller.Controlling)
                {
                    try
                    {
                        Parallel.Invoke(
                        () => ReadUUTs(this, new EventArgs()),
                        () => Switchboard.GetCurrentTotalStandardReadingLbs());
                        // NewDataRecieved is only called here when something is subscribed to
                        // NewDataAvailable.
                        if (NewDataAvailable != null) NewDataRecieved(this, new EventArgs());
                    }
                    catch (Exception ex)
                    {
                        Logger.Trace("Reference/UUT reading loop error: " + ex.Message);
                    }
                }
                await Task.Delay(250);
            }
        }

        /// <summary>
        /// handles updating the duplicated calibration data that has corrections applied to it
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpdateCalDataLists(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            Logger.Trace("Updatecaldatalists");
            System.Diagnostics.Debug.WriteLine("Updatecaldatalists");
            if (CalDataListRaw.Count > 0 && (CalDataListRaw[0].GetType() != typeof(ObservableCollection<(double? Readability, CalData InitialReading, ObservableCollection<CalData>, CalData FinalReading)>))) throw new Exception("Invalid CalDataList Type");
	    // Removals are ignored. Rows that are rebuilt by RemoveAt followed by Add get recalculated
	    // on the Add.
	    if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove) return;
            // This hooks new UUT rows and new run rows, so that additions to each point list also
            // trigger a recalculation.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add && CalDataListRaw.Count > 0 && sender.GetType() == CalDataListRaw.GetType())
            {
                CalDataListRaw[CalDataListRaw.Count - 1].CollectionChanged += UpdateCalDataLists;
            }
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add && CalDataListRaw[0].Count > 0 && sender.GetType() == CalDataListRaw[0].GetType())
            {
                (sender as ObservableCollection<(double? Readability, CalData InitialReading, ObservableCollection<CalData>, CalData FinalReading)>)[(sender as ObservableCollection<(double? Readability, CalData InitialReading, ObservableCollection<CalData>, CalData FinalReading)>).Count - 1].Item3.CollectionChanged += UpdateCalDataLists;
            }

            try
            {
                //verify each has the same number of points
                int numberOfDataPointsFirstRun = CalDataListRaw[0][0].Item3.Count + (CalDataListRaw[0][0].Item2 == null ? 0 : 1) + (CalDataListRaw[0][0].Item4 == null ? 0 : 1);

                if (CalDataListRaw.All(uut => (uut.All(run => (run.Item3.Count + (run.Item2 == null ? 0 : 1) + (run.Item4 == null ? 0 : 1)) == numberOfDataPointsFirstRun))))
                {
                    (CalDataListReferenceReadingsCorrected, CalDataListReferenceAndUUTReadingsCorrected) = CorrectCalData(CalDataListRaw);
                }
            }
            catch (ArgumentOutOfRangeException)
            {//do not corrected data
            }
        }
        /// <summary>
        /// using available calibration correction capabilities, correct the raw calData in every possible way, based on how many reference cells are present and the data available
        /// </summary>
        /// <param name="calDataRaw"></param>
        /// <returns></returns>
        public (List<List<List<CalData>>>, List<List<List<CalData>>>) CorrectCalData(ObservableCollection<ObservableCollection<(double? Readability, CalData InitialReading, ObservableCollection<CalData>, CalData FinalReading)>> calDataRaw)
        {
            Logger.Trace("correctingcal data start");
            System.Diagnostics.Debug.WriteLine("correctingcal data");
            var referenceReadingCorrected = new List<List<List<CalData>>>();
            var allReferenceCorrected = new List<List<List<CalData>>>();

            //conversions between reference readings and loads, based on the first reference cell's parameters
            Converter<(double, CalibrationCalcs.CalibrationCalcs.LoadUnits), (double, CalibrationCalcs.CalibrationCalcs.LoadUnits)> readingToLoad = x => (Helpers.UnitsHelpers.ConvertUnits(Parameters.ParameterCalculations.ConvertToLbs(x.Item1, calDataRaw[0][0].Item3[0].referenceReadings[0].Item3), "lbf", x.Item2.name), x.Item2);
            Converter<(double, CalibrationCalcs.CalibrationCalcs.LoadUnits), (double, CalibrationCalcs.CalibrationCalcs.LoadUnits)> loadToReading = x => (Parameters.ParameterCalculations.ConvertToMVV(Helpers.UnitsHelpers.ConvertUnits(x.Item1, x.Item2.name, "lbf"), calDataRaw[0][0].Item3[0].referenceReadings[0].Item3), x.Item2);
            Converter<(double, CalibrationCalcs.CalibrationCalcs.LoadUnits), (double, CalibrationCalcs.CalibrationCalcs.LoadUnits)> zeroLoad = x => (0, x.Item2);
            Converter<(double, CalibrationCalcs.CalibrationCalcs.TempUnits), (double, CalibrationCalcs.CalibrationCalcs.LoadUnits)> zeroTemp = x => (0, CalibrationCalcs.CalibrationCalcs.PoundForce);

            for (int i = 0; i < calDataRaw.Count; i++)
            {

                //populate a list of raw data for each uut
                List<List<CalibrationCalcs.CalibrationCalcs.RawDataPoint>> uutRawData = new List<List<CalibrationCalcs.CalibrationCalcs.RawDataPoint>>();
                //populate a list of corrected data for each uut
                referenceReadingCorrected.Add(new List<List<CalData>>());
                allReferenceCorrected.Add(new List<List<CalData>>());
                for (int j = 0; j < calDataRaw[i].Count; j++)

                {
                    (double? Readability, CalData InitialReading, ObservableCollection<CalData>, CalData FinalReading) run = calDataRaw[i][j];
                    uutRawData.Add(new List<CalibrationCalcs.CalibrationCalcs.RawDataPoint>());
                    for (int k = 0; k < run.Item3.Count; k++)
                    {
                        if (k == 0 && run.InitialReading != null) //handle the unloaded point
                        {
                            //if this is the first test point, dont need to add a prepended unload point
                            if (calDataRaw[i][j].Item3[0].TargetLoadApplied != 0)
                                uutRawData[j].Add(new CalibrationCalcs.CalibrationCalcs.RawDataPoint(run.InitialReading.referenceReadings[0].Item2, 0, run.InitialReading.Reading, null, readingToLoad, loadToReading, zeroLoad, zeroLoad, zeroTemp));
                        }
                        uutRawData[j].Add(new CalibrationCalcs.CalibrationCalcs.RawDataPoint(run.Item3[k].referenceReadings[0].Item2, calDataRaw[i][j].Item3[k].TargetLoadApplied, run.Item3[k].Reading, null, readingToLoad, loadToReading, zeroLoad, zeroLoad, zeroTemp));
                        if (k == run.Item3.Count - 1 && run.Item4 != null) //handle the unload point at the end of the run
                        {
                            //no post pended unload point required if the run already ends unloaded
                            if (calDataRaw[i][j].Item3[calDataRaw[i][j].Item3.Count - 1].TargetLoadApplied != 0)
                                uutRawData[j].Add(new CalibrationCalcs.CalibrationCalcs.RawDataPoint(run.Item4.referenceReadings[0].Item2, 0, run.Item4.Reading, null, readingToLoad, loadToReading, zeroLoad, zeroLoad, zeroTemp));
                        }
                    }
                }
                //create a simple calibration calcs object to correction the data received:
                try
                {
                    var simpleCalcs = new CalibrationCalcs.SimpleCalibrationCalcs(
                        "",
                        CalibrationCalcs.CalibrationCalcs.InstrumentTypes.Analog,
                        CalibrationCalcs.CalibrationCalcs.LoadDirections.Compression,
                        CalibrationCalcs.CalibrationCalcs.Modes.Replication,
                        CalibrationCalcs.CalibrationCalcs.ZeroMethods.Initial,
                        (ReferenceZeroCorrection == "Initial Zero") ? CalibrationCalcs.CalibrationCalcs.ZeroMethods.Initial : CalibrationCalcs.CalibrationCalcs.ZeroMethods.InitialAndFinal,
                        calDataRaw[i][0].Item3[0].referenceReadings[0].Item1.Readability,
                        (uutRawData, CalibrationCalcs.CalibrationCalcs.PoundForce),//Raw data
                        CalibrationCalcs.CalibrationCalcs.PoundForce,
                        false,
                        0, //reference change time.
                        false, //ambient temp corrections?
                        23d, //calibration temp.
                        (UUTs[i].UUTcapacity, CalibrationCalcs.CalibrationCalcs.PoundForce));

                    //for each run that was just corrected, add corrected data to the list being used.
                    for (int j = 0; j < simpleCalcs.RawLoadData.Item1.Count; j++)
                    {
                        referenceReadingCorrected[referenceReadingCorrected.Count - 1].Add(new List<CalData>());
                        allReferenceCorrected[allReferenceCorrected.Count - 1].Add(new List<CalData>());
                        for (int k = 0; k < simpleCalcs.RawLoadData.Item1[j].Count; k++) //for each point in each run
                        {
                            //an unload point was prepended when the run does not begin at zero, and appended when it does not end at zero
                            var beginRun = calDataRaw[i][j].Item3[0].TargetLoadApplied != 0;
                            var endRun = calDataRaw[i][j].Item3[calDataRaw[i][j].Item3.Count - 1].TargetLoadApplied != 0;
                            var unloadPoint = ((k == 0) && beginRun) || ((k == simpleCalcs.RawLoadData.Item1[j].Count - 1) && endRun);
                            if (!unloadPoint)//dont add the unload points to the list
                            {
                                referenceReadingCorrected[referenceReadingCorrected.Count - 1][j].Add(new CalData(
                                    calDataRaw[i][j].Item3[beginRun ? k - 1 : k].TimeStamp,
                                    simpleCalcs.RawLoadData.Item1[j][k].intendedLoad,
                                    simpleCalcs.RawLoadData.Item1[j][k].load.Value,
                                    calDataRaw[i][j].Item3[beginRun? k - 1:k].referenceReadings, //assuming simple corrections
                                    calDataRaw[i][j].Item3[beginRun? k - 1:k].HoldTime,
                                    simpleCalcs.RawLoadData.Item1[j][k].reading.Value,
                                    calDataRaw[i][j].Item3[beginRun ? k - 1 : k].MaxOvershoot,
                                    calDataRaw[i][j].Item3[beginRun ? k - 1 : k].StepTime
                                    ));
                                allReferenceCorrected[allReferenceCorrected.Count - 1][j].Add(new CalData(
                                    calDataRaw[i][j].Item3[beginRun ? k - 1 : k].TimeStamp,
                                    simpleCalcs.LoadCorrectedData.Item1[j][k].intendedLoad,
                                    simpleCalcs.LoadCorrectedData.Item1[j][k].load.Value,
                                    calDataRaw[i][j].Item3[beginRun ? k - 1 : k].referenceReadings, //assuming simple corrections
                                    calDataRaw[i][j].Item3[beginRun ? k - 1 : k].HoldTime,
                                    simpleCalcs.LoadCorrectedData.Item1[j][k].reading.Value,
                                    calDataRaw[i][j].Item3[beginRun ? k - 1 : k].MaxOvershoot,
                                    calDataRaw[i][j].Item3[beginRun ? k - 1 : k].StepTime
                                    ));
                            }
                        }
                    }
                }
                catch (ArgumentOutOfRangeException)
                { //do nothing = return list of uuts with no corrections
                }
                catch (ArgumentNullException)
                {
                }
                catch (InvalidOperationException)
                {//do nothing = return list of uuts with no corrections
                }
            }
            Logger.Trace("correctingcal data end");
            return (referenceReadingCorrected, allReferenceCorrected);
        }

        /// <summary>
        /// Populates the caldatalist with test data to allow viewing and editing it in the dgrid
        /// </summary>
        public void TestData()
        {
			Parameters.LoadCellParameters paras = new LoadCellParameters("", "", "lbf", new double[] { 2.76372E-05, 0.000162065, 7.69850376123699E-12, -3.22501880520301E-17, 0, 0 }, new double[] { -0.1703126, 6170.36000000001, -1.80721030810348, 0.0472818705141293, 0.0, 0.0 }, 25000);
            var tempManualMeter = new ManualMeter(null);
            tempManualMeter.Readability = 0.00001;
			UUTs.Add(("",tempManualMeter, 500,"lbf", "lbf"));
            Sequence = new List<(double,double)> { (0,0),(500,0),(2500,0),(5000,0),(7500,0),(10000,0),(12500,0),(15000,0),(17500,0),(20000,0),(22500,0),(25000,0),(0,0),(0,0),(500,0),(0,0)};
            var cdDummy = new CalData(DateTime.Now, 0.0, 0.0, new List<(IMeters,double, Parameters.LoadCellParameters)> { (tempManualMeter,0.00004, paras) }, 0.0, 0.00001, 0.0, 0.0);
            var cdDummy2 = new CalData(DateTime.Now, 0.0, 0.0, new List<(IMeters, double, Parameters.LoadCellParameters)> { (tempManualMeter,0.00005, paras) }, 0.0, -0.00002,0, 0);
            var cdDummyList = new ObservableCollection<CalData>
            {
                new CalData(DateTime.Now, 500, 500, new List<(IMeters, double, Parameters.LoadCellParameters)> { (tempManualMeter,0.08112, paras) }, 0, 0.08299, 0, 0),
                new CalData(DateTime.Now, 2500, 2500, new List<(IMeters, double, Parameters.LoadCellParameters)> { (tempManualMeter, 0.40526 , paras) }, 0, 0.41499, 0, 0),
                new CalData(DateTime.Now, 5000, 5000, new List<(IMeters, double, Parameters.LoadCellParameters)> { (tempManualMeter, 0.8106 , paras) }, 0, 0.83005, 0, 0),
                new CalData(DateTime.Now, 7500, 7500, new List<(IMeters, double, Parameters.LoadCellParameters)> { (tempManualMeter, 1.21601 , paras) },0, 1.24515, 0, 0),
                new CalData(DateTime.Now, 10000, 10000, new List<(IMeters, double, Parameters.LoadCellParameters)> { (tempManualMeter, 1.62151 , paras) }, 0, 1.66006, 0, 0),
                new CalData(DateTime.Now, 12500, 12500, new List<(IMeters, double, Parameters.LoadCellParameters)> { (tempManualMeter, 2.02706 , paras) }, 0, 2.07484, 0, 0),
                new CalData(DateTime.Now, 15000, 15000, new List<(IMeters, double, Parameters.LoadCellParameters)> { (tempManualMeter, 2.43272 , paras) }, 0, 2.48951, 0, 0),
                new CalData(DateTime.Now, 17500, 17500, new List<(IMeters, double, Parameters.LoadCellParameters)> { (tempManualMeter, 2.83845 , paras) }, 0, 2.90414, 0, 0),
                new CalData(DateTime.Now, 20000, 20000, new List<(IMeters, double, Parameters.LoadCellParameters)> { (tempManualMeter, 3.24424 , paras) }, 0, 3.31874, 0, 0),
                new CalData(DateTime.Now, 22500, 22500, new List<(IMeters, double, Parameters.LoadCellParameters)> { (tempManualMeter, 3.65016 , paras) }, 0, 3.73333, 0, 0),
                new CalData(DateTime.Now, 25000, 25000, new List<(IMeters, double, Parameters.LoadCellParameters)> { (tempManualMeter, 4.05609 , paras) }, 0, 4.14795, 0, 0),
                new CalData(DateTime.Now, 0, 0, new List<(IMeters, double, Parameters.LoadCellParameters)> { (tempManualMeter, 0.00013, paras) }, 0, 0.00010, 0, 0),
                new CalData(DateTime.Now, 0, 0, new List<(IMeters, double, Parameters.LoadCellParameters)> { (tempManualMeter, -0.00003, paras) }, 0, 0.00001, 0, 0),
                new CalData(DateTime.Now, 500, 500, new List<(IMeters, double, Parameters.LoadCellParameters)> { (tempManualMeter, 0.08112, paras) }, 0, 0.08300, 0, 0),
            };
            while (CalDataListRaw.Count > 0) CalDataListRaw.RemoveAt(0);
            CalDataListRaw.Add(new ObservableCollection<(double? Readability, CalData InitialReading, ObservableCollection<CalData>, CalData FinalReading)>(){(0.00001, cdDummy, cdDummyList, cdDummy2)});
            NewCalPointAvailable(this, new EventArgs());
        }

    }
}
