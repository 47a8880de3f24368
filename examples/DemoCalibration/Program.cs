using Parameters;
using ProgramInt;

namespace DemoCalibration
{
    /// <summary>
    /// A front end's part of an automated calibration on the Demo configuration's simulated
    /// machine: writes and selects a machine, connects, adds the Demo UUT, runs a sequence,
    /// prints each point and writes the data to the CSV file named on the command line.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: DemoCalibration.exe <output.csv>");
                return 2;
            }

            var program = new ProgramInterface(ConfigruationVersions.Demo);
            program.WriteMachineParas(new MachineParameters("Demo Press", 10000, "lbf", "2in2", 2, 5000, 0.0055, 25, 3, 0.6, 1), "DemoPress");
            program.WriteDefaultFile("machine", "DemoPress");
            program.Connect();
            program.AddOrChangeDummyMeter(10000, "lbf");

            bool failed = false;
            program.FatalError += (s, e) => { failed = true; Console.WriteLine("Fatal error: " + e.Message); };
            program.ShutdownRequest += (s, e) => Console.WriteLine("Shutdown request: " + e.Message);
            program.RunStateChanged += (s, e) => Console.WriteLine("Run state: " + program.CurrentRunState);
            program.NewCalPointAvailable += (s, e) =>
            {
                var point = program.CalDataListRaw[0][program.RunNumber - 1].Item3.Last();
                Console.WriteLine($"Target {point.TargetLoadApplied} lbf, load {point.ActualLoadApplied:F2} lbf, reading {point.Reading:F5} mV/V");
            };

            var sequence = new List<(double, double)> { (0, 0), (2000, 0), (5000, 0), (8000, 0), (0, 0) };
            program.StartRunAsync(ProgramInterface.RunType.Automated, sequence, true).Wait();

            if (!failed && program.CurrentRunState == ProgramInterface.RunState.Complete)
            {
                program.SaveSimpleCalDataToCSV(args[0], "lbf");
                Console.WriteLine("Data written to " + args[0]);
            }
            program.Dispose();
            return failed ? 1 : 0;
        }
    }
}
