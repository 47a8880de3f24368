using System;

namespace UCMController
{
    /// <summary>
    /// The relation between actuation and pressure that the controller plans with and the
    /// simulated machine follows: the hydraulics grow stiffer as pressure rises.
    /// </summary>
    public static class SoftnessCalcs
    {
        /// <summary>
        /// The actuation (for the plunger, steps of travel) per psi at a pressure, for a softness
        /// given as the actuation per psi at zero pressure.
        /// </summary>
        public static double GetControlDerivRatio(double softness, double pressure)
        {
            return softness / Math.Sqrt(1 + Math.Max(pressure, 0) / 1000);
        }
    }
}
