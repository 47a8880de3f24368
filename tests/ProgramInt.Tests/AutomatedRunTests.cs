using ProgramInt;
using Xunit;

namespace ProgramInt.Tests
{
    public class AutomatedRunTests : DemoMachineTest
    {
        [Fact]
        public void AutomatedRunTakesAPointPerSequencePoint()
        {
            var cfg = new NLog.Config.LoggingConfiguration(); cfg.AddRule(NLog.LogLevel.Trace, NLog.LogLevel.Fatal, new NLog.Targets.FileTarget("f") { FileName = "/tmp/nlog.txt" }); NLog.LogManager.Configuration = cfg;
            Program.AddOrChangeDummyMeter(10000, "lbf");
            var sequence = new List<(double, double)> { (0, 0), (2000, 0), (5000, 0), (0, 0) };

            var run = Program.StartRunAsync(ProgramInterface.RunType.Automated, sequence, true);
            RunToEnd(run);

            Assert.Empty(FatalErrors);
            Assert.Equal(ProgramInterface.RunState.Complete, Program.CurrentRunState);
            Assert.Contains(ProgramInterface.RunState.Running, RunStates);
            Assert.Equal(4, CalPoints);
            var points = Program.CalDataListRaw[0][0].Item3;
            Assert.Equal(4, points.Count);
            for (int i = 0; i < 4; i++)
            {
                Assert.Equal(sequence[i].Item1, points[i].TargetLoadApplied);
                Assert.InRange(points[i].ActualLoadApplied, sequence[i].Item1 - 5, sequence[i].Item1 + 5);
                Console.WriteLine($"{points[i].TargetLoadApplied} {points[i].ActualLoadApplied} {points[i].Reading} {points[i].StepTime}");
            }
        }
    }
}
