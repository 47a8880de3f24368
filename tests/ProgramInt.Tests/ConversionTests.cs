/*
 * Pins down conversions between load and bridge output in mV/V through a cell's A and B
 * coefficients, and conversions between force units.
 */
using Helpers;
using Parameters;
using Xunit;

namespace ProgramInt.Tests
{
    public class ConversionTests
    {
        /// <summary>
        /// The reference cell that ProgramInterface.TestData uses.
        /// </summary>
        internal static readonly LoadCellParameters TestDataCell = new LoadCellParameters("", "", "lbf", new double[] { 2.76372E-05, 0.000162065, 7.69850376123699E-12, -3.22501880520301E-17, 0, 0 }, new double[] { -0.1703126, 6170.36000000001, -1.80721030810348, 0.0472818705141293, 0.0, 0.0 }, 25000);

        [Fact]
        public void CellCoefficientsConvertBetweenLoadAndBridgeOutput()
        {
            // The lbf cell's expected output agrees with summing A[i] × 25000^i: 0.0000276 +
            // 4.051625 + 0.0048116 − 0.000504 ≈ 4.05596 mV/V.
            Assert.InRange(ParameterCalculations.ConvertToMVV(25000, TestDataCell), 4.0559, 4.0560);
            Assert.InRange(ParameterCalculations.ConvertToLbs(4.05609, TestDataCell), 25000.5, 25000.9);

            var kNCell = new LoadCellParameters("k", "1", "kN", new double[] { 0, 0.1 }, new double[] { 0, 10 }, 1000);
            // The load here is given in lbf: 1000 lbf is 4.44822 kN and 0.1 × 4.44822 gives
            // 0.44482 mV/V, while B's factor of 10 takes 0.444822 back to 1000 lbf.
            Assert.Equal(0.44482, ParameterCalculations.ConvertToMVV(1000, kNCell), 5);
            Assert.Equal(1000, ParameterCalculations.ConvertToLbs(0.444822, kNCell), 2);
        }

        [Fact]
        public void UnitsConvertThroughPoundForce()
        {
            Assert.Equal(2.5, UnitsHelpers.ConvertUnits(2500, "lbf", "klbf"), 9);
            Assert.Equal(4.44822, UnitsHelpers.ConvertUnits(1, "lbf", "N"), 5);
            Assert.Equal(224.809, UnitsHelpers.ConvertUnits(1, "kN", "lbf"), 3);
            Assert.Equal(101.972, UnitsHelpers.ConvertUnits(1, "kN", "kgf"), 3);
            Assert.Throws<ArgumentException>(() => UnitsHelpers.ConvertUnits(1, "lbf", "ton"));
        }
    }
}
