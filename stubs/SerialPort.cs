// Stand-in for System.IO.Ports.SerialPort, compiled into the program where it does not run on
// Windows: Mono's own class never raises DataReceived and cannot open a pseudo-terminal. The port
// name is a device path (such as the link that stubs/programmer.py makes); bytes are read on a
// background thread and written straight to the device. Only the members the program calls.
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace System.IO.Ports
{
    public class SerialPort : IDisposable
    {
        private const int InfiniteTimeout = -1;
        public int BaudRate = 9600;
        public int DataBits = 8;
        public Handshake Handshake = Handshake.None;
        public int ReadTimeout = InfiniteTimeout;
        public int WriteTimeout = InfiniteTimeout;
        public string NewLine = "\n";
        public event SerialDataReceivedEventHandler DataReceived;

        private readonly string PortName;
        private FileStream Input, Output;
        private readonly StringBuilder Received = new StringBuilder();

        public SerialPort(string portName)
        {
            PortName = portName;
        }

        public bool IsOpen { get { return Output != null; } }

        public static string[] GetPortNames()
        {
            return Directory.GetFiles("/dev", "ttyUSB*").Concat(Directory.GetFiles("/dev", "ttyACM*")).OrderBy(Name => Name).ToArray();
        }

        public void Open()
        {
            if (!File.Exists(PortName))
                throw new IOException("The port '" + PortName + "' does not exist.");
            Input = new FileStream(PortName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            Output = new FileStream(PortName, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            new Thread(ReadLoop) { IsBackground = true, Name = PortName + " Reader" }.Start(Input);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd { public int Fd; public short Events; public short Revents; }

        [DllImport("libc")]
        private static extern int poll([In, Out] PollFd[] Fds, uint Count, int Timeout);

        /// <summary>
        /// Polls before each read so that Close ends the thread instead of leaving a read pending
        /// that would take bytes meant for the next opener of the device.
        /// </summary>
        private void ReadLoop(object Stream)
        {
            var In = (FileStream)Stream;
            var Fds = new[] { new PollFd { Fd = (int)In.SafeFileHandle.DangerousGetHandle(), Events = 1 } };
            var Buffer = new byte[4096];
            try
            {
                while (Input == In)
                {
                    if (poll(Fds, 1, 100) <= 0 || Input != In)
                        continue;
                    int Count = In.Read(Buffer, 0, Buffer.Length);
                    if (Count <= 0)
                        return;
                    lock (Received)
                    {
                        Received.Append(Encoding.ASCII.GetString(Buffer, 0, Count));
                        Monitor.PulseAll(Received);
                    }
                    var Handler = DataReceived;
                    if (Handler != null)
                        Handler(this, null);
                }
            }
            catch (Exception)
            {
                // The device has gone: reads end here and the next write throws.
            }
        }

        public string ReadExisting()
        {
            lock (Received)
            {
                string Text = Received.ToString();
                Received.Clear();
                return Text;
            }
        }

        /// <summary>
        /// Returns the text before the next NewLine and drops both; throws TimeoutException when
        /// none arrives within ReadTimeout milliseconds.
        /// </summary>
        public string ReadLine()
        {
            DateTime Deadline = DateTime.UtcNow.AddMilliseconds(ReadTimeout);
            lock (Received)
            {
                int End;
                while ((End = Received.ToString().IndexOf(NewLine, StringComparison.Ordinal)) < 0)
                {
                    int Left = ReadTimeout == InfiniteTimeout ? Timeout.Infinite : (int)(Deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (Left <= 0 || !Monitor.Wait(Received, Left))
                        throw new TimeoutException("The operation has timed out.");
                }
                string Line = Received.ToString(0, End);
                Received.Remove(0, End + NewLine.Length);
                return Line;
            }
        }

        public void DiscardInBuffer()
        {
            ReadExisting();
        }

        public void Write(string Text)
        {
            byte[] Bytes = Encoding.ASCII.GetBytes(Text);
            Write(Bytes, 0, Bytes.Length);
        }

        public void Write(byte[] Buffer, int Offset, int Count)
        {
            if (!IsOpen)
                throw new InvalidOperationException("The port is closed.");
            Output.Write(Buffer, Offset, Count);
            Output.Flush();
        }

        /// <summary>The port counts as closed even when flushing to a device that has gone throws.</summary>
        public void Close()
        {
            FileStream In = Input, Out = Output;
            Input = null;
            Output = null;
            if (In != null)
                In.Dispose();
            if (Out != null)
                Out.Dispose();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
