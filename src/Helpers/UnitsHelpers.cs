using System;
using System.Collections.Generic;

namespace Helpers
{
    /// <summary>
    /// Conversions between the force units that a person can pick.
    /// </summary>
    public static class UnitsHelpers
    {
        /// <summary>
        /// Pound-force in one of each unit.
        /// </summary>
        private static readonly Dictionary<string, double> LbfPerUnit = new Dictionary<string, double>
        {
            { "lbf", 1 },
            { "klbf", 1000 },
            { "N", 1 / 4.4482216152605 },
            { "kN", 1000 / 4.4482216152605 },
            { "kgf", 9.80665 / 4.4482216152605 },
        };

        /// <summary>
        /// Converts a force from one unit to another.
        /// </summary>
        /// <exception cref="ArgumentException">Either unit is unknown</exception>
        public static double ConvertUnits(double value, string fromUnits, string toUnits)
        {
            return value * LbfPer(fromUnits) / LbfPer(toUnits);
        }

        private static double LbfPer(string units)
        {
            if (units == null || !LbfPerUnit.TryGetValue(units, out double factor)) throw new ArgumentException("Unknown units: " + units);
            return factor;
        }
    }
}
