/*
 * Drives the simulated demo machine through the program interface: reading at rest, automated
 * runs, stopping a run, refusing sequences over a capacity, and adding the demo UUT. Tests use the
 * Program inherited from DemoMachineTest, already connected when a test begins. They compare its
 * counters (DataEvents, CalPoints, RunStates, FatalErrors) with the stored calibration data.
 * Applied loads come from DevelopmentSwitchboard's simulated cell.
 */
using Parameters;
using Switchboard;
using Xunit;

namespace ProgramInt.Tests
{
    public class AutomatedRunTests : DemoMachineTest
    {
        /// <summary>
        /// Expected demo UUT reading in a run: the simulated cell's mV/V output at the load less
        /// its output at zero load, so 0 lbf gives exactly 0.
        /// </summary>
        private static double Mvv(double lbs) => ParameterCalculations.ConvertToMVV(lbs, DevelopmentSwitchboard.SimulatedCell) - ParameterCalculations.ConvertToMVV(0, DevelopmentSwitchboard.SimulatedCell);

        [Fact]
        public void ConnectAddsTheDemoReferenceAndReadsAtRest()
        {
            var reference = Assert.Single(Program.References);
            Assert.Equal("Demo", reference.Item1.SerialNumber);
            Assert.Equal(25000, Program.ReferenceCapacity);
            Assert.Equal(Program.Switchboard.Connections, ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.ComPorts));

            // Waiting for more than two data events lets every reading fill in; unloaded, each
            // must sit near zero, with loop pressure allowed a wider ±5.
            WaitFor(() => DataEvents > 2, 5, "readings at rest");
            Assert.InRange(Program.StandardReadings[0].Item2, -0.0001, 0.0001);
            Assert.InRange(Program.StandardLoads[0].Item2, -0.5, 0.5);
            Assert.InRange(Program.StandardLoadsFiltered, -0.5, 0.5);
            Assert.InRange(Program.JackPressure, -0.5, 0.5);
            Assert.InRange(Program.LoopPressure, -5, 5);

            // The half-second wait lets an event already under way finish, so an unchanged count
            // over the next second shows reading stopped after Dispose.
            Program.Dispose();
            Thread.Sleep(500);
            int events = DataEvents;
            Thread.Sleep(1000);
            Assert.Equal(events, DataEvents);
        }

        [Fact]
        public void AutomatedRunsTakeAPointPerSequencePoint()
        {
            Program.AddOrChangeDummyMeter(10000, "lbf");
            // Each sequence entry is a target load and a hold time; the 10000 lbf demo UUT keeps
            // the 5000 lbf point within UUT capacity.
            var sequence = new List<(double, double)> { (0, 0), (2000, 0), (5000, 0), (0, 0) };

            RunToEnd(Program.StartRunAsync(ProgramInterface.RunType.Automated, sequence, true));

            Assert.Empty(FatalErrors);
            Assert.Equal(new[] { ProgramInterface.RunState.Running, ProgramInterface.RunState.Complete }, RunStates.Distinct().ToArray());
            Assert.Equal(4, CalPoints);
            var run = Assert.Single(Program.CalDataListRaw[0]);
            // A UUT's first run is expected to have no initial or final reading; the second run
            // below has both.
            Assert.Null(run.InitialReading);
            Assert.Null(run.FinalReading);
            Assert.Equal(sequence.Select(x => x.Item1), run.Item3.Select(x => x.TargetLoadApplied));
            foreach (var point in run.Item3)
            {
                // The machine must settle within ±5 lbf of each target, and the reading must match
                // the bridge output at the load actually reached, not at the target.
                Assert.InRange(point.ActualLoadApplied, point.TargetLoadApplied - 5, point.TargetLoadApplied + 5);
                Assert.Equal(Mvv(point.ActualLoadApplied), point.Reading, 4);
            }
            Assert.InRange(Program.StandardLoads[0].Item2, -5, 5);
            var log = Assert.Single(Directory.GetFiles(Path.Combine(ConfigReaderWriter.fileDir, "Logs")));
            Assert.True(File.ReadAllLines(log).Length > 10);

            // A second run on the same UUT is appended as index 1 of CalDataListRaw[0].
            RunToEnd(Program.StartRunAsync(ProgramInterface.RunType.Automated, new List<(double, double)> { (1000, 0), (3000, 0) }, true));

            Assert.Equal(2, Program.CalDataListRaw[0].Count);
            var second = Program.CalDataListRaw[0][1];
            Assert.Equal(0, second.InitialReading.Reading, 4);
            Assert.Equal(0, second.FinalReading.Reading, 4);
            Assert.Equal(Mvv(3000), second.Item3[1].Reading, 3);
            // That is, the second run's corrected reference readings hold 2 entries, one per
            // sequence point, without the initial and final readings.
            Assert.Equal(4, Program.CalDataListReferenceReadingsCorrected[0][1].Count + 2);
        }

        [Fact]
        public void StopRunLetsTheLoadDownAndRemovesTheRun()
        {
            Program.AddOrChangeDummyMeter(10000, "lbf");
            // The 60 s hold at 4000 lbf keeps the run loaded long enough to stop it while the load
            // is still up.
            var run = Program.StartRunAsync(ProgramInterface.RunType.Automated, new List<(double, double)> { (0, 0), (4000, 60), (0, 0) }, true);
            WaitFor(() => Program.StandardLoads[0].Item2 > 3000, 60, "load");

            Program.StopRun();
            RunToEnd(run);

            // A stopped run passes through Cancelling, lets the load back to near zero, and is not
            // stored.
            Assert.Equal(new[] { ProgramInterface.RunState.Running, ProgramInterface.RunState.Cancelling, ProgramInterface.RunState.Cancelled }, RunStates.Distinct().ToArray());
            Assert.InRange(Program.StandardLoads[0].Item2, -5, 5);
            Assert.Empty(Program.CalDataListRaw[0]);
        }

        [Fact]
        public void SequencesBeyondACapacityAreRefused()
        {
            // With a 1000 lbf UUT, 12000 lbf breaks the machine's capacity, 2000 lbf the UUT's,
            // and 30000 lbf, on the 50000 lbf machine "big", the 25000 lbf reference's.
            Program.AddOrChangeDummyMeter(1000, "lbf");
            Program.StartRunAsync(ProgramInterface.RunType.Automated, new List<(double, double)> { (0, 0), (12000, 0) }, true).Wait();
            Program.StartRunAsync(ProgramInterface.RunType.Automated, new List<(double, double)> { (0, 0), (2000, 0) }, true).Wait();
            Program.WriteMachineParas(new MachineParameters("M2", 50000, "lbf", "10in2", 10, 5000, 0.0055, 25, 3, 0.6, 1), "big");
            Program.UpdateMachineParas("big");
            Program.StartRunAsync(ProgramInterface.RunType.Automated, new List<(double, double)> { (0, 0), (30000, 0) }, true).Wait();

            // The 12000 lbf sequence is also over the UUT capacity yet reports only the machine
            // limit, so the machine check comes first and one error is raised per start.
            Assert.Equal(new[] { "Sequence Max Load Over Machine Capacity", "Sequence Max Load Over UUT Capacity", "Sequence Max Load Over Reference Cell Capacity" }, FatalErrors);
            // Refused sequences never start: no run state change and no calibration data list.
            Assert.Empty(RunStates);
            Assert.False(Program.CalDataListRaw.Any());

            Program.UpdateMachineParas("press");
            RunToEnd(Program.StartRunAsync(ProgramInterface.RunType.Automated, new List<(double, double)> { (0, 0), (800, 0) }, true));
            Assert.Equal(ProgramInterface.RunState.Complete, Program.CurrentRunState);
        }

        [Fact]
        public void RunsNeedAMachineAndAReference()
        {
            var noMachine = Start();
            var errors = new List<string>();
            noMachine.FatalError += (s, e) => errors.Add(e.Message);
            // Clearing the default machine file name before the second instance connects leaves it
            // without a machine, so its run is refused with one error.
            ConfigReaderWriter.WriteDefaultFileName(ConfigReaderWriter.FileTypes.Machine, "");
            noMachine.Connect();
            noMachine.StartRunAsync(ProgramInterface.RunType.Automated, new List<(double, double)> { (0, 0), (100, 0) }, true).Wait();
            Assert.Single(errors);

            Program.References.Clear();
            Program.StartRunAsync(ProgramInterface.RunType.Automated, new List<(double, double)> { (0, 0), (100, 0) }, true).Wait();
            WaitFor(() => FatalErrors.Count > 0, 10, "FatalError");
            Assert.Equal("No Reference Cell Selected", FatalErrors.Single());
            // Unlike a capacity refusal, a missing reference lets the run start, report its error
            // after the start task ends, and finish Cancelled.
            Assert.Equal(ProgramInterface.RunState.Cancelled, Program.CurrentRunState);
        }

        [Fact]
        public void DemoMeterIsAddedAsAUutAndRemoved()
        {
            Program.AddOrChangeDummyMeter(5000, "lbf");
            Assert.Equal(("Demo", "Demo", 5000d, "lbf"), Program.UUTs.Select(x => (x.name, x.meter.SerialNumber, x.UUTcapacity, x.CapacityUnits)).Single());

            // Emptying the UUT list moves the demo meter back to the open meters, from which
            // RemoveDummyMeter takes it.
            Program.UpdateUUTList(new List<(string, string, double, string, string)>());
            Assert.Single(Program.OpenMeters);
            Program.RemoveDummyMeter();
            Assert.Empty(Program.OpenMeters);
        }
    }
}
