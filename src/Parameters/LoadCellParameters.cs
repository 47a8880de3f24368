namespace Parameters
{
    /// <summary>
    /// The parameters of a reference load cell, as kept in a reference cell file.
    /// </summary>
    public class LoadCellParameters
    {
        public LoadCellParameters(string name, string serialNum, string units, double[] aCoefficients, double[] bCoefficients, double capacity)
        {
            Name = name;
            SerialNum = serialNum;
            Units = units;
            ACoefficients = aCoefficients;
            BCoefficients = bCoefficients;
            Capacity = capacity;
        }

        /// <summary>
        /// The file name the parameters are kept under.
        /// </summary>
        public string Name { get; set; }

        public string SerialNum { get; }

        /// <summary>
        /// The units of the coefficients' load; null or empty means lbf.
        /// </summary>
        public string Units { get; }

        /// <summary>
        /// mV/V = sum of A[i] * load^i.
        /// </summary>
        public double[] ACoefficients { get; }

        /// <summary>
        /// load = sum of B[i] * (mV/V)^i.
        /// </summary>
        public double[] BCoefficients { get; }

        /// <summary>
        /// Capacity in lbf.
        /// </summary>
        public double Capacity { get; }
    }
}
