/*
 * Covers meters on the demo machine: listing meter types, searching for and opening meters, and
 * choosing UUTs and references from the open meters. It also covers read errors, manual reading
 * methods, tares, limit switches and camera recording. Fluke and T24 searches depend on the
 * GetFlukeSettingsAndDivisor and GetT24MeterIdAndDataTag delegates set on the Program. Manual
 * meters read through the method handed to MeterSearch.
 */
using Meters;
using Parameters;
using Switchboard;
using Xunit;

namespace ProgramInt.Tests
{
    public class MeterTests : DemoMachineTest
    {
        private static readonly (string, string) Unspecified = (null, null);

        private List<string> SearchManualMeters(Func<string, string, Task<double>> readingMethod, int count)
        {
            // Opens count manual meters sharing one reading method and returns their serial
            // numbers.
            var meters = Enumerable.Repeat(("Manual", Unspecified, readingMethod), count).ToList();
            return Program.MeterSearch(new List<(string, (string, string))>(), meters);
        }

        [Fact]
        public void MeterNamesAreListedByUse()
        {
            var (noConnectionInfo, standards, frontEndRead) = Program.GetMeterNames();
            Assert.Equal(new List<string> { "Manual", "Demo", "Camera" }, noConnectionInfo);
            Assert.Equal(new List<string> { "Demo", "Fluke 8508A" }, standards);
            Assert.Equal(new List<string> { "Manual" }, frontEndRead);
        }

        [Fact]
        public void MeterSearchOpensTheMetersItCan()
        {
            var asked = new List<(string, string)>();
            var manuals = SearchManualMeters((name, serial) => { asked.Add((name, serial)); return Task.FromResult(12.5); }, 2);
            // Each manual meter gets its own serial; reading the first calls its method once, with
            // "Manual" and that serial, and returns the method's 12.5 as the single value.
            Assert.Equal(2, manuals.Distinct().Count());
            Assert.Equal(12.5, Program.OpenMeters[0].ReadNetValueAsync().Result.Single());
            Assert.Equal(("Manual", manuals[0]), asked.Single());

            // Before GetFlukeSettingsAndDivisor is set here the search opens nothing; once its
            // last item is true, both channels open as MeterChannel entries after the two manuals.
            Assert.Empty(Program.MeterSearch(new List<(string, (string, string))> { ("Fluke 8508A", Unspecified) }));
            Program.GetFlukeSettingsAndDivisor = () => (false, 10, true);
            Assert.Equal(new List<string> { "8508A-1 Front", "8508A-1 Rear" }, Program.MeterSearch(new List<(string, (string, string))> { ("Fluke 8508A", Unspecified) }));
            Assert.All(Program.OpenMeters.Skip(2), x => Assert.IsType<MeterChannel>(x));

            // The T24 delegate's last item decides whether the base station opens; its serial is
            // "T24-" plus the meter id, 7.
            Program.GetT24MeterIdAndDataTag = () => (7, 1, false);
            Assert.Empty(Program.MeterSearch(new List<(string, (string, string))> { ("Mantracourt T24", Unspecified) }));
            Program.GetT24MeterIdAndDataTag = () => (7, 1, true);
            Assert.Equal(new List<string> { "T24-7" }, Program.MeterSearch(new List<(string, (string, string))> { ("Mantracourt T24", Unspecified) }));

            // Only the demo meter and the Fluke channels count as standards; the manuals and T24
            // do not.
            Assert.Equal(new List<string> { "Demo", "8508A-1 Front", "8508A-1 Rear" }, Program.SearchForStandardMeters());
        }

        [Fact]
        public void UutsAreChosenFromTheOpenMeters()
        {
            var serial = SearchManualMeters((name, sn) => Task.FromResult(0.0), 1).Single();
            // A meter chosen as a UUT leaves OpenMeters and returns when the UUT list is emptied;
            // readability is set on the UUT's meter by its serial.
            Program.UpdateUUTList(new List<(string, string, double, string, string)> { ("gauge", serial, 10000, "lbf", "") });
            Assert.Empty(Program.OpenMeters);
            Program.UpdateManualMeterReadability(serial, 0.5);
            Assert.Equal(0.5, Program.UUTs.Single().meter.Readability);

            Program.UpdateUUTList(new List<(string, string, double, string, string)>());
            Assert.Equal(serial, Program.OpenMeters.Single().SerialNumber);
            Assert.Throws<ArgumentException>(() => Program.UpdateUUTList(new List<(string, string, double, string, string)> { ("x", "none", 1, "lbf", "") }));

            // An empty serial gives a UUT with no meter, and applying the same list twice still
            // leaves a single UUT.
            var noMeter = new List<(string, string, double, string, string)> { ("x", "", 1, "lbf", "") };
            Program.UpdateUUTList(noMeter);
            Program.UpdateUUTList(noMeter);
            Assert.Null(Program.UUTs.Single().meter);
            Program.UpdateUUTList(new List<(string, string, double, string, string)>());
            Assert.Equal(serial, Program.OpenMeters.Single().SerialNumber);
        }

        private class FailingMeter : MeterBase
        {
            public FailingMeter() : base("", "broken")
            {
            }

            protected override double ReadGross(string channel) => throw new IOException("No answer");
        }

        [Fact]
        public void UutReadErrorAtRestIsReportedAndReadingGoesOn()
        {
            Program.OpenMeters.Add(new FailingMeter());
            Program.UpdateUUTList(new List<(string, string, double, string, string)> { ("broken", "broken", 10000, "lbf", "") });
            // The read error's message must reach FatalError while unloaded; clearing
            // CurrentUUTsReadings and then seeing a Demo entry shows reading carries on.
            WaitFor(() => FatalErrors.Count > 0, 10, "the read error");
            Assert.Contains("No answer", FatalErrors[0]);

            Program.UpdateUUTList(new List<(string, string, double, string, string)>());
            Program.AddOrChangeDummyMeter(10000, "lbf");
            Program.CurrentUUTsReadings = new List<(string, double)>();
            WaitFor(() => Program.CurrentUUTsReadings.Any(x => x.Item1 == "Demo"), 5, "a UUT reading");
        }

        [Fact]
        public void ManualUutIsReadThroughItsReadingMethodInARun()
        {
            // The method gives the standard load in klbf rounded to 0.1, so a point settled at
            // 1003 lbf still reads exactly 1.0 and the unloaded initial reading 0.
            var serial = SearchManualMeters((name, sn) => Task.FromResult(Math.Round(Program.StandardLoads[0].Item2 / 1000, 1)), 1).Single();
            Program.UpdateUUTList(new List<(string, string, double, string, string)> { ("gauge", serial, 10000, "lbf", "") });

            RunToEnd(Program.StartRunAsync(ProgramInterface.RunType.Automated, new List<(double, double)> { (1000, 0), (3000, 0) }, true));

            var run = Program.CalDataListRaw[0].Single();
            Assert.Equal(new[] { 1.0, 3.0 }, run.Item3.Select(x => x.Reading));
            Assert.Equal(0, run.InitialReading.Reading);
        }

        [Fact]
        public void TaresStartNetReadingsFromZero()
        {
            Program.AddOrChangeDummyMeter(10000, "lbf");
            var uut = Program.UUTs.Single().meter;
            // Before taring, both demo readings equal the simulated cell's output at zero load;
            // after the tares both are 0.
            var zeroLoadOutput = ParameterCalculations.ConvertToMVV(0, DevelopmentSwitchboard.SimulatedCell);
            Assert.Equal(zeroLoadOutput, uut.ReadNetValueAsync().Result[0], 5);
            Assert.Equal(zeroLoadOutput, Program.References[0].Item1.ReadNetValueAsync().Result[0], 5);

            Program.TareUUTs();
            Program.TareStandard();

            Assert.Equal(0, uut.ReadNetValueAsync().Result[0], 5);
            Assert.Equal(0, Program.References[0].Item1.ReadNetValueAsync().Result[0], 5);
        }

        [Fact]
        public void LimitSwitchesAreSetOnAStandardMeter()
        {
            Program.InitialLimitSwitchSetup("Demo");
            // Setup on the demo standard creates limit switches 1 and 2; an unknown serial throws
            // ApplicationException.
            Assert.Equal(new[] { 1, 2 }, ((MeterBase)Program.References[0].Item1).LimitSwitches.Keys);
            Assert.Throws<ApplicationException>(() => Program.InitialLimitSwitchSetup("none"));
        }

        [Fact]
        public void CameraRecordsAVideoAtEachPoint()
        {
            var camera = Program.MeterSearch(new List<(string, (string, string))> { ("Camera", Unspecified) }).Single();
            Program.UpdateUUTList(new List<(string, string, double, string, string)> { ("cam", camera, 10000, "lbf", "") });

            RunToEnd(Program.StartRunAsync(ProgramInterface.RunType.Automated, new List<(double, double)> { (0, 0), (1000, 0), (0, 0) }, true));

            var videos = Directory.GetFiles(Path.Combine(ConfigReaderWriter.fileDir, "Videos"));
            // Three points give three .mp4v files, and opening each with FileShare.None succeeds
            // only once every capture has been closed.
            Assert.Equal(3, videos.Length);
            Assert.All(videos, x => Assert.EndsWith(".mp4v", x));
            Assert.All(videos, x => File.Open(x, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose());
        }
    }

    public class DefaultReferenceTests : SettingsFolderTest
    {
        [Fact]
        public void StandardMadeAReferenceIsFoundAgainAtTheNextStart()
        {
            var first = Start("v1");
            // The cell reuses the simulated cell's coefficients so the demo standard can take it
            // as its reference.
            first.WriteCellParas(new LoadCellParameters("democell", "Demo", "lbf", DevelopmentSwitchboard.SimulatedCell.ACoefficients, DevelopmentSwitchboard.SimulatedCell.BCoefficients, 25000));
            Assert.Contains("Demo", first.SearchForStandardMeters());
            first.MeterSearch(new List<(string, (string, string))>(), new List<(string, (string, string), Func<string, string, Task<double>>)> { ("Manual", (null, null), (n, s) => Task.FromResult(0.0)) });

            // A manual meter cannot be made a reference; the demo meter can, and leaves OpenMeters
            // when it is.
            Assert.Throws<ArgumentException>(() => first.UpdateReferenceParas(new List<(string, string)> { ("Manual", "democell") }));
            first.UpdateReferenceParas(new List<(string, string)> { ("Demo", "democell") });
            Assert.Equal(("Demo", "democell"), (first.References.Single().Item1.SerialNumber, first.References.Single().Item2.Name));
            Assert.DoesNotContain(first.OpenMeters, x => x.SerialNumber == "Demo");

            // The reference choice is saved, so a newly started instance has it.
            var next = Start();
            Assert.Equal(("Demo", "democell"), (next.References.Single().Item1.SerialNumber, next.References.Single().Item2.Name));

            // When a saved default reference, here a Fluke on COM4, is not found, a new start is
            // expected to have no references at all, the demo one included.
            ConfigReaderWriter.WriteDefaultReferences(new List<(string, string, string, string)> { ("", "Demo", "Demo", "democell"), ("COM4", "8508A-1 Front", "Fluke 8508A", "democell") });
            Assert.Empty(Start().References);
        }
    }
}
