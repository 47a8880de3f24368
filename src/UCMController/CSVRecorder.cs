/*
 * Subscribes to the controller's NewDataAvailable event and, while it is controlling, adds at most
 * one row a second of set point, jack and loop pressure, pump speed, plunger position and settled
 * state, then passes the header and every row so far to FileWriter.WriteData. The constructor
 * names the file once, so all of a recorder's rows go to the same file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ProgramInt;

namespace UCMController
{
    /// <summary>
    /// Records system data at regular intervals: while the controller controls, about once a
    /// second, a row into a CSV file under the Logs folder.
    /// </summary>
    public class CSVRecorder
    {
        private static readonly List<string> Header = new List<string> { "Time", "Set Point (psi)", "Jack Pressure (psi)", "Loop Pressure (psi)", "Pump Speed", "Plunger Position", "Settled" };

        private readonly StateMachine controller;
        private readonly string filePath;
        /// <summary>
        /// Grows for the recorder's whole life, since each write passes all rows, not only the new
        /// one.
        /// </summary>
        private readonly List<List<string>> rows = new List<List<string>>();
        private DateTime lastRow = DateTime.MinValue;

        public CSVRecorder(StateMachine controller)
        {
            this.controller = controller;
            string folder = Path.Combine(ConfigReaderWriter.fileDir, "Logs");
            Directory.CreateDirectory(folder);
            // Milliseconds in the name keep recorders started within the same second from sharing
            // a file.
            filePath = Path.Combine(folder, "System Log " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss-fff") + ".csv");
            controller.NewDataAvailable += Record;
        }

        private void Record(object sender, EventArgs e)
        {
            // The gap is measured in scan time. lastRow starting at MinValue makes the first
            // controlling scan always record.
            if (!controller.Controlling || controller.CurrentScanTime - lastRow < TimeSpan.FromSeconds(1)) return;
            lastRow = controller.CurrentScanTime;
            rows.Add(new List<string>
            {
                lastRow.ToString("O"),
                controller.SetPoint.ToString(),
                controller.JackPress.ToString(),
                controller.LoopPress.ToString(),
                controller.Switchboard.PumpSpeed.ToString(),
                controller.Switchboard.PlungPos.ToString(),
                controller.SystemSettled.ToString()
            });
            FileWriter.WriteData(filePath, Header, rows);
        }
    }
}
