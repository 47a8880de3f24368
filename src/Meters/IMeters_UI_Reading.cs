using System;
using System.Threading.Tasks;

namespace Meters
{
    /// <summary>
    /// A meter whose reading a person enters through the front end.
    /// </summary>
    public interface IMeters_UI_Reading : IMeters
    {
        /// <summary>
        /// Sets the front end's method that returns a reading, called with the meter's Name and SerialNumber.
        /// </summary>
        void Initialize(Func<string, string, Task<double>> readingMethod);
    }
}
