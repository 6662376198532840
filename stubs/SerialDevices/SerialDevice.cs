// Stand-in for a serial meter, which these machines lack: the base of the stand-in devices.
// Each opens its own pseudo-terminal and answers, on a thread, the commands that arrive on it.
// The meter reaches it through the slave's path (its PortName), given in VCOM_PORTS.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace SerialDevices
{
    public abstract class SerialDevice : IDisposable
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100;
        private const short POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc")] private static extern nint write(int fd, byte[] buffer, nint count);
        [DllImport("libc")] private static extern int poll(ref PollFd fds, nuint count, int timeout);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int when, byte[] termios);

        protected static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        protected static readonly string[] None = Array.Empty<string>();

        private readonly int Master, Slave;
        private readonly string Eol;
        private readonly Thread Server;
        private volatile bool Running = true;

        // the slave side's path: the port name the meter opens
        public string PortName { get; }

        // while true the device answers nothing, as one that has stopped communicating
        public bool Silent { get; set; }

        // lines answered in place of the device's own answer to a command, as by a device in trouble
        public Dictionary<string, string[]> Replies { get; } = new();

        protected SerialDevice(string eol)
        {
            Eol = eol;
            // A pseudo-terminal has no baud rate or parity, so a meter's port settings take no
            // effect here, unlike on a real serial line.
            Master = posix_openpt(O_RDWR | O_NOCTTY);
            if (Master < 0 || grantpt(Master) != 0 || unlockpt(Master) != 0)
                throw new IOException("Could not open a pseudo-terminal: " + Marshal.GetLastPInvokeError());
            PortName = Marshal.PtrToStringAnsi(ptsname(Master))!;
            // kept open here too, or reads on the master fail whenever the meter closes the port
            Slave = open(PortName, O_RDWR | O_NOCTTY);
            var termios = new byte[256];
            tcgetattr(Slave, termios);
            cfmakeraw(termios);
            tcsetattr(Slave, 0, termios);
            Server = new Thread(Serve) { IsBackground = true, Name = PortName };
            Server.Start();
        }

        /// <summary>
        /// The lines that answer one command; none for a command the device doesn't know
        /// </summary>
        protected abstract IEnumerable<string> Answer(string command);

        protected static string Format(double value) => value.ToString("0.######", Invariant);

        protected static double Parse(string text) => double.Parse(text, Invariant);

        private void Serve()
        {
            var buffer = new byte[1024];
            var line = new StringBuilder();
            while (Running)
            {
                var pollFd = new PollFd { Fd = Master, Events = POLLIN };
                if (poll(ref pollFd, 1, 100) <= 0) continue;
                var count = read(Master, buffer, buffer.Length);
                for (int i = 0; i < count; i++)
                {
                    var c = (char)buffer[i];
                    if (c != '\r' && c != '\n')
                    {
                        line.Append(c);
                        continue;
                    }
                    var command = line.ToString();
                    line.Clear();
                    if (command.Length == 0 || Silent) continue;
                    string[] answer;
                    lock (this)
                    {
                        answer = Replies.TryGetValue(command, out var reply) ? reply : Answer(command).ToArray();
                    }
                    var bytes = Encoding.ASCII.GetBytes(string.Concat(answer.Select(x => x + Eol)));
                    for (nint sent = 0; sent < bytes.Length;)
                    {
                        var written = write(Master, bytes[(int)sent..], bytes.Length - sent);
                        if (written <= 0) break;
                        sent += written;
                    }
                }
            }
        }

        public void Dispose()
        {
            Running = false;
            Server.Join();
            close(Slave);
            close(Master);
        }
    }
}
