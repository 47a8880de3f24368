/*
 * Checks how raw calibration data becomes corrected reference loads and corrected UUT readings,
 * using the data set that TestData loads rather than a running machine. Each test starts its own
 * ProgramInterface and counts its NewCalPointAvailable events. Expected loads convert mV/V through
 * ConversionTests.TestDataCell.
 */
using System.Collections.ObjectModel;
using Parameters;
using Xunit;

namespace ProgramInt.Tests
{
    public class CalibrationDataTests : SettingsFolderTest
    {
        private readonly ProgramInterface program;
        private int calPoints = 0;

        public CalibrationDataTests()
        {
            program = Start();
            program.NewCalPointAvailable += (s, e) => calPoints++;
        }

        /// <summary>
        /// Converts a reference reading in mV/V to lbf for the expected corrected loads.
        /// </summary>
        private static double Lbs(double mvv) => ParameterCalculations.ConvertToLbs(mvv, ConversionTests.TestDataCell);

        [Fact]
        public void TestDataIsCorrectedPointForPoint()
        {
            program.TestData();

            // TestData raises one cal point event; the three lists must line up point for point,
            // sharing target, raw reading and corrected load.
            Assert.Equal(1, calPoints);
            var raw = program.CalDataListRaw[0][0].Item3;
            var loads = program.CalDataListReferenceReadingsCorrected[0][0];
            var corrected = program.CalDataListReferenceAndUUTReadingsCorrected[0][0];
            Assert.Equal(raw.Count, loads.Count);
            Assert.Equal(raw.Count, corrected.Count);
            for (int k = 0; k < raw.Count; k++)
            {
                Assert.Equal(raw[k].TargetLoadApplied, loads[k].TargetLoadApplied);
                Assert.Equal(raw[k].Reading, loads[k].Reading);
                Assert.Equal(loads[k].ActualLoadApplied, corrected[k].ActualLoadApplied);
            }
            // Point 10 is the 25000 lbf point; its UUT reading 4.14795 is scaled by target over
            // actual load, so an actual 25000.5 lbf would give about 4.14787.
            Assert.InRange(loads[10].ActualLoadApplied, 24995, 25005);
            Assert.Equal(4.14795 * 25000 / loads[10].ActualLoadApplied, corrected[10].Reading, 6);
            Assert.Equal(raw[11].Reading, corrected[11].Reading);
        }

        [Fact]
        public void ReferenceZeroCorrectionSelectsTheZeroMethod()
        {
            program.ReferenceZeroCorrection = "Initial Zero";
            program.TestData();
            // "Initial Zero" subtracts the load of the 0.00004 mV/V initial zero reading from the
            // load of the 4.05609 mV/V reference reading.
            Assert.Equal(Lbs(4.05609) - Lbs(0.00004), program.CalDataListReferenceReadingsCorrected[0][0][10].ActualLoadApplied, 6);

            program.ReferenceZeroCorrection = "Initial & Final Zero";
            program.TestData();
            // the 25000 lbf point is the 12th of 16 with the initial and final zeros
            Assert.Equal(Lbs(4.05609) - Lbs(0.00004 + (0.00005 - 0.00004) * 11 / 15), program.CalDataListReferenceReadingsCorrected[0][0][10].ActualLoadApplied, 6);
        }

        [Fact]
        public void CalDataIsExportedInTheUnitsAsked()
        {
            string path = Path.Combine(Path.GetTempPath(), "caldata.csv");
            // Both exports throw before any data exists.
            Assert.Equal("No Data To Export", Assert.Throws<ArgumentException>(() => program.SaveCalDataToCSV(path, "lbf")).Message);
            Assert.Equal("No Data To Export", Assert.Throws<ArgumentException>(() => program.SaveSimpleCalDataToCSV(path, "lbf")).Message);
            program.TestData();

            program.SaveCalDataToCSV(path, "kN");
            var lines = File.ReadAllLines(path);
            // A header plus 14 point rows; row 11 holds the 25000 lbf point, which in kN is 25000
            // × 0.00444822 ≈ 111.205.
            Assert.Equal(15, lines.Length);
            Assert.StartsWith("Target Load(kN),Hold Time (s),\"TimeStamp, Run 1\"", lines[0]);
            Assert.StartsWith("111.205", lines[11]);

            program.SaveSimpleCalDataToCSV(path, "lbf");
            lines = File.ReadAllLines(path);
            Assert.Equal(15, lines.Length);
            Assert.Equal("Target Load(lbf),\" Reading, Run 1\",\" Reading (corrected to target load), Run 1\"", lines[0]);
            // The simple export gives target, raw reading and the reading corrected to the target
            // load.
            Assert.StartsWith("25000,4.14795,4.1478", lines[11]);
            File.Delete(path);

            // Only .csv paths are accepted.
            Assert.Throws<ArgumentException>(() => program.SaveSimpleCalDataToCSV(Path.ChangeExtension(path, ".xls"), "lbf"));
        }

        [Fact]
        public void RunOfOnePointIsLeftUncorrected()
        {
            var cell = ConversionTests.TestDataCell;
            var point = new ProgramInterface.CalData(DateTime.Now, 500, 500, new List<(Meters.IMeters, double, LoadCellParameters)> { (new Meters.ManualMeter(null), 0.08112, cell) }, 0, 0.083, 0, 0);
            var raw = new ObservableCollection<ObservableCollection<(double? Readability, ProgramInterface.CalData InitialReading, ObservableCollection<ProgramInterface.CalData>, ProgramInterface.CalData FinalReading)>>
            {
                new ObservableCollection<(double? Readability, ProgramInterface.CalData InitialReading, ObservableCollection<ProgramInterface.CalData>, ProgramInterface.CalData FinalReading)> { (0.001, null, new ObservableCollection<ProgramInterface.CalData> { point }, null) }
            };
            program.UUTs.Add(("one", null, 500, "lbf", ""));

            // A single-point run yields empty corrected lists for that UUT rather than one-entry
            // lists.
            var (loads, corrected) = program.CorrectCalData(raw);
            Assert.Empty(loads[0]);
            Assert.Empty(corrected[0]);
        }
    }
}
