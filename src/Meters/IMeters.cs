using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Meters
{
    /// <summary>
    /// A meter that reads a load: a reference (standard) or a unit under test.
    /// </summary>
    public interface IMeters : IDisposable
    {
        /// <summary>
        /// The meter's serial number; a search may append a count to tell like meters apart.
        /// </summary>
        string SerialNumber { get; set; }

        /// <summary>
        /// The name of the meter's type in MeterTypes.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The port the meter was found on.
        /// </summary>
        string ConnectionName { get; }

        /// <summary>
        /// The smallest change the meter shows.
        /// </summary>
        double Readability { get; set; }

        /// <summary>
        /// The ids of the meter's input channels.
        /// </summary>
        List<string> Channels { get; }

        bool IsConnectionOpen();

        /// <summary>
        /// Later net readings are relative to the reading at the tare.
        /// </summary>
        void Tare();

        void SetLimitSwitch(int switchNumber, int mode, int source, int action, bool latch, bool enable);

        /// <summary>
        /// A net reading per channel asked, else the meter's one reading.
        /// </summary>
        Task<List<double>> ReadNetValueAsync(List<string> channels = null);
    }
}
