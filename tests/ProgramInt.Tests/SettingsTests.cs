/*
 * Checks how settings persist in system.config in the settings folder, which SettingsFolderTest
 * empties before and after each test. Each test starts ProgramInterface instances with Start,
 * changes settings or edits the XML by hand, then reads them back through a new instance or
 * ReadSysConfig.
 */
using System.Xml.Linq;
using Xunit;

namespace ProgramInt.Tests
{
    public class SettingsTests : SettingsFolderTest
    {
        private static string SystemConfig => ConfigReaderWriter.fileDir + "system.config";

        [Fact]
        public void FirstStartWritesEveryDefaultAndLaterStartsReadWhatIsStored()
        {
            // Starting with "v9" before any settings exist throws; after the first Demo start, the
            // same version starts and reads the stored unit.
            Assert.Throws<ApplicationException>(() => new ProgramInterface("v9"));

            var first = Start();
            var root = XDocument.Load(SystemConfig).Root;
            // Every public field of ConfigurationDataTypes is treated as a ConfigurationDataType.
            // Each reads back its default, except ConfigurationVersion, which holds the version
            // the program started with.
            foreach (var field in typeof(ConfigReaderWriter.ConfigurationDataTypes).GetFields())
            {
                var type = (ConfigReaderWriter.ConfigurationDataType)field.GetValue(null);
                var expected = type == ConfigReaderWriter.ConfigurationDataTypes.ConfigurationVersion ? new List<string> { "Demo" } : type.defaultValue;
                Assert.Equal(expected, ConfigReaderWriter.ReadSysConfig(type));
            }
            // One root element per type, so no default is left unwritten.
            Assert.Equal(typeof(ConfigReaderWriter.ConfigurationDataTypes).GetFields().Length, root.Elements().Count());

            first.DefaulUnit = "kN";
            Assert.Equal("kN", Start("v9").DefaulUnit);
        }

        [Fact]
        public void SettingsAreKeptForTheNextStart()
        {
            var first = Start();
            // Each of these is set on one instance and must be read back unchanged by the next one
            // started.
            first.ReachSetPointForReading = true;
            first.DefaulUnit = "kgf";
            first.UseDefaultRefResolution = false;
            first.ReferenceDisplayResolutionLbs = 0.5;
            first.ReferenceDisplayFilterTime = "2";
            first.ReferenceZeroCorrection = "Initial Zero";
            first.UUTLoadCorrection = true;
            first.AutoTareUUTs = false;
            first.AllowableOvershootFraction = 0.02;
            first.NumberOfAverageReadings = 5;
            first.SettleRangeFraction = 0.001;
            first.SettleRangeReadingFraction = 0.00002;
            first.PressureBuildTimeoutSeconds = 30;
            first.PumpMinOnTime = 900;
            first.OvershootTampdown = 1.5;

            var next = Start();
            Assert.True(next.ReachSetPointForReading);
            Assert.Equal("kgf", next.DefaulUnit);
            Assert.False(next.UseDefaultRefResolution);
            Assert.Equal(0.5, next.ReferenceDisplayResolutionLbs);
            Assert.Equal("2", next.ReferenceDisplayFilterTime);
            Assert.Equal("Initial Zero", next.ReferenceZeroCorrection);
            Assert.True(next.UUTLoadCorrection);
            Assert.False(next.AutoTareUUTs);
            Assert.Equal(0.02, next.AllowableOvershootFraction);
            Assert.Equal(5, next.NumberOfAverageReadings);
            Assert.Equal(0.001, next.SettleRangeFraction);
            Assert.Equal(0.00002, next.SettleRangeReadingFraction);
            Assert.Equal(30, next.PressureBuildTimeoutSeconds);
            Assert.Equal(900, next.PumpMinOnTime);
            Assert.Equal(1.5, next.OvershootTampdown);
        }

        [Fact]
        public void ListOfTheWrongLengthIsRefusedAndMissingEntryGetsItsDefault()
        {
            var program = Start();
            // ComPorts must be given three entries, as its default has, and PlungerRange is
            // refused with two.
            Assert.Throws<ArgumentException>(() => ConfigReaderWriter.WriteSysConfig(ConfigReaderWriter.ConfigurationDataTypes.ComPorts, new List<string> { "COM1" }));
            Assert.Throws<ArgumentException>(() => ConfigReaderWriter.WriteSysConfig(ConfigReaderWriter.ConfigurationDataTypes.PlungerRange, new List<string> { "1", "2" }));

            var doc = XDocument.Load(SystemConfig);
            // Removing these elements by hand imitates a file written without them.
            doc.Root.Element("defaultUnits").Remove();
            doc.Root.Element("comPorts").Remove();
            doc.Save(SystemConfig);

            // A missing entry reads as its default and is written back to the file, as the last
            // two checks show.
            Assert.Equal("lbf", program.DefaulUnit);
            Assert.Equal(new List<string> { "COM1", "COM2", "COM3" }, ConfigReaderWriter.ReadSysConfig(ConfigReaderWriter.ConfigurationDataTypes.ComPorts));
            var stored = XDocument.Load(SystemConfig).Root;
            Assert.Equal("lbf", stored.Element("defaultUnits").Value);
            Assert.Equal(3, stored.Element("comPorts").Elements().Count());
        }

        [Fact]
        public void SupervisorPasswordIsKept()
        {
            Start().WriteSupPassword("0a1b2c");
            var next = Start();
            // The password is cleared first, so only ReadSupHash can bring "0a1b2c" back.
            next.SupPassword = null;
            next.ReadSupHash();
            Assert.Equal("0a1b2c", next.SupPassword);
        }
    }
}
