using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Meters
{
    /// <summary>
    /// What the meter classes share: identity, readability, an open connection, limit switches
    /// and a tare per channel.
    /// </summary>
    public abstract class MeterBase : IMeters
    {
        private readonly Dictionary<string, double> tares = new Dictionary<string, double>();
        private bool connectionOpen = true;

        protected MeterBase(string connectionName, string serialNumber)
        {
            ConnectionName = connectionName ?? "";
            SerialNumber = serialNumber;
        }

        public string SerialNumber { get; set; }

        public string Name => MeterTypes.NameOf(GetType());

        public string ConnectionName { get; }

        public double Readability { get; set; } = 0.00001;

        public virtual List<string> Channels { get; } = new List<string> { "" };

        /// <summary>
        /// The limit switches set on the meter, by switch number.
        /// </summary>
        public Dictionary<int, (int Mode, int Source, int Action, bool Latch, bool Enable)> LimitSwitches { get; } = new Dictionary<int, (int Mode, int Source, int Action, bool Latch, bool Enable)>();

        public bool IsConnectionOpen()
        {
            return connectionOpen;
        }

        public virtual void Tare()
        {
            foreach (var channel in Channels) tares[channel] = ReadGross(channel);
        }

        public void SetLimitSwitch(int switchNumber, int mode, int source, int action, bool latch, bool enable)
        {
            LimitSwitches[switchNumber] = (mode, source, action, latch, enable);
        }

        public virtual Task<List<double>> ReadNetValueAsync(List<string> channels = null)
        {
            // A channel the meter does not have is read on its first channel.
            var asked = (channels ?? new List<string> { Channels[0] }).Select(x => Channels.Contains(x) ? x : Channels[0]);
            return Task.FromResult(asked.Select(x => ReadGross(x) - (tares.TryGetValue(x, out double tare) ? tare : 0)).ToList());
        }

        /// <summary>
        /// The meter's reading on a channel, before the tare.
        /// </summary>
        protected abstract double ReadGross(string channel);

        public virtual void Dispose()
        {
            connectionOpen = false;
        }
    }
}
