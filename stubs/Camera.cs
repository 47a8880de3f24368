// Stand-in for the camera that films a UUT's display at each calibration point. No camera is
// attached here: StartCapture creates the folder and the video file it would record to, and
// StopCapture closes it. Its readings are 0, as ProgramInterface treats them.
using System.IO;
using Attributes;

namespace Meters
{
    /// <summary>
    /// A camera used as a UUT: it records a video of each point instead of reading a load.
    /// </summary>
    [DoesNotUseComPort]
    [SingleInstanceMeter]
    public class Camera : MeterBase
    {
        private FileStream capture;

        public Camera(string connection) : base(connection, "Camera")
        {
        }

        /// <summary>
        /// Starts recording to a file, closing any recording still open.
        /// </summary>
        public void StartCapture(string path)
        {
            StopCapture();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            capture = File.Create(path);
        }

        /// <summary>
        /// Stops recording and closes the file.
        /// </summary>
        public void StopCapture()
        {
            capture?.Dispose();
            capture = null;
        }

        protected override double ReadGross(string channel)
        {
            return 0;
        }

        public override void Dispose()
        {
            StopCapture();
            base.Dispose();
        }
    }
}
