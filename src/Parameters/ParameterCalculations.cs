using Helpers;

namespace Parameters
{
    /// <summary>
    /// Conversions between a load cell's bridge output and load, through its coefficients.
    /// </summary>
    public static class ParameterCalculations
    {
        /// <summary>
        /// The bridge output, in mV/V, at a load in lbf.
        /// </summary>
        public static double ConvertToMVV(double lbs, LoadCellParameters cell)
        {
            return Polynomial(cell.ACoefficients, UnitsHelpers.ConvertUnits(lbs, "lbf", CellUnits(cell)));
        }

        /// <summary>
        /// The load, in lbf, at a bridge output in mV/V.
        /// </summary>
        public static double ConvertToLbs(double mvv, LoadCellParameters cell)
        {
            return UnitsHelpers.ConvertUnits(Polynomial(cell.BCoefficients, mvv), CellUnits(cell), "lbf");
        }

        private static string CellUnits(LoadCellParameters cell)
        {
            return string.IsNullOrEmpty(cell.Units) ? "lbf" : cell.Units;
        }

        private static double Polynomial(double[] coefficients, double x)
        {
            double sum = 0;
            for (int i = coefficients.Length - 1; i >= 0; i--) sum = sum * x + coefficients[i];
            return sum;
        }
    }
}
