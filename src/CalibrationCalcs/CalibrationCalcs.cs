using System;
using System.Collections.Generic;
using System.Linq;

namespace CalibrationCalcs
{
    /// <summary>
    /// Base class for calibration calculations, holding the shared types used to describe raw and corrected data.
    /// </summary>
    public class CalibrationCalcs
    {
        /// <summary>
        /// A unit of load, identified by its name (e.g. "lbf").
        /// </summary>
        /// <param name="name">The name of the unit.</param>
        public record LoadUnits(string name);

        /// <summary>
        /// A unit of temperature, identified by its name.
        /// </summary>
        /// <param name="name">The name of the unit.</param>
        public record TempUnits(string name);

        /// <summary>
        /// Pounds-force ("lbf").
        /// </summary>
        public static readonly LoadUnits PoundForce = new LoadUnits("lbf");

        /// <summary>
        /// Types of instrument under test.
        /// </summary>
        public enum InstrumentTypes
        {
            /// <summary>An analog instrument.</summary>
            Analog
        }

        /// <summary>
        /// Directions in which load is applied.
        /// </summary>
        public enum LoadDirections
        {
            /// <summary>Compressive load.</summary>
            Compression
        }

        /// <summary>
        /// Calibration modes.
        /// </summary>
        public enum Modes
        {
            /// <summary>Replication mode.</summary>
            Replication
        }

        /// <summary>
        /// Methods of determining the zero reading of a run.
        /// </summary>
        public enum ZeroMethods
        {
            /// <summary>The run's first reading is the zero.</summary>
            Initial,
            /// <summary>The zero is drawn linearly from the run's first reading to its last reading.</summary>
            InitialAndFinal
        }

        /// <summary>
        /// One raw calibration point, with the conversions needed to interpret it.
        /// </summary>
        /// <param name="referenceReading">The reference instrument's reading (e.g. mV/V).</param>
        /// <param name="intendedLoad">The load intended to be applied.</param>
        /// <param name="uutReading">The reading of the unit under test.</param>
        /// <param name="temperature">The temperature at the point, if known.</param>
        /// <param name="readingToLoad">Converts a reference reading to a load in the given units.</param>
        /// <param name="loadToReading">Converts a load in the given units to a reference reading.</param>
        /// <param name="loadCorrection">A load correction in the given units.</param>
        /// <param name="loadCorrection2">A second load correction in the given units.</param>
        /// <param name="temperatureToLoad">Converts a temperature to a load correction.</param>
        public record RawDataPoint(
            double referenceReading,
            double intendedLoad,
            double uutReading,
            double? temperature,
            Converter<(double, LoadUnits), (double, LoadUnits)> readingToLoad,
            Converter<(double, LoadUnits), (double, LoadUnits)> loadToReading,
            Converter<(double, LoadUnits), (double, LoadUnits)> loadCorrection,
            Converter<(double, LoadUnits), (double, LoadUnits)> loadCorrection2,
            Converter<(double, TempUnits), (double, LoadUnits)> temperatureToLoad);

        /// <summary>
        /// One output calibration point.
        /// </summary>
        /// <param name="intendedLoad">The load intended to be applied.</param>
        /// <param name="load">The load measured by the reference.</param>
        /// <param name="reading">The reading of the unit under test.</param>
        public record CalibrationPoint(double intendedLoad, double? load, double? reading);
    }
}
