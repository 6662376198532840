using SerialDevices;

namespace Meters.Tests
{
    /// <summary>
    /// Points VCOM_PORTS, which every serial meter searches, at a stand-in device's port
    /// </summary>
    public static class StandIn
    {
        public static T Serve<T>(T device) where T : SerialDevice
        {
            Environment.SetEnvironmentVariable("VCOM_PORTS", device.PortName);
            return device;
        }

        // the file descriptors of this process open on a path
        public static int OpenedBy(string path) => Directory.GetFiles("/proc/self/fd").Count(fd => new FileInfo(fd).LinkTarget == path);
    }
}
