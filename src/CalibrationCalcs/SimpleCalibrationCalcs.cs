using System;
using System.Collections.Generic;
using System.Linq;

namespace CalibrationCalcs
{
    /// <summary>
    /// Simple calibration corrections: reference zero correction, and correction of the UUT readings to the intended loads.
    /// </summary>
    public class SimpleCalibrationCalcs : CalibrationCalcs
    {
        /// <summary>
        /// Per run, per point: the reference load (zero corrected) with the raw UUT reading.
        /// </summary>
        public (List<List<CalibrationPoint>>, LoadUnits) RawLoadData { get; }

        /// <summary>
        /// Per run, per point: the reference load (zero corrected) with the UUT reading corrected to the intended load.
        /// </summary>
        public (List<List<CalibrationPoint>>, LoadUnits) LoadCorrectedData { get; }

        /// <summary>
        /// Computes the raw load data and the load corrected data from the raw data.
        /// </summary>
        /// <param name="name">Name of the calibration (not used).</param>
        /// <param name="instrumentType">Type of instrument (not used).</param>
        /// <param name="loadDirection">Direction of loading (not used).</param>
        /// <param name="mode">Calibration mode (not used).</param>
        /// <param name="uutZeroMethod">How the UUT zero of each run is determined.</param>
        /// <param name="referenceZeroMethod">How the reference zero of each run is determined.</param>
        /// <param name="referenceReadability">Readability of the reference (not used).</param>
        /// <param name="rawData">Raw data per run, each run starting and ending unloaded, with the units of the data.</param>
        /// <param name="outputUnits">Units of the output loads.</param>
        /// <param name="flag">Not used.</param>
        /// <param name="referenceChangeTime">Reference change time (not used).</param>
        /// <param name="ambientTempCorrections">Whether to apply ambient temperature corrections (not used).</param>
        /// <param name="calibrationTemp">Calibration temperature (not used).</param>
        /// <param name="capacity">Capacity of the UUT, with its units (not used).</param>
        /// <exception cref="ArgumentNullException">The raw data list is null.</exception>
        /// <exception cref="InvalidOperationException">The raw data has no runs.</exception>
        /// <exception cref="ArgumentOutOfRangeException">A run has fewer than two points.</exception>
        public SimpleCalibrationCalcs(
            string name,
            InstrumentTypes instrumentType,
            LoadDirections loadDirection,
            Modes mode,
            ZeroMethods uutZeroMethod,
            ZeroMethods referenceZeroMethod,
            double referenceReadability,
            (List<List<RawDataPoint>>, LoadUnits) rawData,
            LoadUnits outputUnits,
            bool flag,
            double referenceChangeTime,
            bool ambientTempCorrections,
            double calibrationTemp,
            (double, LoadUnits) capacity)
        {
            var runs = rawData.Item1;
            if (runs == null)
            {
                throw new ArgumentNullException(nameof(rawData));
            }
            if (runs.Count == 0)
            {
                throw new InvalidOperationException("The raw data has no runs.");
            }
            if (runs.Any(run => run.Count < 2))
            {
                throw new ArgumentOutOfRangeException(nameof(rawData), "Each run needs at least two points.");
            }

            // zero at index k of a run: the first value, or drawn linearly from the first value to the last
            double Zero(List<RawDataPoint> run, int k, ZeroMethods method, Func<RawDataPoint, double> value)
            {
                double first = value(run[0]);
                if (method == ZeroMethods.Initial)
                {
                    return first;
                }
                return first + (value(run[run.Count - 1]) - first) * k / (run.Count - 1);
            }

            var rawLoad = new List<List<CalibrationPoint>>();
            var loadCorrected = new List<List<CalibrationPoint>>();
            foreach (var run in runs)
            {
                var rawRun = new List<CalibrationPoint>();
                var correctedRun = new List<CalibrationPoint>();
                for (int k = 0; k < run.Count; k++)
                {
                    var point = run[k];
                    double referenceZero = Zero(run, k, referenceZeroMethod, p => p.referenceReading);
                    double load = point.readingToLoad((point.referenceReading, outputUnits)).Item1
                        - point.readingToLoad((referenceZero, outputUnits)).Item1;
                    double reading = point.uutReading;
                    double correctedReading = reading;
                    if (load != 0 && point.intendedLoad != 0)
                    {
                        double uutZero = Zero(run, k, uutZeroMethod, p => p.uutReading);
                        correctedReading = uutZero + (reading - uutZero) * point.intendedLoad / load;
                    }
                    rawRun.Add(new CalibrationPoint(point.intendedLoad, load, reading));
                    correctedRun.Add(new CalibrationPoint(point.intendedLoad, load, correctedReading));
                }
                rawLoad.Add(rawRun);
                loadCorrected.Add(correctedRun);
            }

            RawLoadData = (rawLoad, outputUnits);
            LoadCorrectedData = (loadCorrected, outputUnits);
        }
    }
}
