using System.Globalization;
using CsvHelper;

namespace ProgramInt
{
    //a generic data writer to create the files that I need
    public class FileWriter
    {
        //List containing the file names for template files
        private static List<string> TemplateNames = new List<string>();

        /// <summary>
        /// Write data to a CSV file.
        /// </summary>
        /// <param name="fileLocation">The path where the file should be written</param>
        /// <param name="header">The header of the CSV, a list of strings of the column names</param>
        /// <param name="data">The rest of the data, a list of a list of strings</param>
        /// <exception cref="ArgumentException">Thrown if that parameter is not a csv file</exception>
        public static void WriteData(string fileLocation, List<string> header, List<List<string>> data)
        {
            // The check is case-sensitive, so a path ending in ".CSV" is rejected.
            if (!fileLocation.EndsWith(".csv"))
                throw new ArgumentException($"Invalid File: {fileLocation}");

            // Any old file is removed first, so rows appended below never follow stale content.
            if (File.Exists(fileLocation))
            {
                File.Delete(fileLocation);
            }
            // This leaves an empty file, so the append below starts at the beginning.
            File.Create(fileLocation).Dispose();

            List<List<string>> newData = new List<List<string>>();
            // The header goes in as the first row and is written exactly like the data rows. An
            // empty data list gives a header-only file.
            newData.Add(header);
            foreach (List<string> l in data)
            {
                newData.Add(l);
            }
            using (var stream = File.Open(fileLocation,  FileMode.Append)) {
                using (var writer = new StreamWriter(stream))
                {
                    // With leaveOpen false, disposing the CsvWriter also closes the StreamWriter.
                    using (var csv = new CsvWriter(writer, CultureInfo.InvariantCulture, false)) {

                        foreach (List<string> line in newData)
                        {
                            foreach (string s in line)
                            {
                                csv.WriteField(s);
                            }
                            // Each inner list becomes one record, and rows may differ in length.
                            csv.NextRecord();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies all my template files to the new directory
        /// </summary>
        /// <param name="fileDir">Directory where the template files will go</param>
        public static void MoveTemplates(string fileDir)
        {
            string dir = Path.Combine(fileDir, "Templates");

            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Templates already in the folder are kept, not overwritten.
            foreach (string files in TemplateNames)
                if (!File.Exists(Path.Combine(dir, files)))
                    File.Copy(files, Path.Combine(fileDir, "Templates", files));
        }
    }
}
