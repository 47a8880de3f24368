/*
 * Exercises each kind of run on the connected demo machine that DemoMachineTest sets up: manual
 * holding, exercise loadings with a safety point, tuning, pressure-sensor calibration and
 * front-end control of light and plunger. HardwareBoardTests runs the same flow on the hardware
 * boards with a Fluke reference. Each test starts a run with StartRunAsync. It then either polls
 * shared state with WaitFor while the run goes on, or waits for the run's task with RunToEnd.
 * Finally it checks CurrentRunState, the recorded cal data and the counters that the base
 * constructor's event handlers keep.
 */
using Parameters;
using Switchboard;
using Xunit;

namespace ProgramInt.Tests
{
    public class OtherRunTests : DemoMachineTest
    {
        public OtherRunTests()
        {
            // Each test gets a 10000 lbf dummy meter on top of the demo machine that the base
            // constructor wrote, made default and connected.
            Program.AddOrChangeDummyMeter(10000, "lbf");
        }

        /// <summary>
        /// The second item of the first StandardLoads entry, compared with set points in lbf
        /// throughout these tests.
        /// </summary>
        private double Load => Program.StandardLoads[0].Item2;

        [Fact]
        public void ManualRunHoldsAndMovesTheLoadUntilStopped()
        {
            // The task is kept and not awaited because, with PositiveInfinity as the pair's second
            // value, the run holds the load until StopRun, and the test must act while it runs.
            var run = Program.StartRunAsync(ProgramInterface.RunType.Manual, new List<(double, double)> { (2000, double.PositiveInfinity) }, true);
            // Both the settled flag and a load within 5 lbf of 2000 are needed, so a load passing
            // through 2000 on its way up does not count.
            WaitFor(() => Program.SystemSettled && Math.Abs(Load - 2000) < 5, 60, "2000 lbf");

            // A second manual start while the first run holds changes the target to 3000; its own
            // task is waited on and ends before the first run does.
            Program.StartRunAsync(ProgramInterface.RunType.Manual, new List<(double, double)> { (3000, double.PositiveInfinity) }, true).Wait();
            WaitFor(() => Program.SystemSettled && Math.Abs(Load - 3000) < 5, 60, "3000 lbf");
            // Holding a load raises no NewCalPointAvailable, so only the manual reading below adds
            // one.
            Assert.Equal(0, CalPoints);
            Program.TakeSingleReadingManual();
            WaitFor(() => CalPoints == 1, 30, "a reading");

            // Stopping a held run leaves it Cancelled rather than Complete, yet the reading taken
            // before stays in CalDataListRaw.
            Program.StopRun();
            RunToEnd(run);
            Assert.Equal(ProgramInterface.RunState.Cancelled, Program.CurrentRunState);
            // The one reading recorded is expected to carry the 3000 lbf set point, within 5 lbf
            // either way.
            Assert.InRange(Program.CalDataListRaw[0].Single().Item3.Single().ActualLoadApplied, 2995, 3005);
            Assert.True(Program.Switchboard.LightFlashing);
        }

        [Fact]
        public void ExerciseRunWaitsAtTheSafetyPointAndCountsTheLoadings()
        {
            int safetyPoints = 0;
            var loadings = new List<int>();
            // No meters are searched for; the single manual entry reads 0 whenever asked, and the
            // one identifier returned becomes the gauge's second field.
            var gauge = Program.MeterSearch(new List<(string, (string, string))>(), new List<(string, (string, string), Func<string, string, Task<double>>)> { ("Manual", (null, null), (n, s) => Task.FromResult(0.0)) }).Single();
            Program.UpdateUUTList(new List<(string, string, double, string, string)> { ("Demo", "Demo", 10000, "lbf", ""), ("gauge", gauge, 10000, "lbf", "") });
            // The safety point is confirmed 500 ms later on another task, so the run has to wait
            // for ExerciseSafetyPointComplete(true) instead of going straight on.
            Program.ExerciseSafetyPoint += (s, e) => { safetyPoints++; Task.Delay(500).ContinueWith(t => Program.ExerciseSafetyPointComplete(true)); };
            Program.ExerciseRunComplete += (s, e) => loadings.Add(Program.CurrentExerciseRun);

            // The test expects this to give one safety point and three loadings, numbered 1 to 3
            // by CurrentExerciseRun.
            RunToEnd(Program.StartRunAsync(ProgramInterface.RunType.Exercise, 4000, true, 2, TimeSpan.Zero, true));

            Assert.Equal(ProgramInterface.RunState.Complete, Program.CurrentRunState);
            Assert.Equal(1, safetyPoints);
            Assert.Equal(new List<int> { 1, 2, 3 }, loadings);
            // Exercise loadings record no cal data.
            Assert.Empty(Program.CalDataListRaw);
        }

        [Fact]
        public void ExerciseRunIsCancelledAtTheSafetyPoint()
        {
            // Answering false at the safety point ends the run as Cancelled.
            Program.ExerciseSafetyPoint += (s, e) => Program.ExerciseSafetyPointComplete(false);

            RunToEnd(Program.StartRunAsync(ProgramInterface.RunType.Exercise, 4000, true, 2, TimeSpan.Zero, true));

            Assert.Equal(ProgramInterface.RunState.Cancelled, Program.CurrentRunState);
        }

        [Theory]
        [InlineData(ProgramInterface.RunType.Tuning)]
        [InlineData(ProgramInterface.RunType.TempTuning)]
        public void TuningRunsMeasureTheMachine(ProgramInterface.RunType type)
        {
            // These parameters replace "press" with softness values of 0.007, 20, 4 and 0.8;
            // UpdateMachineParas loads them, and NewInstrument later restores exactly these.
            Program.WriteMachineParas(new MachineParameters("M1", 10000, "lbf", "2in2", 2, 5000, 0.007, 20, 4, 0.8, 1), "press");
            Program.UpdateMachineParas("press");
            Program.UpdateUUTList(new List<(string, string, double, string, string)>());
            // Seeded with the start time, so the wait before the first NewDataAvailable also
            // counts as a gap.
            var updates = new List<DateTime> { DateTime.Now };
            Program.NewDataAvailable += (s, e) => { lock (updates) updates.Add(DateTime.Now); };

            RunToEnd(Program.StartRunAsync(type, 10000, true));

            lock (updates)
            {
                // The end time closes the last gap. For times 0, 1.5 and 3.0 s the gaps are 1.5
                // and 1.5 and the test passes; a 2.5 s silence anywhere fails it.
                updates.Add(DateTime.Now);
                Assert.InRange(updates.Zip(updates.Skip(1), (a, b) => (b - a).TotalSeconds).Max(), 0, 2);
            }

            Assert.Equal(ProgramInterface.RunState.Complete, Program.CurrentRunState);
            Assert.Empty(FatalErrors);
            // Each measured softness must lie within 10% of the value the simulated switchboard
            // uses.
            Assert.InRange(Program.MeasuredPlungerSoftness, DevelopmentSwitchboard.SimulatedPlungerSoftness * 0.9, DevelopmentSwitchboard.SimulatedPlungerSoftness * 1.1);
            Assert.InRange(Program.MeasuredPumpSoftness, DevelopmentSwitchboard.SimulatedPumpSoftness * 0.9, DevelopmentSwitchboard.SimulatedPumpSoftness * 1.1);
            Assert.InRange(Program.MeasuredValveSoftness, DevelopmentSwitchboard.SimulatedValveSoftness * 0.9, DevelopmentSwitchboard.SimulatedValveSoftness * 1.1);
            Assert.InRange(Program.MeasuredValveBurstSoftness, DevelopmentSwitchboard.SimulatedValveBurstSoftness * 0.9, DevelopmentSwitchboard.SimulatedValveBurstSoftness * 1.1);

            Program.NewInstrument();
            // After NewInstrument the measured values fall back to the machine parameters written
            // above.
            Assert.Equal((20d, 0.007, 4d, 0.8), (Program.MeasuredPlungerSoftness, Program.MeasuredPumpSoftness, Program.MeasuredValveSoftness, Program.MeasuredValveBurstSoftness));
        }

        [Fact]
        public void PressureSensorCalibrationBringsLoopPressureToJackPressure()
        {
            RunToEnd(Program.StartRunAsync(ProgramInterface.RunType.PressureSensorCal, 10000, true));
            // The gap between loop and jack pressure at the second point, taken with the stored
            // coefficients.
            double before = Math.Abs(Program.PressureSensorCalSecondReading - Program.PressureSensorCalSecondPressure);
            var coefficients = ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PressSensCal);
            // New coefficients are written to system config, so what it reads afterwards must
            // differ.
            Program.UpdatePressureSensorCalibration();
            Assert.NotEqual(coefficients, ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PressSensCal));

            // The board is connected again before the second calibration run.
            Program.Connect();
            RunToEnd(Program.StartRunAsync(ProgramInterface.RunType.PressureSensorCal, 10000, true));

            Assert.Equal(ProgramInterface.RunState.Complete, Program.CurrentRunState);
            // The first gap must exceed 5 for the improvement to mean anything; with a gap of 20,
            // the second must be under 4.
            Assert.True(before > 5);
            Assert.True(Math.Abs(Program.PressureSensorCalSecondReading - Program.PressureSensorCalSecondPressure) < before / 5);
        }

        [Fact]
        public void LightAndPlungerAreControlledFromTheFrontEnd()
        {
            Program.TurnOnLight();
            Assert.True(Program.Switchboard.LightOn);
            Program.TurnOffLight();
            Assert.False(Program.Switchboard.LightOn);

            var run = Program.StartRunAsync(ProgramInterface.RunType.Manual, new List<(double, double)> { (2000, double.PositiveInfinity) }, true);
            WaitFor(() => Program.SystemSettled && Math.Abs(Load - 2000) < 5, 60, "2000 lbf");
            // Retracting 1500 from the settled position should drop the load, because automatic
            // control is stopped and does not restore it.
            double target = Program.Switchboard.PlungPos - 1500;
            Program.StopAutoControlAndMoveStepper(target);
            WaitFor(() => !Program.Switchboard.PlungMoving, 10, "the plunger");
            // One second more to be sure the plunger stays at the target, to 3 decimal places, and
            // the load stays between 1000 and 1950.
            Thread.Sleep(1000);
            Assert.Equal(target, Program.Switchboard.PlungPos, 3);
            Assert.InRange(Load, 1000, 1950);

            Program.StopRun();
            RunToEnd(run);

            // With the plunger still moving to -1000, an automated run is refused at once with
            // this fatal error and left Cancelled.
            Program.Switchboard.PlungMoveTo(-1000, 200);
            Program.StartRunAsync(ProgramInterface.RunType.Automated, new List<(double, double)> { (0, 0), (1000, 0) }, true).Wait();
            Assert.Equal("Wait for plunger to finish retracting", FatalErrors.Last());
            Assert.Equal(ProgramInterface.RunState.Cancelled, Program.CurrentRunState);
        }
    }

    public class HardwareBoardTests : SettingsFolderTest
    {
        [Theory]
        [InlineData("v1")]
        [InlineData("v2")]
        public void FlukeReferenceDrivesARunOnTheHardwareBoards(string version)
        {
            // Both "v1" and "v2" configurations must drive the same run.
            var program = Start(version);
            var errors = new List<string>();
            program.FatalError += (s, e) => errors.Add(e.Message);
            program.NewCalPointAvailable += (s, e) => { };
            program.GetFlukeSettingsAndDivisor = () => (false, Meters.Fluke_8508A.Excitation, true);
            program.MeterSearch(new List<(string, (string, string))> { ("Fluke 8508A", (null, null)) });
            // With coefficients {0, BridgeSensitivity} and their inverse, a 4000 lbf point should
            // read 4000 × BridgeSensitivity on the reference, as checked below.
            program.WriteCellParas(new LoadCellParameters("flukecell", "F1", "lbf", new double[] { 0, Meters.Fluke_8508A.BridgeSensitivity }, new double[] { 0, 1 / Meters.Fluke_8508A.BridgeSensitivity }, 25000));
            program.UpdateReferenceParas(new List<(string, string)> { ("8508A-1 Front", "flukecell") });
            program.WriteMachineParas(new MachineParameters("M1", 10000, "lbf", "2in2", 2, 5000, 0.0055, 25, 3, 0.6, 1), "press");
            program.WriteDefaultFile("machine", "press");

            program.Connect();
            program.UpdateUUTList(new List<(string, string, double, string, string)> { ("rear", "8508A-1 Rear", 10000, "lbf", "Rear") });
            Assert.Equal("8508A-1 Rear", program.Switchboard.UUTsForSwitchboardToRead.Single().Item1.SerialNumber);
            // The run goes 0, 4000, 0 and must end within 120 seconds.
            Assert.True(program.StartRunAsync(ProgramInterface.RunType.Automated, new List<(double, double)> { (0, 0), (4000, 0), (0, 0) }, true).Wait(TimeSpan.FromSeconds(120)));

            Assert.Empty(errors);
            Assert.Equal(ProgramInterface.RunState.Complete, program.CurrentRunState);
            // The second point of the single data set is the 4000 lbf one.
            var point = program.CalDataListRaw[0].Single().Item3[1];
            Assert.Equal("8508A-1 Front", point.referenceReadings.Single().Item1.SerialNumber);
            Assert.Equal(4000 * Meters.Fluke_8508A.BridgeSensitivity, point.referenceReadings.Single().Item2, 4);
            // The rear UUT reading must equal the applied load times BridgeSensitivity, to 4
            // decimal places.
            Assert.Equal(point.ActualLoadApplied * Meters.Fluke_8508A.BridgeSensitivity, point.Reading, 4);
        }
    }
}
