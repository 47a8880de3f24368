using System.Collections.ObjectModel;
using GeneralEventArg;
using Parameters;
using ProgramInt;
using Xunit;

namespace ProgramInt.Tests
{
    /// <summary>
    /// Starts each test with no settings folder and removes what the test wrote. The folder is
    /// fixed when ConfigReaderWriter loads, so every test that touches it is in this collection.
    /// </summary>
    [Collection("Settings folder")]
    public abstract class SettingsFolderTest : IDisposable
    {
        protected readonly List<ProgramInterface> Started = new List<ProgramInterface>();

        protected SettingsFolderTest()
        {
            RemoveFolder();
        }

        protected ProgramInterface Start(string configurationVersion = "Demo")
        {
            var program = new ProgramInterface(configurationVersion);
            Started.Add(program);
            return program;
        }

        public virtual void Dispose()
        {
            foreach (var program in Started) program.Dispose();
            RemoveFolder();
        }

        private static void RemoveFolder()
        {
            if (Directory.Exists(ConfigReaderWriter.fileDir)) Directory.Delete(ConfigReaderWriter.fileDir, true);
        }
    }

    /// <summary>
    /// A Demo ProgramInterface with a 10000 lbf machine made the default and connected, its
    /// events recorded as a front end would see them.
    /// </summary>
    public abstract class DemoMachineTest : SettingsFolderTest
    {
        protected readonly ProgramInterface Program;
        protected readonly List<string> FatalErrors = new List<string>();
        protected readonly List<ProgramInterface.RunState> RunStates = new List<ProgramInterface.RunState>();
        protected int CalPoints = 0;
        protected int DataEvents = 0;

        protected DemoMachineTest()
        {
            Program = Start();
            Program.WriteMachineParas(new MachineParameters("M1", 10000, "lbf", "2in2", 2, 5000, 0.0055, 25, 3, 0.6, 1), "press");
            Program.WriteDefaultFile("machine", "press");
            Program.FatalError += (s, e) => { lock (FatalErrors) FatalErrors.Add(e.Message); };
            Program.ShutdownRequest += (s, e) => { };
            Program.RunStateChanged += (s, e) => { lock (RunStates) RunStates.Add(Program.CurrentRunState); };
            Program.NewCalPointAvailable += (s, e) => CalPoints++;
            Program.NewDataAvailable += (s, e) => DataEvents++;
            Program.Connect();
        }

        /// <summary>
        /// Waits until the condition holds, failing after the time allowed.
        /// </summary>
        protected static void WaitFor(Func<bool> condition, int seconds, string what)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        protected void RunToEnd(Task run, int seconds = 120)
        {
            Assert.True(run.Wait(TimeSpan.FromSeconds(seconds)), "run did not end");
        }
    }
}
