/*
 * Checks the meters that read without a serial device. ManualMeter and RemoteMeter take their
 * values from a callback given to Initialize, and DummyMeter reads zero. Camera writes frames to a
 * file, and the test reads that file's header to check that its body is whole frames and that
 * recording stops when the camera is disposed.
 */
using Xunit;

namespace Meters.Tests
{
    public class NoHardwareMeterTests
    {
        [Fact]
        public async Task ManualMeterReadsWhatTheUserTypes()
        {
            IMeters_UI_Reading meter = new ManualMeter();
            var asked = "";
            // The callback gets a serial and a name and returns the value, and ManualMeter passes
            // Manual Entry as the serial.
            meter.Initialize((serial, name) => { asked = serial; return Task.FromResult(12.5); });

            Assert.Equal(new List<double> { 12.5 }, await meter.ReadNetValueAsync());
            Assert.Equal("Manual Entry", asked);
        }

        [Fact]
        public async Task RemoteMeterReadsThroughTheCallbackOnceInitialized()
        {
            var meter = new RemoteMeter();
            // Reading before Initialize has supplied a callback is expected to throw
            // NullReferenceException.
            await Assert.ThrowsAsync<NullReferenceException>(() => meter.ReadNetValueAsync());

            meter.Initialize((serial, name) => Task.FromResult(-3.25));
            Assert.Equal(new List<double> { -3.25 }, await meter.ReadNetValueAsync());
        }

        [Fact]
        public async Task DummyMeterReadsZero()
        {
            IMeters meter = new DummyMeter();
            Assert.Equal(new List<double> { 0 }, await meter.ReadNetValueAsync(new() { "lb" }));
        }

        [Fact]
        public void CameraRecordsARunToAnMp4vFile()
        {
            // The folder is never created here, so reading the file afterwards shows StartCapture
            // creates it.
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var file = Path.Combine(folder, "run.mp4v");
            var camera = new Camera();
            try
            {
                // A path not ending in .mp4v is refused with ArgumentException.
                Assert.Throws<ArgumentException>(() => camera.StartCapture(Path.Combine(folder, "run.avi")));

                camera.StartCapture(file);
                Thread.Sleep(300);
                camera.StopCapture();
                var shortRun = File.ReadAllBytes(file);
                camera.StartCapture(file);
                Thread.Sleep(900);
                camera.StopCapture();
                var longRun = File.ReadAllBytes(file);

                // The header is a 4-byte tag, an 8-byte frame rate and two 4-byte sizes at offsets
                // 12 and 16, and width × height × 3 bytes make one frame.
                const int headerLength = 4 + 8 + 4 + 4;
                var frameLength = BitConverter.ToInt32(shortRun, 12) * BitConverter.ToInt32(shortRun, 16) * 3;
                Assert.Equal(0x7634706D, BitConverter.ToInt32(shortRun, 0)); // "mp4v"
                Assert.Equal(20, BitConverter.ToDouble(shortRun, 4));
                Assert.True(shortRun.Length > headerLength);
                // Both files must hold the header followed by whole frames only, and the longer
                // run must hold more bytes.
                Assert.Equal(0, (shortRun.Length - headerLength) % frameLength);
                Assert.Equal(0, (longRun.Length - headerLength) % frameLength);
                Assert.True(longRun.Length > shortRun.Length);

                camera.StartCapture(file);
                Thread.Sleep(300);
                // The file length taken right after Dispose must not grow 300 ms later, so
                // disposing stops the recording.
                camera.Dispose(); // while it records
                var disposedRun = File.ReadAllBytes(file);
                Thread.Sleep(300);
                Assert.Equal(disposedRun.Length, File.ReadAllBytes(file).Length);
            }
            finally
            {
                // Dispose runs a second time here, so it must accept a camera that is already
                // disposed.
                camera.Dispose();
                Directory.Delete(folder, true);
            }
        }
    }
}
