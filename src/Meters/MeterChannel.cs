/*
 * Lets one channel of a shared meter be used as a meter of its own. Identity, readability,
 * connection state and limit switches pass through to the shared meter. Reads ask that meter for
 * this channel alone and subtract a tare kept here. Disposing also disposes the shared meter that
 * other channels use.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Meters
{
    /// <summary>
    /// One input channel of a meter with several, used as a meter of its own.
    /// </summary>
    public class MeterChannel : IMeters
    {
        public readonly IMeters meter;
        private readonly string channel;
        private double tare = 0;

        public MeterChannel(IMeters meter, string channel)
        {
            this.meter = meter;
            this.channel = channel;
            SerialNumber = meter.SerialNumber + " " + channel;
        }

        public string SerialNumber { get; set; }

        public string Name => meter.Name;

        public string ConnectionName => meter.ConnectionName;

        public double Readability
        {
            get { return meter.Readability; }
            set { meter.Readability = value; }
        }

        public List<string> Channels => new List<string> { channel };

        public bool IsConnectionOpen()
        {
            return meter.IsConnectionOpen();
        }

        public void Tare()
        {
            // The net reading already has the old tare removed, so it is added on. For example, a
            // tare of 0.2 with a net reading of 0.05 becomes 0.25.
            tare += ReadNetValueAsync().Result[0];
        }

        public void SetLimitSwitch(int switchNumber, int mode, int source, int action, bool latch, bool enable)
        {
            meter.SetLimitSwitch(switchNumber, mode, source, action, latch, enable);
        }

        public async Task<List<double>> ReadNetValueAsync(List<string> channels = null)
        {
            // The channels argument is ignored.
            return new List<double> { (await meter.ReadNetValueAsync(new List<string> { channel }))[0] - tare };
        }

        public void Dispose()
        {
            meter.Dispose();
        }
    }
}
