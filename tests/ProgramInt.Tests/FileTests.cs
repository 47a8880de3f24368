/*
 * Round-trips the program's saved files: machine, sequence and reference cell files, default file
 * choices and default references. It also checks the name and content rules applied when they are
 * written and loaded. Machine and cell files are XML under ConfigReaderWriter.fileDir, named by
 * the given name plus a type extension. FileWriter's CSV output is checked last.
 */
using System.Xml.Linq;
using Parameters;
using Xunit;

namespace ProgramInt.Tests
{
    public class FileTests : SettingsFolderTest
    {
        private readonly ProgramInterface program;

        public FileTests()
        {
            program = Start();
        }

        [Fact]
        public void MachineFilesRoundTripAndTheDefaultIsLoadedAtStart()
        {
            program.WriteMachineParas(new MachineParameters("SN7", 25000, "kN", "5in2", 5, 6000, 0.01, 30, 2, 0.5, 0.8), "press7");

            Assert.Equal(new List<string> { "press7" }, program.GetMachineNames());
            var loaded = program.LoadMachineParas("press7");
            // The written 6000 is expected back as 5000 for MaxSysPress; every other value
            // round-trips unchanged.
            Assert.Equal(("SN7", 25000d, "kN", "5in2", 5d, 5000d), (loaded.SerialNum, loaded.Capacity, loaded.DisplayUnits, loaded.JackSize, loaded.JackArea, loaded.MaxSysPress));
            Assert.Equal((0.01, 30d, 2d, 0.5, 0.8), (loaded.PumpSoftness, loaded.PlungerSoftness, loaded.ValveSoftness, loaded.ValveBurstSoftness, loaded.MaxPumpSpeed));

            // Naming press7 the default machine makes a newly started instance load it.
            program.WriteDefaultFile("machine", "press7");
            Assert.Equal("SN7", Start().Machine.SerialNum);
        }

        [Fact]
        public void MachineFileNamesAndContentsAreChecked()
        {
            var machine = new MachineParameters("SN", 1000, "lbf", "2in2", 2, 5000, 1, 1, 1, 1, 1);
            // Names with a dot or a slash are refused, and "refcell" is not accepted as a default
            // file type.
            Assert.Throws<ArgumentException>(() => program.WriteMachineParas(machine, "a.b"));
            Assert.Throws<ArgumentException>(() => program.WriteMachineParas(machine, "a/b"));
            Assert.Throws<ArgumentException>(() => program.WriteDefaultFile("refcell", "a"));

            program.WriteMachineParas(machine, "broken");
            string path = ConfigReaderWriter.fileDir + "broken.machine";
            var doc = XDocument.Load(path);
            // A machine file missing its jackArea element fails to load with FileFormatException.
            doc.Root.Element("jackArea").Remove();
            doc.Save(path);
            Assert.Throws<FileFormatException>(() => program.LoadMachineParas("broken"));
        }

        [Fact]
        public void SequenceFilesRoundTripAndTheDefaultLoadsByEmptyName()
        {
            var sequence = new List<(double, double)> { (0, 0), (500, 10), (1000, 5.5), (0, 0) };
            program.WriteSequence("up", sequence, "kN");

            Assert.Equal(new List<string> { "up" }, program.GetSequenceNames());
            var loaded = program.LoadSequence("up");
            Assert.Equal(("up", "kN"), (loaded.Item1, loaded.Item3));
            Assert.Equal(sequence, loaded.Item2);

            program.WriteDefaultFile("sequence", "up");
            // An empty name loads the default sequence; an unknown name throws
            // FileNotFoundException.
            Assert.Equal(sequence, program.LoadSequence("").Item2);
            Assert.Throws<FileNotFoundException>(() => program.LoadSequence("none"));
        }

        [Fact]
        public void ReferenceCellFilesRoundTripAndDuplicateCoefficientsAreRefused()
        {
            // A and B coefficient lists may differ in length and come back as given.
            program.WriteCellParas(new LoadCellParameters("cell1", "C-1", "lbf", new double[] { 0.1, 0.2, 0.3 }, new double[] { 1, 2 }, 10000));

            Assert.Equal(new List<string> { "cell1" }, program.GetCellNames());
            var cell = program.LoadCellParas("cell1");
            Assert.Equal(new double[] { 0.1, 0.2, 0.3 }, cell.ACoefficients);
            Assert.Equal(new double[] { 1, 2 }, cell.BCoefficients);
            Assert.Equal(("C-1", "lbf", 10000d), (cell.SerialNum, cell.Units, cell.Capacity));

            string path = ConfigReaderWriter.fileDir + "cell1.refcell";
            var doc = XDocument.Load(path);
            // Renaming A2 to A1 leaves two A1 coefficients, which loading refuses.
            doc.Root.Element("ACoeffients").Element("A2").Name = "A1";
            doc.Save(path);
            Assert.Throws<FileFormatException>(() => program.LoadCellParas("cell1"));
        }

        [Fact]
        public void DefaultReferencesAreGivenBackByName()
        {
            var defaults = new List<(string, string, string, string)> { ("COM4", "8508A-1 Front", "Fluke 8508A", "cell1"), ("", "Demo", "Demo", "demoCell") };
            ConfigReaderWriter.WriteDefaultReferences(defaults);
            // Writing the same defaults twice must not duplicate them: each cell comes back once,
            // in order.
            ConfigReaderWriter.WriteDefaultReferences(defaults);

            var references = ConfigReaderWriter.GetDefaultReferences();
            Assert.Equal(("COM4", "8508A-1 Front", "Fluke 8508A", "cell1"), (references[0].ConnectionName, references[0].SerialNumber, references[0].MeterType, references[0].ParaFileName));
            Assert.Equal(new List<string> { "cell1", "demoCell" }, program.GetDefaultCells());
        }

        [Fact]
        public void DeleteFileRemovesASavedFile()
        {
            program.WriteSequence("gone", new List<(double, double)> { (0, 0) }, "lbf");
            // DeleteFile takes the name with its extension; deleting the file again throws
            // FileNotFoundException.
            program.DeleteFile("gone.sequence");
            Assert.Empty(program.GetSequenceNames());
            Assert.Throws<FileNotFoundException>(() => program.DeleteFile("gone.sequence"));
        }

        [Fact]
        public void WriteDataWritesHeaderAndRowsToCsvOnly()
        {
            string path = Path.Combine(Path.GetTempPath(), "writer test.csv");
            FileWriter.WriteData(path, new List<string> { "Load", "Reading" }, new List<List<string>> { new List<string> { "1", "2,5" }, new List<string> { "3" } });
            // A field holding a comma is quoted, a row shorter than the header is written as it
            // is, and any extension other than .csv throws.
            Assert.Equal(new[] { "Load,Reading", "1,\"2,5\"", "3" }, File.ReadAllLines(path));
            File.Delete(path);

            Assert.Throws<ArgumentException>(() => FileWriter.WriteData(Path.ChangeExtension(path, ".txt"), new List<string>(), new List<List<string>>()));
        }
    }
}
