// Stand-in for a COM port line, for the tests (see README.md, "Stand-ins"): a pseudo-terminal pair.
// The program's code opens the slave's path as its COM port; the controller stand-in reads and writes the master.
// Linux keeps a pseudo-terminal at 8 data bits without parity and refuses (EINVAL) a termios request that, after
// that, changes nothing, where a real port takes it: reopening a 7E2 port at the same speed would fail. So the line
// moves the slave's speed off between exchanges (Unsettle), and every opening of the port is a change again.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace EcoConfig.Stubs
{
    public sealed class PseudoTerminal : IDisposable
    {
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const short POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int ptsname_r(int fd, byte[] buf, IntPtr len);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fds, uint nfds, int timeout);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int cfsetspeed(byte[] termios, uint speed);

        private const uint B50 = 1;
        private readonly byte[] termios = new byte[256];

        private readonly int master;
        private readonly int slave;
        private readonly byte[] one = new byte[1];

        public string PortName { get; }

        public PseudoTerminal()
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new InvalidOperationException("pseudo-terminal: " + Marshal.GetLastWin32Error());
            var name = new byte[128];
            if (ptsname_r(master, name, (IntPtr)name.Length) != 0)
                throw new InvalidOperationException("ptsname: " + Marshal.GetLastWin32Error());
            PortName = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
            // Held open so that the line stays up while the program closes and reopens its port.
            slave = open(PortName, O_RDWR | O_NOCTTY);
        }

        /// <summary>Next byte the program sent, or -1 when nothing came within the timeout.</summary>
        public int ReadByte(int timeoutMs)
        {
            var pfd = new PollFd { Fd = master, Events = POLLIN };
            if (poll(ref pfd, 1, timeoutMs) <= 0 || (pfd.Revents & POLLIN) == 0)
                return -1;
            return (long)read(master, one, (IntPtr)1) == 1 ? one[0] : -1;
        }

        /// <summary>Moves the slave's speed off whatever the program set, so that its next opening is a change.</summary>
        public void Unsettle()
        {
            if (tcgetattr(slave, termios) == 0 && cfsetspeed(termios, B50) == 0)
                tcsetattr(slave, 0, termios);
        }

        public void Write(byte[] data)
        {
            write(master, data, (IntPtr)data.Length);
        }

        public void Dispose()
        {
            close(slave);
            close(master);
        }
    }
}
