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
    }
}
