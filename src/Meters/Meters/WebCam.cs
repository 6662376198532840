/*
 * Records video from the default capture device to a file using Emgu CV. The constructor only
 * checks that a camera can be opened and then releases it. StartCapture validates the output path,
 * opens the camera and creates a VideoWriter matching the camera's frame size and reported frame
 * rate. From then on, each ImageGrabbed event writes one frame through NewImage, which shares the
 * cam and output fields. StopCapture, also called from Dispose, detaches and releases both.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using GeneralEventArg;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Meters
{
    public class Camera : IMeters
    {
        public static string _Name { get; } = "Camera";

        public string Name { get { return _Name; } }
        public event EventHandler<GeneralEventArgs> FatalError;
        public string SerialNumber { get; set; } = "Camera";

        public List<string> PossibleCals { get; } = new List<string>();
        public List<string> PossibleUnits { get; } = new List<string>();
        public List<int> Channels { get; } = new List<int>() { 0 };
        public string ConnectionName { get; private set; } = "";

        public double Readability { get; set; } = 1;

        public Camera(string connectionName = null)
        {
            ConnectionName = connectionName;
            // Opening the device and disposing it at once proves a camera exists without holding
            // it, leaving it free for StartCapture.
            var cam = new VideoCapture();
            if (!cam.IsOpened)
                throw new System.IO.IOException("No Camera Found");
            cam.Dispose();
        }
        public List<string> GetSerialNumbers()
        {
            throw new NotImplementedException();
        }

        public Task<List<double>> ReadNetValueAsync(List<string> units = null, List<int> channel = null)
        {
            throw new NotImplementedException();
        }

        public void SetLimitSwitch(int limitNo, int channel, double setPoint, double resetPoint, bool NO, bool greaterThan)
        {
            throw new NotImplementedException();
        }

        public void Tare(int? channel = null)
        {
            throw new NotImplementedException();
        }
        public bool WriteCal(string calType, string serialNum, int channel, DateTime date, double excite, string unit, double cap, double[] mvVData, double[] loadPonts)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
            StopCapture();
        }

        public bool IsConnectionOpen()
        {
            throw new NotImplementedException();
        }

        public void ClosePort()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Both are set by StartCapture and used by NewImage on every frame; they stay null until
        /// the first capture.
        /// </summary>
        VideoCapture cam;
        VideoWriter output;
        public void StartCapture(string fileLoc)
        {
            // Only names ending in ".mp4v" are accepted, matching the mp4v codec chosen below.
            if (!fileLoc.EndsWith(".mp4v"))
                throw new ArgumentException("Invalid File Type");
            try
            {
                if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(fileLoc)))
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fileLoc));
                // Creating and deleting an empty file checks that the folder is writable before
                // the camera is opened. A denied access is reported as an ArgumentException.
                System.IO.File.Create(fileLoc).Dispose();
                System.IO.File.Delete(fileLoc);
            }
            catch (UnauthorizedAccessException)
            {
                throw new ArgumentException("User does not have access to folder");
            }
            var dstFps = 20;

            cam = new VideoCapture();
            if (!cam.IsOpened)
                throw new System.IO.IOException("No Camera Found");
            // 20 fps is only requested. The writer uses the rate the camera reports back,
            // truncated to an int, so a reported 29.97 becomes 29 and playback speed follows
            // capture speed.
            cam.Set(CapProp.Fps, dstFps);
            dstFps = (int)cam.Get(CapProp.Fps);
            // The frame size comes from the open camera, and the writer expects colour frames.
            output = new VideoWriter(fileLoc, VideoWriter.Fourcc('m', 'p', '4', 'v'), dstFps, new System.Drawing.Size(cam.Width, cam.Height), true);
            cam.ImageGrabbed += NewImage;

            // From here on, frames arrive through ImageGrabbed until StopCapture.
            cam.Start();
        }
        public void StopCapture()
        {
            // Does nothing unless a capture was started and the camera is still open, so Dispose
            // also works when no capture ever ran.
            if (cam != null && output != null && cam.IsOpened == true)
            {
                cam.Stop();
                // The handler is detached before the writer is disposed, so NewImage stops
                // receiving frames first.
                cam.ImageGrabbed -= NewImage;
                cam.Dispose();
                output.Dispose();
            }
        }

        private void NewImage(object sender, EventArgs e)
        {
            using Mat image = new Mat();
            cam.Retrieve(image);
            output.Write(image);
        }
        public void SetSettingsForRun()
        {
            throw new NotImplementedException();
        }
        public void RestoreSettings()
        {
            throw new NotImplementedException();
        }
    }
}
