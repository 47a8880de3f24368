/*
 * Stores and reads the instrument's settings as small XML files kept in one folder under the
 * common application data directory. A system config file holds one element for each entry of
 * ConfigurationDataTypes, built from their defaults. ReadSysConfig and WriteSysConfig check that
 * file before each access, and a read restores any missing entry from its default. Machine,
 * sequence and reference cell files each have a listing method that scans the folder by extension,
 * a loader that maps XML elements to values, and a writer that rebuilds the whole file. A separate
 * defaults file records which machine and sequence files load when no name is given, plus a list
 * of default reference entries; each method that uses it writes a fresh one when it is absent.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ProgramInt
{
    //Static class used to read/write configuration info to the system
    public static class ConfigReaderWriter
    {
        //For logging to HCSdiagnostics log
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Every path in this class is built from this folder, and it ends with a separator so
        /// names can be appended directly. It is public and writable, but the two paths below are
        /// computed from it once, in textual order, when the class initializes. Changing it later
        /// therefore moves the machine, sequence and reference files but not the defaults or system
        /// config files.
        /// </summary>
        public static string fileDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Syrevia Instrument Company\\HCS\\";
        /// <summary>
        /// Defaults file read by GetDefaultFileName and GetDefaultReferences and written by the
        /// WriteDefault methods and CreateNewDefaultFile.
        /// </summary>
        private static string defaultFileName = fileDir + "defaultFiles.config";
        /// <summary>
        /// System config file. Its root must be named Root and must contain the
        /// configurationVersion element, otherwise CheckForSystemConfigFile treats it as corrupted
        /// and deletes it.
        /// </summary>
        private static string systemConfigFileLocation = fileDir + "system.config";

        /// <summary>
        /// Record describing a type of configuration data able to be stored in the system config file
        /// </summary>
        public record ConfigurationDataType(string xmlString,List<string> defaultValue);
            

        /// <summary>
        /// When the system config file is created, every public field here is enumerated by
        /// reflection and cast to ConfigurationDataType. Any field added must therefore be of that
        /// type, and it becomes one element of the new file. A default with one item is stored as
        /// element text and a default with several is stored as child elements; WriteSysConfig uses
        /// that item count to decide which shape a value must have.
        /// </summary>
        public static class ConfigurationDataTypes
        {
            public static ConfigurationDataType SupPass = new ConfigurationDataType("supKey",new List<string>{ "" });
            /// <summary>
            /// Multi-item default: a new file stores it as item0, item1 and item2 children of
            /// comPorts.
            /// </summary>
            public static ConfigurationDataType ComPorts =  new ConfigurationDataType("comPorts",new List<string>{ "COM1", "COM2", "COM3" });
            public static ConfigurationDataType PressSensCal =  new ConfigurationDataType("pressSensorCal",new List<string>{ "-682", "0.3832" });
            public static ConfigurationDataType PlungerRatio =  new ConfigurationDataType("plungRatio",new List<string>{ "582.072" });
            /// <summary>
            /// Each item is a single string holding a comma-separated pair; this class stores the
            /// pairs whole and never splits them.
            /// </summary>
            public static ConfigurationDataType PlungerSpeedMap = new ConfigurationDataType("plungMaxSpeedMap",new List<string> { "0,0.02371", "2250,0.01426", "3375,0.009", "3800,0.005" });
            public static ConfigurationDataType PlungerRange = new ConfigurationDataType("plungRange",new List<string>{ "111000" });
            public static ConfigurationDataType SettleRange = new ConfigurationDataType("settleRange",new List<string>{ "0.0005" });
            public static ConfigurationDataType SettleReadingRange = new ConfigurationDataType("settleReadingRange",new List<string>{ "0.0000125" });
            public static ConfigurationDataType ReachSetPointForReading = new ConfigurationDataType("reachSetPointForReading",new List<string>{ "False" });
            public static ConfigurationDataType PressureBuildTimeout = new ConfigurationDataType("pressureBuildTimeout",new List<string>{ "40" });
            public static ConfigurationDataType DefaultUnits = new ConfigurationDataType("defaultUnits",new List<string>{ "lbf" });
            /// <summary>
            /// A new file does not get this empty default: the creating overload writes its
            /// configVersion argument here instead.
            /// </summary>
            public static ConfigurationDataType ConfigurationVersion = new ConfigurationDataType("configurationVersion",new List<string>{ "" });
            public static ConfigurationDataType PumpRatio = new ConfigurationDataType("pumpRatio",new List<string>{ "30" });
            public static ConfigurationDataType UseDefaultRefResolution=new ConfigurationDataType("useDefaultRefResolution",new List<string>{ "True"});
            public static ConfigurationDataType ReferenceDisplayResolution = new ConfigurationDataType("referenceDisplayResolution",new List<string>{ "1" });
            public static ConfigurationDataType ReferenceDisplayFilterTime = new ConfigurationDataType("referenceDisplayFilterTime",new List<string>{ "0" });
            /// <summary>
            /// LINQ to XML escapes the ampersand when saving and unescapes it on load, so the text
            /// round-trips unchanged.
            /// </summary>
            public static ConfigurationDataType ReferenceZeroCorrection = new ConfigurationDataType("referenceZeroCorrection", new List<string> { "Initial & Final Zero" });
            public static ConfigurationDataType UUTLoadCorreciton = new ConfigurationDataType("UUTLoadCorrection", new List<string> { "False" });
            public static ConfigurationDataType NumberofAveragedReadings=new ConfigurationDataType("numberOfAveragedReadings", new List<string> { "10" });
            public static ConfigurationDataType AllowableOvershoot = new ConfigurationDataType("allowableOvershoot",new List<string> { "0.01" });
            public static ConfigurationDataType PumpMinOnTime = new ConfigurationDataType("pumpMinOn", new List<string> { "1250" });
            public static ConfigurationDataType OvershootTampdown = new ConfigurationDataType("overshootTampDown", new List<string> { "1" });
            /// <summary>
            /// Items are stored verbatim, including the space after each comma.
            /// </summary>
            public static ConfigurationDataType PumpMinSpeedMap = new ConfigurationDataType("pumpMinSpeedMap", new List<string> { "0, 0.266", "1000, 0.266"});
            public static ConfigurationDataType EnableManualControls = new ConfigurationDataType("enableManualControls", new List<string> { "False" });
            public static ConfigurationDataType TareUUTsAtRunBeginning = new ConfigurationDataType("autoTareUUTs", new List<string> { "True" });
            public static ConfigurationDataType PressureTripCorrectionMap = new ConfigurationDataType("pressureTripCorrectionMap", new List<string> { "0,25","500,0"});
            public static ConfigurationDataType PlungerGainPToGainIRatio = new ConfigurationDataType("plungerGainPToGainIRatio", new List<string> { "0.001" });
            public static ConfigurationDataType PlungerLowPressureGainIMultiplier = new ConfigurationDataType("plungerLowPressureGainIMultiplier", new List<string> { "0.1" });
            public static ConfigurationDataType PlungerDifficultPressure = new ConfigurationDataType("plungerDifficultPressure", new List<string> { "25" });
            public static ConfigurationDataType PlungerMinControlPressure = new ConfigurationDataType("plungerMinControlPressure", new List<string> { "150" });
            public static ConfigurationDataType PlungerLowPressureDrawbackMoveBackRatio = new ConfigurationDataType("plungerLowPressureDrawbackMoveBackRatio", new List<string> { "0" });
            /// <summary>
            /// Two-item default, so WriteSysConfig accepts only lists of two or more values for
            /// this entry.
            /// </summary>
            public static ConfigurationDataType PlungerLowPressureMoveMultiplier = new ConfigurationDataType("plungerLowPressureMoveMultiplier", new List<string> { "0.000221", "-1.008e-6"});
            public static ConfigurationDataType PlungerDescendingGainIMultiplier = new ConfigurationDataType("plungerDescendingGainIMultiplier", new List<string> { "8" });
            public static ConfigurationDataType PlungerTensionGainMultiplier = new ConfigurationDataType("plungerTensionGainMultiplier", new List<string> { "1.5" });
            public static ConfigurationDataType PlungerMinIntegralEngagementRange = new ConfigurationDataType("plungerMinIntegralEngagementRange", new List<string> { "0.0005" });
            public static ConfigurationDataType PlungerMaxIntegralEngagementRange = new ConfigurationDataType("plungerMaxIntegralEngagementRange", new List<string> { "0.005" });
            public static ConfigurationDataType PlungerLowPressureControlError = new ConfigurationDataType("plungerLowPressureControlError", new List<string> { "0.6" });
            public static ConfigurationDataType PlungerMinControlError = new ConfigurationDataType("plungerMinControlError", new List<string> { "0.000025" });
        }

        /// <summary>
        /// Static class that contains all string constant required for reading and writing machine files
        /// </summary>
        public static class MachineFileStrings
        {
            /// <summary>
            /// Element name inside a machine file; sequence and reference files use the same
            /// serialNum name.
            /// </summary>
            public static string SerialNumber = "serialNum";

            /// <summary>
            /// Serves both as the file suffix when listing and building paths and as the name of
            /// the defaults-file element that holds the default machine name.
            /// </summary>
            public static string FileExtension = "machine";

            public static string Capacity = "capacity";

            /// <summary>
            /// The only optional element in a machine file: LoadMachineParas substitutes an empty
            /// string when it is absent.
            /// </summary>
            public static string DisplayUnits = "displayUnits";

            public static string JackSize = "jackSize";

            public static string JackArea = "jackArea";

            public static string MaxSysPress = "maxSysPress";

            public static string PumpSoftness = "pumpSoftness";

            public static string PlungerSoftness = "plungerSoftness";

            public static string ValveSoftness = "valveSoftness";

            public static string ValveBurstSoftness = "valveBurstSoftness";

            public static string MaxPumpSpeed = "maxPumpSpeed";
        }

        /// <summary>
        /// Static class that contains all strings constants required for reading and writing sequence files
        /// </summary>
        public static class SequenceFileStrings
        {
            /// <summary>
            /// Same text as Sequence below, but in a different role: this one is the file suffix
            /// and the defaults-file element name, while that one names the element wrapping the
            /// points.
            /// </summary>
            public static string FileExtension = "sequence";

            public static string SequenceName = "sequenceName";

            public static string SerialNumber = "serialNum";

            public static string Sequence = "sequence";

            /// <summary>
            /// XML names are case-sensitive, so sequence files use DisplayUnits while machine files
            /// use displayUnits.
            /// </summary>
            public static string DisplayUnits = "DisplayUnits";

            /// <summary>
            /// Each PointN element must hold exactly one Load child and one HoldTime child.
            /// </summary>
            public static string Load = "Load";

            public static string HoldTime = "HoldTime";
        }

        /// <summary>
        /// Static class that contains all string constants required for parsing the default files document
        /// </summary>
        public static class DefaultFileStrings
        {
            /// <summary>
            /// These strings equal the machine and sequence file extensions. That is why
            /// GetDefaultFileName, which looks elements up by extension, reaches the same elements
            /// that WriteDefaultFileName sets.
            /// </summary>
            public static string Sequence = "sequence";

            public static string Machine = "machine";
        }

        /// <summary>
        /// Static class that contains all string constants required for parsing reference machine files
        /// </summary>
        public static class ReferenceFileStrings
        {
            /// <summary>
            /// Suffix used when listing and building reference cell paths.
            /// </summary>
            public static string FileExtension = "refcell";

            public static string Capacity = "capacity";

            public static string SerialNumber = "serialNum";

            /// <summary>
            /// Optional element: LoadReferenceParas yields null units when it is absent.
            /// </summary>
            public static string Units = "units";

            /// <summary>
            /// Holds children A0, A1 and so on, read and written with exactly this element
            /// spelling. The B list follows the same scheme with B-prefixed children.
            /// </summary>
            public static string ACoefficents = "ACoeffients";

            public static string BCoefficents = "BCoeffients";
        }

        //Enumeration of the different types of machine files able to read/written
        public enum FileTypes
        {
            /// <summary>
            /// Only Machine and Sequence have a default-name entry; reference defaults go through
            /// GetDefaultReferences and WriteDefaultReferences instead.
            /// </summary>
            Machine,
            /// <summary>
            /// GetDefaultFileName returns null for this value, and WriteDefaultFileName returns
            /// without writing.
            /// </summary>
            ReferenceCell,
            Sequence
        }

        #region SystemConfigFile

        /// <summary>
        /// Checks for the existence of the system config file
        /// </summary>
        /// <returns>True if file exists, false otherwise</returns>
        public static bool CheckForSystemConfigFile()
        {
            // A missing file is reported here without creating one; building it is the job of the
            // overload that takes create.
            if (!File.Exists(systemConfigFileLocation))
            {
                return false;
            }

            try
            {
                // Element returns null when Root is missing, so the .Value on the next line throws
                // NullReferenceException, which the catch treats as corruption. The read serves
                // only to prove that Root and the version element both exist.
                XElement root = XDocument.Load(systemConfigFileLocation).Element("Root");
                string configVersion = root.Element(ConfigurationDataTypes.ConfigurationVersion.xmlString).Value;

                return true;
            }
            catch (Exception e)
            {
                // Only a malformed document or a missing element counts as corruption. Any other
                // exception, such as an I/O or access error, is rethrown unchanged.
                if (e is NullReferenceException or System.Xml.XmlException)
                {
                    Logger.Trace("Corrupted System Config File" + e.StackTrace + e.Message);

                    // DeleteFile prefixes fileDir itself, so only the bare file name is passed.
                    // After the delete, a call to the other overload with create set rebuilds the
                    // file from defaults.
                    DeleteFile(Path.GetFileName(systemConfigFileLocation));

                    return false;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns true only when the file already exists; otherwise it returns false even after
        /// creating one. A false result with create set therefore means a fresh file of defaults
        /// was just written. Unlike the parameterless overload, this one does not parse an existing
        /// file.
        /// </summary>
        public static bool CheckForSystemConfigFile(bool create, string configVersion)
        {
            if (File.Exists(systemConfigFileLocation))
            {
                return true;
            }
            else
            {
                if (create)
                {
                    // CreateDirectory also creates any missing parent folders.
                    if (!Directory.Exists(fileDir))
                    {
                        Directory.CreateDirectory(fileDir);
                    }

                    File.Create(systemConfigFileLocation).Dispose();

                    List<XElement> entries = new List<XElement> { };

                    // ConfigurationDataTypes is static, so GetFields returns its public static
                    // fields, and each one yields one element under Root.
                    foreach (var field in typeof(ConfigurationDataTypes).GetFields())
                    {
                        var value = (ConfigurationDataType) field.GetValue(null);
                        // Record equality compares xmlString and the list reference, so only the
                        // ConfigurationVersion field itself matches here. Its entry gets the
                        // caller's version string instead of the empty default.
                        if (value == ConfigurationDataTypes.ConfigurationVersion)
                        {
                            entries.Add(new XElement(value.xmlString, configVersion));
                        }
                        else if (value.defaultValue.Count == 1)
                        {
                            entries.Add(new XElement(value.xmlString, value.defaultValue[0]));
                        }
                        else
                        {
                            // Example: PressSensCal becomes pressSensorCal with children item0 =
                            // -682 and item1 = 0.3832. ReadSysConfig returns child values in order
                            // regardless of their names.
                            XElement list = new XElement(value.xmlString);

                            for (int i = 0; i < value.defaultValue.Count; i++)
                            {
                                list.Add(new XElement("item" + i.ToString(), value.defaultValue[i]));
                            }

                            entries.Add(list);
                        }
                    }

                    var root = new XElement("Root");
                    foreach (XElement entry in entries)
                    {
                        root.Add(entry);
                    }

                    XDocument doc = new XDocument(root);

                    doc.Save(systemConfigFileLocation);
                }
                // Also returned when create is false and nothing was written.
                return false;
            }
        }

        /// <summary>
        /// if using list with more than one entry the value input type has to be gernic.
        /// Write to the system config file for a specific type of valud
        /// </summary>
        /// <param name="type">the enum type to write to</param>
        /// <param name="data">Data to be written to system</param>
        public static void WriteSysConfig(ConfigurationDataType type, List<string> data)
        {
            // This check may delete a corrupted file, in which case the method throws and writes
            // nothing. The file must first be created with the other overload.
            if (!CheckForSystemConfigFile())
            {
                throw new FileNotFoundException("No config file present");
            }

            string element = type.xmlString;

            // The required shape comes from the default's item count: single-valued entries need
            // exactly one item and list entries need two or more. For example, PressSensCal (two
            // defaults) rejects {"1"}, PlungerRatio (one default) rejects {"1","2"}, and an empty
            // list is always rejected.
            if (data.Count < 1 || (data.Count == 1 && type.defaultValue.Count != 1) || (data.Count != 1 && type.defaultValue.Count == 1))
            {
                throw new ArgumentException("Invalid Data");
            }

            // The document is reloaded from disk each time, so changes made to the file since the
            // last call are kept.
            XDocument systemConfig = XDocument.Load(systemConfigFileLocation);

            if (data.Count == 1)
            {
                // An entry missing from an older file is added before it is set. Assigning Value
                // replaces any existing content, child elements included, with the text.
                if (systemConfig.Element("Root").Element(element) == null) { systemConfig.Element("Root").Add(new XElement(element)); }
                systemConfig.Element("Root").Element(element).Value = data[0];
            }
            else
            {
                // List entries are rebuilt as element0, element1 and so on, not the item0 names
                // used at creation; ReadSysConfig reads both by position.
                XElement newElement = new XElement(element);

                for (int i = 0; i < data.Count; i++)
                {
                    newElement.Add(new XElement("element" + i.ToString(), data[i]));
                }

                var theElement = systemConfig.Element("Root").Element(element);

                // Replacing keeps the entry's position under Root, while a missing entry is
                // appended at the end.
                if (theElement == null) { systemConfig.Element("Root").Add(newElement); }
                else { theElement.ReplaceWith(newElement); }
            }

            systemConfig.Save(systemConfigFileLocation);
        }

        /// <summary>
        /// Returns a one-item list for a text entry, or one item per child element in document
        /// order for a list entry. An empty element gives a list holding one empty string.
        /// </summary>
        public static List<string> ReadSysConfig(ConfigurationDataType type)
        {
            List<string> readInList = new List<string> { };

            // As in WriteSysConfig, this check deletes a corrupted file, and the read then throws.
            if (!CheckForSystemConfigFile())
            {
                throw new FileNotFoundException("No config file present");
            }

            string element = type.xmlString;

            try
            {
                XElement root = XDocument.Load(systemConfigFileLocation).Element("Root");

                XElement xmlElement = root.Element(element);
                // root.Element returns null for an absent entry, so this line throws
                // NullReferenceException and control passes to the catch below.
                if (xmlElement.Elements().Any())
                {
                    foreach (var item in xmlElement.Elements().ToList())
                    {
                        readInList.Add(item.Value);
                    }
                }
                else
                {
                    readInList.Add(root.Element(element).Value);
                }

                return readInList;
            }
            catch (NullReferenceException)
            {
                //if a thing is missing from the config file write default for the missing data
                WriteSysConfig(type, type.defaultValue);
                // The default is written to the file first, so the next read finds it. The
                // record's own list instance is returned, not a copy, so a caller that changes it
                // also changes the default seen by later reads.
                return type.defaultValue;
            }
        }
        #endregion
        
        #region MachineFiles
        /// <summary>
        /// Method to query the file storage directory to compile a list of all machines
        /// </summary>
        /// <returns>a list of valid machine files</returns>
        public static List<string> GetMachineNames()
        {
            // Directory.GetFiles throws DirectoryNotFoundException when fileDir does not exist;
            // nothing in this method creates the folder.
            List<string> machFiles = new List<string> { };

            foreach (string filePath in Directory.GetFiles(fileDir))
            {
                if (filePath.EndsWith(MachineFileStrings.FileExtension))
                {
                    // This takes the last path segment, whichever separator the platform uses.
                    string fileName = Path.GetFileName(filePath);
                    // The name is cut at the first dot, so press1.machine is listed as press1.
                    // Names written by this class can contain no dot because CheckValidFileName
                    // rejects one, so the cut leaves exactly the name the loader expects.
                    fileName = fileName.Substring(0, fileName.IndexOf("."));

                    machFiles.Add(fileName);
                }
            }
            return machFiles;
        }

        /// <summary>
        /// Loads the machine parameters from file
        /// </summary>
        /// <returns>A machine parameters objects</returns>
        public static Parameters.MachineParameters LoadMachineParas(string name = "")
        {
            // An empty name means load whichever machine the defaults file names. When none is set
            // there, the caller gets null rather than an exception.
            if (name == "") //Handles default file loads
            {
                name = GetDefaultFileName(FileTypes.Machine);
                if (name == null || name == "")
                {
                    return null;
                }
            }

            //string containing the path and filename of the file to be read
            string filePath = fileDir + name + "." + MachineFileStrings.FileExtension;

            // The missing-file case is checked first so that it surfaces as FileNotFoundException
            // rather than as a format error.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Machine File Doesn't Exist");
            }

            //Read from File
            try
            {
                // XElement.Load returns the root element itself, so the lookups below address its
                // direct children.
                XElement machineXML = XElement.Load(filePath);

                //There are likely better ways to handle the validation of the data.

                string serialNum = machineXML.Element(MachineFileStrings.SerialNumber).Value;

                double capacity = Convert.ToDouble(machineXML.Element(MachineFileStrings.Capacity).Value);

                string displayUnits;

                if (machineXML.Element(MachineFileStrings.DisplayUnits) != null)
                {
                    displayUnits = machineXML.Element(MachineFileStrings.DisplayUnits).Value;

                } else
                {
                    displayUnits= string.Empty;
                }
                
                string jackSize = machineXML.Element(MachineFileStrings.JackSize).Value;

                double jackArea = Convert.ToDouble(machineXML.Element(MachineFileStrings.JackArea).Value);

                double maxSysPress = Convert.ToDouble(machineXML.Element(MachineFileStrings.MaxSysPress).Value);

                double pumpSoftness = Convert.ToDouble(machineXML.Element(MachineFileStrings.PumpSoftness).Value);

                double plungerSoftness = Convert.ToDouble(machineXML.Element(MachineFileStrings.PlungerSoftness).Value);

                double valveSoftness = Convert.ToDouble(machineXML.Element(MachineFileStrings.ValveSoftness).Value);

                double valveBurstSoftness = Convert.ToDouble(machineXML.Element(MachineFileStrings.ValveBurstSoftness).Value);

                double maxPumpSpeed = Convert.ToDouble(machineXML.Element(MachineFileStrings.MaxPumpSpeed).Value);

                return new Parameters.MachineParameters(serialNum,
                                                        capacity,
                                                        displayUnits,
                                                        jackSize,
                                                        jackArea,
                                                        maxSysPress,
                                                        pumpSoftness,
                                                        plungerSoftness,
                                                        valveSoftness,
                                                        valveBurstSoftness,
                                                        maxPumpSpeed);
            }
            catch (NullReferenceException)
            {
                // Any missing required element ends up here and is reported with the resolved
                // name.
                throw new FileFormatException("Invalid Machine File: " + name);
            }
        }

        /// <summary>
        /// Writes the machine parameter to the assocated machine file
        /// </summary>
        /// <param name="MachineParas"></param>
        public static void WriteMachinePara(Parameters.MachineParameters MachineParas, string name)
        {
            // An empty name saves to default.machine; this does not make it the default, which is
            // the job of WriteDefaultFileName.
            if (name == "")
            {
                name = "default";
            }

            // Dots are rejected along with invalid characters, so the first-dot cut in
            // GetMachineNames returns this name intact.
            if (!CheckValidFileName(name)) throw new ArgumentException("Invalid File Name");

            string filePath = fileDir + name + "." + MachineFileStrings.FileExtension;

            if (!File.Exists(filePath))
            {
                File.Create(filePath).Dispose();
            }

            XDocument doc = new XDocument(new XElement("Root",
                                              new XElement(MachineFileStrings.SerialNumber, MachineParas.SerialNum.ToString()),
                                              new XElement(MachineFileStrings.Capacity, MachineParas.Capacity.ToString()),
                                              new XElement(MachineFileStrings.DisplayUnits, MachineParas.DisplayUnits.ToString()),
                                              new XElement(MachineFileStrings.JackSize, MachineParas.JackSize.ToString()),
                                              new XElement(MachineFileStrings.JackArea, MachineParas.JackArea.ToString()),
                                              new XElement(MachineFileStrings.MaxSysPress, MachineParas.MaxSysPress.ToString()),
                                              new XElement(MachineFileStrings.PumpSoftness, MachineParas.PumpSoftness.ToString()),
                                              new XElement(MachineFileStrings.PlungerSoftness, MachineParas.PlungerSoftness.ToString()),
                                              new XElement(MachineFileStrings.ValveSoftness, MachineParas.ValveSoftness.ToString()),
                                              new XElement(MachineFileStrings.ValveBurstSoftness, MachineParas.ValveBurstSoftness.ToString()),
                                              new XElement(MachineFileStrings.MaxPumpSpeed, MachineParas.MaxPumpSpeed.ToString())
                                              )
            );
            doc.Save(filePath);
        }
        #endregion
        #region Sequence Files
        /// <summary>
        /// Method to query the file storage directory to compile a list of all sequences
        /// </summary>
        /// <returns>a list of valid sequences files</returns>
        public static List<string> GetSequenceNames()
        {
            // Same scan as GetMachineNames, using the sequence suffix.
            List<string> seqFiles = new List<string> { };

            foreach (string filePath in Directory.GetFiles(fileDir))
            {
                if (filePath.EndsWith(SequenceFileStrings.FileExtension))
                {
                    string fileName = Path.GetFileName(filePath);
                    fileName = fileName.Substring(0, fileName.IndexOf("."));

                    seqFiles.Add(fileName);
                }
            }
            return seqFiles;
        }

        /// <summary>
        /// Loads the desired loading sequence from file
        /// </summary>
        /// <param name="name"></param>
        /// <returns>A tuple containing:name of the sequence, a list of tuple containing the sequence(touple contains load and hold time as a double value, double value of the reference load), display units of the sequence</returns>
        public static (string, List<(double, double)>, string) LoadSequence(string name = "")
        {
            string sequenceName = "";

            List<(double, double)> Sequence = new();

            if (name == "") //Handles default file loads
            {
                // For this type GetDefaultFileName returns an empty string rather than null when
                // no default is set. The path below then becomes just the extension, and the
                // existence check decides the outcome.
                name = GetDefaultFileName(FileTypes.Sequence);

                if (name == null) { 
                    throw new FileFormatException("No Default Sequnce");
                }
            }

            string filePath = fileDir + name + "." + SequenceFileStrings.FileExtension;

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Sequence File Doesn't Exist");
            }

            //Read from File
            try
            {
                // As with machine files, Load returns the root, so SequenceName, DisplayUnits and
                // the points wrapper must be its direct children.
                XElement sequenceXML = XElement.Load(filePath);

                sequenceName = sequenceXML.Element(SequenceFileStrings.SequenceName).Value;

                // A missing points wrapper leaves seqXML null, which throws at Descendants below
                // and becomes FileFormatException.
                XElement seqXML = sequenceXML.Element(SequenceFileStrings.Sequence);

                string displayUnits = sequenceXML.Element(SequenceFileStrings.DisplayUnits).Value;

                // Each point contributes three descendants (PointN, Load and HoldTime), so
                // dividing by three gives the point count. For example, two points give six
                // descendants and i runs over 0 and 1. The count is recomputed on every pass.
                for (int i = 0; i < seqXML.Descendants().ToList().Count / 3; i++)
                {
                    // Points are found by name, not position. A gap in the numbering makes
                    // ElementAt throw ArgumentOutOfRangeException, which this method does not
                    // catch.
                    XElement element = seqXML.Descendants("Point" + i.ToString()).ElementAt(0);

                    if (element.Descendants().ToList().Count != 2)
                    {
                        throw new FileFormatException("Invalid sequence file");
                    }

                    (double, double) item;

                    // Item1 is the load and Item2 the hold time, in the same order WriteSequence
                    // uses.
                    item.Item1 = Convert.ToDouble(element.Descendants(SequenceFileStrings.Load).ToList()[0].Value);
                    item.Item2 = Convert.ToDouble(element.Descendants(SequenceFileStrings.HoldTime).ToList()[0].Value);

                    Sequence.Add(item);
                }

                return (sequenceName, Sequence, displayUnits);

            }
            catch (NullReferenceException) { 
                throw new FileFormatException("Invalid Sequence File"); 
            }
        }

        public static void WriteSequence(string name, List<(double, double)> sequence,string displayUnits)
        {
            if (name == "") //Handles default file loads
            {
                // An empty default comes back as an empty string and then fails CheckValidFileName
                // below. A non-empty default names an existing file, which is overwritten.
                name = GetDefaultFileName(FileTypes.Sequence);
                if (name == null) { return; }
            }

            if (!CheckValidFileName(name)) throw new ArgumentException("Invalid File Name");

            string filePath = fileDir + name + "." + SequenceFileStrings.FileExtension;

            if (!File.Exists(filePath))
            {
                File.Create(filePath).Dispose();
            }

            // Points are numbered from 0 in list order, the scheme LoadSequence uses to look them
            // up by name.
            XElement sequenceXML = new XElement(SequenceFileStrings.Sequence);

            XElement displayUnitsXML= new XElement(SequenceFileStrings.DisplayUnits,displayUnits);

            for (int i = 0; i < sequence.Count; i++)
            {
                XElement point = new XElement("Point" + i.ToString());

                point.Add(new XElement(SequenceFileStrings.Load, sequence[i].Item1));
                point.Add(new XElement(SequenceFileStrings.HoldTime, sequence[i].Item2));

                sequenceXML.Add(point);
            }

            // The stored sequence name is the file name, so loading returns the name the file was
            // saved under.
            XDocument doc = new XDocument(new XElement("Root",
                                              new XElement(SequenceFileStrings.SequenceName, name),
                                              displayUnitsXML,
                                              sequenceXML)
            );
            doc.Save(filePath);
        }
        #endregion
        #region Reference Files
        /// <summary>
        /// Method to query the file storage directory to compile a list of all validation
        /// </summary>
        /// <returns>a list of valid referenece filesy files</returns>
        public static List<string> GetRefCellNames()
        {
            // Same scan as GetMachineNames, using the refcell suffix.
            List<string> refFiles = new List<string> { };

            foreach (string filePath in Directory.GetFiles(fileDir))
            {
                if (filePath.EndsWith(ReferenceFileStrings.FileExtension))
                {
                    string fileName = Path.GetFileName(filePath);
                    fileName = fileName.Substring(0, fileName.IndexOf("."));

                    refFiles.Add(fileName);
                }
            }
            return refFiles;
        }

        /// <summary>
        /// Loads the desired reference cell parameters from file
        /// </summary>
        /// <returns>the calibration cell parameters from file</returns>
        public static Parameters.LoadCellParameters LoadReferenceParas(string name)
        {

            // Unlike machine and sequence loads, no default is resolved here, so the caller must
            // always supply a name.
            string filePath = fileDir + name + "." + ReferenceFileStrings.FileExtension;

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Reference File Doesn't Exist");
            }

            //Read from File
            try
            {
                XElement referenceXML = XElement.Load(filePath);

                string serialNum = referenceXML.Element(ReferenceFileStrings.SerialNumber).Value;

                double capacity = Convert.ToDouble(referenceXML.Element(ReferenceFileStrings.Capacity).Value);

                // The null-conditional makes units optional, while the serial number and capacity
                // are required.
                string? units = referenceXML.Element(ReferenceFileStrings.Units)?.Value;

                // The array length is the number of descendants, and each index is then looked up
                // by name, so A0 through An-1 must each appear exactly once, in any order. For
                // example, children A2, A0, A1 give a three-item array in index order. A missing
                // or repeated name makes Single throw InvalidOperationException.
                List<XElement> aList = referenceXML.Element(ReferenceFileStrings.ACoefficents).Descendants().ToList();
                double[] aDouble = new double[aList.Count];

                for (int i = 0; i < aList.Count; i++)
                {
                    aDouble[i] = Convert.ToDouble(aList.Single(x => x.Name == ("A" + i.ToString())).Value);
                }

                List<XElement> bList = referenceXML.Element(ReferenceFileStrings.BCoefficents).Descendants().ToList();
                double[] bDouble = new double[bList.Count];

                for (int i = 0; i < bList.Count; i++)
                {
                    bDouble[i] = Convert.ToDouble(bList.Single(x => x.Name == ("B" + i.ToString())).Value);
                }

                Parameters.LoadCellParameters cellParas = new Parameters.LoadCellParameters(name, serialNum, units, aDouble, bDouble, capacity);

                return cellParas;
            }
            catch (NullReferenceException) { 
                throw new FileFormatException("Invalid Reference Cell File");
            }
            catch(InvalidOperationException) {
                throw new FileFormatException("Invalid Reference Cell File");
            }
        }

        /// <summary>
        /// Writes the calibration cell parameters to the associated file
        /// </summary>
        /// <param name="RefCellParas"></param>
        public static void WriteReferenceParas(Parameters.LoadCellParameters RefCellParas)
        {
            // The empty name is replaced on the passed object itself, so after the call the caller
            // sees Name set to default.
            if (RefCellParas.Name == "")
            {
                RefCellParas.Name = "default";
            }

            if (!CheckValidFileName(RefCellParas.Name)) throw new ArgumentException("Invalid File Name");

            string filePath = fileDir + RefCellParas.Name + "." + ReferenceFileStrings.FileExtension;

            if (!File.Exists(filePath))
            {
                File.Create(filePath).Dispose();
            }

            XElement Acoefficents = new XElement(ReferenceFileStrings.ACoefficents);

            // Coefficients are stored as A0, A1 and so on in array order, which LoadReferenceParas
            // reads back by index.
            for (int i = 0; i < RefCellParas.ACoefficients.Length; i++)
            {
                Acoefficents.Add(new XElement("A" + i.ToString(), RefCellParas.ACoefficients[i]));
            }

            XElement Bcoefficents = new XElement(ReferenceFileStrings.BCoefficents);

            for (int i = 0; i < RefCellParas.BCoefficients.Length; i++)
            {
                Bcoefficents.Add(new XElement("B" + i.ToString(), RefCellParas.BCoefficients[i]));
            }

            // A null Units still produces an empty units element, which reads back as an empty
            // string rather than null.
            XDocument doc = new XDocument(new XElement("Root",
                                              new XElement(ReferenceFileStrings.SerialNumber, RefCellParas.SerialNum),
                                              new XElement(ReferenceFileStrings.Capacity, RefCellParas.Capacity.ToString()),
                                              new XElement(ReferenceFileStrings.Units, RefCellParas.Units),
                                              Acoefficents,
                                              Bcoefficents)
            );
            doc.Save(filePath);
        }
        #endregion
        #region DefaultFiles

        /// <summary>
        /// gets the defualt writing from file of a certiain file type
        /// </summary>
        /// <param name="type">The type of file(excluding reference, use GeReferences for that)</param>
        /// <returns>the default file name for the corresponding type</returns>
        public static string GetDefaultFileName(FileTypes type)
        {

            string fileExtension = "";

            // Only machine and sequence files have a default-name entry; any other type returns
            // null before the file is touched.
            switch (type)
            {
                case FileTypes.Machine:

                    fileExtension = MachineFileStrings.FileExtension;
                    break;
                case FileTypes.Sequence:

                    fileExtension = SequenceFileStrings.FileExtension;
                    break;
                default:

                    return null;
            }

            // A missing defaults file is written fresh and reported as having no default.
            if (!File.Exists(defaultFileName))
            {
                CreateNewDefaultFile(defaultFileName);
                return "";
            }
            else
            {
                try
                {
                    XDocument doc = XDocument.Load(defaultFileName);

                    // The element is looked up by the extension string, which equals the
                    // DefaultFileStrings values. A missing element throws NullReferenceException
                    // and is handled as corruption below.
                    string readName = doc.Root.Element(fileExtension).Value;

                    // An empty value means no default is set.
                    if (readName == "") return readName;

                    if (File.Exists(fileDir + readName + "." + fileExtension))
                    {
                        return readName;
                    }
                    else
                    {
                        // When the named file has since been removed, the entry is cleared and
                        // saved, so the stale name is not returned again.
                        doc.Root.Element(fileExtension).Value = "";
                        doc.Save(defaultFileName);

                        return "";
                    }
                    
                }
                catch (Exception e)
                {
                    // A corrupted or incomplete defaults file is replaced by a fresh one, which
                    // discards every stored default, the reference entries included. Other errors,
                    // such as I/O failures, become FileFormatException.
                    if (e is NullReferenceException or System.Xml.XmlException)
                    {
                        Logger.Trace("Corrupted/Invalid default config file " + e.StackTrace + " " + e.Message);

                        File.Delete(defaultFileName);

                        CreateNewDefaultFile(defaultFileName);

                        return "";
                    }
                    else
                    {
                        throw new FileFormatException("Invalid default config file");
                    }
                }
            }
        }

        /// <summary>
        /// Writes an empty defaults file, overwriting any existing one. Its elements are named by
        /// the three file extensions. GetDefaultReferences reads only elements named reference, so
        /// a file written here yields an empty list.
        /// </summary>
        public static void CreateNewDefaultFile(string filePath)
        {
            XDocument defaultsXML = new XDocument(new XElement("Root",
                                                  new XElement(MachineFileStrings.FileExtension, ""),
                                                  new XElement(SequenceFileStrings.FileExtension, ""),
                                                  new XElement(ReferenceFileStrings.FileExtension, ",,,,")));
            defaultsXML.Save(filePath);
        }

        /// <summary>
        /// Get the default file for references
        /// </summary>
        /// <returns>the default reference file name</returns>
        public static List<(string ConnectionName, string SerialNumber, string MeterType, string ParaFileName)> GetDefaultReferences()
        {
            List<(string, string, string, string)> tempDefaults = new List<(string, string, string, string)>();

            if (File.Exists(defaultFileName))
            {
                try
                {
                    XElement doc = XElement.Load(defaultFileName);

                    // Only direct children of Root named reference are read.
                    IEnumerable<XElement> references = doc.Elements("reference");

                    foreach (var item in references)
                    {
                        // For example, "COM4,123,meter,cellA" splits into four parts and gives one
                        // tuple, and ",,," splits into four empty strings, which also counts.
                        string[] value = item.Value.Split(",");

                        // The first entry without exactly four parts ends the scan, so any later
                        // entries are ignored even if they are valid. Parts are not trimmed.
                        if (value.Length == 4)
                            tempDefaults.Add((value[0], value[1], value[2], value[3]));
                        else
                        {
                            //Something missing therefore exit  loop
                            break;
                        }
                    }

                    return tempDefaults;
                }
                catch (NullReferenceException)
                {
                    throw new FileFormatException("Invalid default config file");
                }
            }
            else
            {
                // With no file present, a fresh one holding a single empty reference entry is
                // written, and null is returned rather than an empty list.
                File.Create(defaultFileName).Dispose();

                var doc = new XDocument(new XElement("Root",
                                      new XElement(DefaultFileStrings.Machine, ""),
                                      new XElement(DefaultFileStrings.Sequence, ""),
                                      new XElement("reference", ",,,")));

                doc.Save(defaultFileName);

                return null;
            }
        }

        /// <summary>
        /// Writes a default file for a specific file type
        /// </summary>
        /// <param name="type"> for the type of the file</param>
        /// <param name="name">the name of the file to set default for (excluding extension)</param>
        public static void WriteDefaultFileName(FileTypes type, string name)
        {
            if (!File.Exists(defaultFileName))
            {
                File.Create(defaultFileName).Dispose();

                var doc = new XDocument(new XElement("Root",
                                      new XElement(DefaultFileStrings.Machine, ""),
                                      new XElement(DefaultFileStrings.Sequence, ""),
                                      new XElement("reference", ",,,")));

                doc.Save(defaultFileName);
            }

            //Load file elements
            XElement defaultFileXML = XElement.Load(defaultFileName);

            string element;
            // ReferenceCell falls through to the return below and saves nothing.
            if (type == FileTypes.Machine)
            {
                element = DefaultFileStrings.Machine;
            }
            else if (type == FileTypes.Sequence)
            {
                element = DefaultFileStrings.Sequence;
            }
            else
            {
                return;
            }

            // The element must already exist, since a defaults file lacking it throws
            // NullReferenceException here. The named file is not checked for existence;
            // GetDefaultFileName clears stale names when it reads them.
            defaultFileXML.Element(element).Value = name;

            defaultFileXML.Save(defaultFileName);
        }

        /// <summary>
        /// Writes the defaults referneces to file
        /// </summary>
        /// <param name="list">a string list containing the 4 elemnts for a refernce cell default file</param>
        public static void WriteDefaultReferences(List<(string, string, string, string)> list)
        {
            if (!File.Exists(defaultFileName))
            {
                File.Create(defaultFileName).Dispose();

                var doc1 = new XDocument(new XElement("Root",
                                      new XElement(DefaultFileStrings.Machine, ""),
                                      new XElement(DefaultFileStrings.Sequence, ""),
                                      new XElement("reference", ",,,")));

                doc1.Save(defaultFileName);
            }

            //Load file elements
            XElement doc = XElement.Load(defaultFileName);

            // ToList copies the matches first, so removing elements does not disturb the sequence
            // being enumerated.
            foreach (XElement item in doc.Elements("reference").ToList())
            {
                item.Remove();
            }

            foreach (var item in list)
            {

                // Parts are joined with commas and not escaped. A part that contains a comma makes
                // GetDefaultReferences see more than four parts and stop reading at that entry. An
                // empty list leaves no reference entries at all.
                doc.Add(new XElement("reference", item.Item1 + "," + item.Item2 + "," + item.Item3 + "," + item.Item4));
            }

            doc.Save(defaultFileName);
        }
        #endregion

        #region General

        /// <summary>
        /// Deletes a file
        /// </summary>
        /// <param name="name">name of the file to be deleted</param>
        public static void DeleteFile(string name)
        {
            // The name is relative to fileDir and must include the extension.
            if (File.Exists(fileDir + name))
            {
                File.Delete(fileDir + name);
            }
            else
            {
                throw new FileNotFoundException("File Doesn't Exist");
            }

        }

        /// <summary>
        /// Ensures a file name has no path invalid charcters
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private static bool CheckValidFileName(string name)
        {
            char[] invalidChars = Path.GetInvalidFileNameChars();

            // Null, empty, any invalid file-name character and any dot all fail. For example,
            // "press 1" passes while "press.1" and "a/b" fail. Excluding dots keeps the first-dot
            // cut in the listing methods consistent with the extension appended when paths are
            // built.
            return !String.IsNullOrEmpty(name) && !(from x in invalidChars select name.Contains(x)).Contains(true) && !name.Contains('.');

        }
        #endregion
    }
}
