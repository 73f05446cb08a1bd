/*
 * Finds a programming board on the serial ports, watches that it stays connected, and builds the
 * console command script it is given. ProgrammerSerialPortOld runs a worker thread that opens each
 * serial port in turn, sends "\r\n" and waits for the prompt Key. Once a port answers, the worker
 * pings it once a second, raising connect and disconnect events on each change. The DataReceived
 * handler runs on the port's thread and shares ReceivedData, ReceivedIndex and KeyIndex with the
 * worker under ReceivedLock. It sets NewPromptReceived when the prompt completes.
 * ConfigurationFile turns its public fields into an ordered list of ConsoleCommand objects and
 * joins their scripts.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Linq.Expressions;
namespace QFWizard
{
    /// <summary>
    /// The constructor starts the worker at once, so searching begins before any handler is
    /// attached; Dispose is what stops the thread.
    /// </summary>
    public class ProgrammerSerialPortOld : IDisposable
    {
        /// <summary>
        /// Replaced by a new SerialPort for each candidate port; ClosePortGracefully sets it to
        /// null under ReceivedLock so the handler's null check sees the change.
        /// </summary>
        SerialPort _port = null;
        /// <summary>
        /// Set only by Dispose; the worker's one-second WaitOne calls on it both pace the loop and
        /// act as the exit check.
        /// </summary>
        private ManualResetEvent DieThreadDie = new ManualResetEvent(false);
        private bool ProgrammerFound = false;
        Thread tManagePort;
        
        public event Action ProgrammerConnectedEvent;
                
        public event Action ProgrammerDisconnectedEvent;
                  
        /// <summary>
        /// True whenever a port object exists and is open, whether or not the board behind it still
        /// answers; the ping in ManagePortThread is what checks that.
        /// </summary>
        public bool ProgrammerConnected { get { return _port != null && _port.IsOpen; } }

        /// <summary>
        /// Every received chunk is appended here and nothing in this class clears it.
        /// </summary>
        string ConsoleHistory = "";
        string ReceivedData;
        /// <summary>
        /// Receiving this exact sequence marks the end of a reply; the handler matches all 13
        /// characters in order.
        /// </summary>
        string Key = "\r\n[NO MEDIA]>";
        string ProgrammerResponse;
        /// <summary>
        /// Position of the next unscanned character in ReceivedData.
        /// </summary>
        int ReceivedIndex = 0;
        /// <summary>
        /// Number of Key characters matched so far; it carries over between DataReceived calls, so
        /// a key split across two reads still matches.
        /// </summary>
        int KeyIndex = 0;

        /// <summary>
        /// Reset before each write of "\r\n" and set by the handler when Key completes, so the
        /// worker's 100 ms wait only succeeds on a fresh prompt.
        /// </summary>
        ManualResetEvent NewPromptReceived = new ManualResetEvent(false);
        /// <summary>
        /// Held by the receive handler, and by the worker while it clears the buffer or drops the
        /// port, since the handler runs on the port's own thread.
        /// </summary>
        readonly object ReceivedLock = new object();

        /// <summary>
        /// When true, the handler keeps the last line before the prompt in ProgrammerResponse
        /// instead of discarding it.
        /// </summary>
        bool ProgrammerTextResponseRequired = false;
        string ErrorString;
        string RequestResultString;
        
        /// <summary>
        /// While this is null the worker pings the board on every pass; when it is set, the ping is
        /// skipped.
        /// </summary>
        ConfigurationFile Configuration = null;

        /// <summary>
        /// The connection state last reported through the events; comparing it with
        /// ProgrammerConnected is how each change is raised once.
        /// </summary>
        bool pProgrammerConnected;

        public ProgrammerSerialPortOld()
        {
            ThreadStart ts = ManagePortThread;
            tManagePort = new Thread(ts);
            tManagePort.Name = "Programmer Serial Port Worker";
            tManagePort.Start();
        }

        /// <summary>
        /// The worker only notices the signal at its next WaitOne, so Join can block for about a
        /// second, or longer while a port open or a prompt wait is in progress; the worker closes
        /// the port itself before it returns.
        /// </summary>
        public void Dispose()
        {
            DieThreadDie.Set();
            tManagePort.Join();

            GC.SuppressFinalize(this);
        }
    
        /// <summary>
        /// Does nothing unless the port is open. The handler is detached before Close so no further
        /// reads reach it, and any exception is swallowed so callers can use this on a broken port.
        /// </summary>
        private void ClosePortGracefully()
        {
            if (ProgrammerConnected)
            {
                try
                {
                    _port.DataReceived -= _port_DataReceived;
                    _port.Close();
                    _port.Dispose();
                    lock (ReceivedLock)
                        _port = null;
                }
                catch
                {
                }
            }
        }

        // Thread function to manage searching for terminal based programming board
        private void ManagePortThread()
        {
            // Milliseconds waited before each port attempt and between pings.
            const int PingTimeout = 1000;
            // Each pass either scans every port name once or, when connected, pings the board
            // once.
            while (true)
            {
                if (!ProgrammerConnected)
                {
                    // Reports a loss of connection that happened without the ping failing, for
                    // example the port closing underneath.
                    if (pProgrammerConnected)
                    {
                        if (ProgrammerDisconnectedEvent != null)
                            ProgrammerDisconnectedEvent();
                        pProgrammerConnected = false;
                    }

                    ClosePortGracefully();

                    // Load the COM port options
                    string[] PortNames = SerialPort.GetPortNames();
                    // With no ports the loop below never waits, so this wait paces the search and
                    // lets Dispose through.
                    if (PortNames.Length == 0 && DieThreadDie.WaitOne(PingTimeout))
                        return;
                    // For each name: wait one second, open it on a helper thread with a 2000 ms
                    // limit, send "\r\n", and accept the first port whose prompt arrives within
                    // 100 ms.
                    Thread th;
                    foreach (string PortName in PortNames)
                    {
                        if (DieThreadDie.WaitOne(PingTimeout))
                        { // Exit thread nicely
                            ClosePortGracefully();
                            return;
                        } try
                        {

                            _port = new SerialPort(PortName);
                            if (_port != null)
                            {
                                try
                                {
                                    ManualResetEvent OpenComEvent = new ManualResetEvent(false);

                                    // Open runs on its own thread because it can block;
                                    // OpenComEvent is set only when Open returns without throwing.
                                    th = new Thread(() =>
                                    {
                                        try
                                        {
                                            _port.Open(); // WARNING: THIS CALL CAN HANG INDEFINITELY :(
                                        }
                                        catch (Exception)
                                        {
                                            return;
                                        }
                                        OpenComEvent.Set();
                                    }
                                    );
                                    th.Name = PortName + " Open Worker Thread";
                                    th.Start();

                                    // If the open has not finished in 2000 ms the helper is
                                    // aborted, and the IsOpen check below then rejects the port.
                                    if (!OpenComEvent.WaitOne(2000))
                                    {
                                        th.Abort();
                                        th = new Thread(() => { return; });
                                        th.Start();
                                    }
                                    if (!_port.IsOpen)
                                    {
                                        ClosePortGracefully();
                                        continue;
                                    }

                                    // A 200 ms write timeout makes Write on a stalled port throw,
                                    // which the catch blocks and the ping treat as failure.
                                    _port.WriteTimeout = 200;
                                    _port.DataReceived += _port_DataReceived;
                                    // Clears any leftover text under the lock, since the newly
                                    // attached handler may already be running.
                                    lock (ReceivedLock)
                                    {
                                        ReceivedData = "";
                                        ReceivedIndex = 0;
                                    }
                                    if (PortName == "COM3")
                                    {
                                        ReceivedIndex = 0;
                                    }

                                    // Reset before Write so a prompt from an earlier exchange
                                    // cannot satisfy this wait.
                                    NewPromptReceived.Reset();
                                    _port.Write("\r\n");
                                    if (NewPromptReceived.WaitOne(100))
                                    {
                                        SetFormText("QuickFlash Programmer Console - " + PortName);
                                        pProgrammerConnected = true;
                                        if (ProgrammerConnectedEvent != null)
                                            ProgrammerConnectedEvent();

                                        // Leaves the port scan; the next pass finds
                                        // ProgrammerConnected true and goes straight to pinging.
                                        break;
                                    }
                                    else
                                    {
                                        ClosePortGracefully();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    ErrorString = ex.Message;
                                    ClosePortGracefully();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ErrorString = ex.Message;
                            ClosePortGracefully();
                        }
                    }
                    // If no port answered, ProgrammerConnected stays false and the next pass scans
                    // all ports again.
                    continue;
                }
                else // We have a valid comport
                {
                    if (!pProgrammerConnected)
                    {
                        if (ProgrammerConnectedEvent != null)
                            ProgrammerConnectedEvent();
                        pProgrammerConnected = true;
                    }
                }
                // Between pings this waits one second; if Dispose has signalled, the port is
                // closed and the thread ends.
                if (DieThreadDie.WaitOne(PingTimeout))
                { // Exit thread nicely
                    ClosePortGracefully();
                    return;
                }

                if (Configuration == null)
                { // We aren't in the middle of a program job. Lets check the connection with the 
                  // terminal board.
                  // NOTE: This is necessary as sometimes the USB port can silently disconnect (USB not infallible), 
                  // when this happens we may not receive a dissconnect event, so will think the program job hasn't been successful
                    lock (ReceivedLock)
                    {
                        ReceivedData = "";
                        ReceivedIndex = 0;
                    }
                    // Either a write exception (timeout, port removed) or no prompt within 100 ms
                    // counts as a failed ping.
                    bool Fail = false;
                    try
                    {
                        NewPromptReceived.Reset();
                        _port.Write("\r\n");
                        if (NewPromptReceived.WaitOne(100))
                        { // We have successfully RXED the echo of ENTER (\r\n) therefore connection still OK
                            if (!pProgrammerConnected)
                            {
                                pProgrammerConnected = true;
                                if (ProgrammerConnectedEvent != null)
                                    ProgrammerConnectedEvent();
                            }
                            // A good ping restarts the loop and skips the failure handling.
                            continue;
                        }
                        else
                            Fail = true;
                    }
                    catch
                    {
                        Fail = true;
                    }
                    // pProgrammerConnected is cleared here, so the check at the top of the next
                    // pass does not raise a second disconnect.
                    if (Fail)
                    { // Port has dissconnected since last loop
                        ClosePortGracefully();
                        pProgrammerConnected = false;
                        if (ProgrammerDisconnectedEvent != null)
                            ProgrammerDisconnectedEvent();
                    }
                }
            }
        }


        /// <summary>
        /// Appends each chunk to ReceivedData and scans only the new characters for Key. Once Key
        /// completes, ReceivedData is cleared and the loop stops, so text after the key in the same
        /// chunk is kept only in ConsoleHistory.
        /// </summary>
        private void _port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            lock (ReceivedLock)
            if (_port != null && _port.IsOpen)
            {
                String t = _port.ReadExisting();
                ConsoleHistory += t;
                ReceivedData += t;
                while (ReceivedIndex < ReceivedData.Length)
                {
                    // Walks the prompt key one char at a time over the unscanned data; a mismatch
                    // resets the key position, to one when the mismatching char starts the key.
                    if (ReceivedData[ReceivedIndex++] == Key[KeyIndex++])
                    {
                        // All 13 key characters have matched in a row.
                        if (KeyIndex >= Key.Length)
                        { // We have received the key
                            KeyIndex = 0;
                            if (!ProgrammerTextResponseRequired)
                            {
                                ReceivedData = "";
                                ReceivedIndex = 0;
                                ProgrammerResponse = "";
                                NewPromptReceived.Set();
                            }
                            else
                            {
                                // ReceivedIndex sits just past the key, so this keeps the text
                                // before it; for "abc\r\nv1.2" followed by the key, ReceivedIndex
                                // is 22 and the substring is the first 9 characters. The loop
                                // below then cuts through each "\r\n", leaving "v1.2", the text
                                // after the last line break.
                                ProgrammerResponse = ReceivedData.Substring(0, ReceivedIndex - Key.Length);
                                ReceivedData = "";
                                ReceivedIndex = 0;
                                int end;
                                while (ProgrammerResponse.Contains("\r\n"))
                                {
                                    end = ProgrammerResponse.IndexOf("\r\n");
                                    ProgrammerResponse = ProgrammerResponse.Substring(end + 2, ProgrammerResponse.Length - end - 2);
                                }
                                NewPromptReceived.Set();
                            }
                        }
                    }
                    else
                        KeyIndex = ReceivedData[ReceivedIndex - 1] == Key[0] ? 1 : 0;
                }
            }
        }

        private void SetFormText(string Text)
        {
        }

        private void AppendFormText(string Text)
        {
        
        }

    }
    /// <summary>
    /// Serializable settings for one programming job; Commands is excluded from XML, so only the
    /// public fields are stored and the command list is rebuilt from them.
    /// </summary>
    [Serializable]
    public class ConfigurationFile
    { // This class contains all the setup data that is necessary to create the configuration script


        #region Public class methods
        /// <summary>
        /// Rebuilt on every get, in a fixed order: optional reformat, repartition, copies, supplies
        /// on, scan and IRLEN, programming, supplies off, then optional lock. Commands use each
        /// device's index in Devices, so with three devices and images only at 0 and 2, REPARTITION
        /// gets 3 and the COPY_FILE, IRLEN and PROGRAM commands get 0 and 2. Devices must not be
        /// null, since Count() throws on null.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public List<ConsoleCommand> Commands
        {
            get
            {
                List<ConsoleCommand> Commands = new List<ConsoleCommand>();

                // Commands
                #region Reformatting if required
                if (ReformattingRequired)
                {
                    Commands.Add(new ConsoleCommand(ConsoleCommand.eCommand.REFORMAT, null));
                }
                #endregion
                #region Partitioning
                // Counts every device, including those with no image.
                Commands.Add(new ConsoleCommand(ConsoleCommand.eCommand.REPARTITION, new object[] { Devices.Count() }));
                #endregion
                #region Copying
                for (int i = 0; i < Devices.Count(); i++)
                {
                    if (Devices[i].Image != null)
                    {
                        Commands.Add(new ConsoleCommand(ConsoleCommand.eCommand.COPY_FILE, new object[] { Devices[i], i }));
                    }
                }
                #endregion

                // Turns the supplies ON before programming
                Commands.Add(new ConsoleCommand(ConsoleCommand.eCommand.RECORD_START, null));
                // ON and OFF emit an explicit VPUMP command; CHECK_FIRST emits nothing here.
                switch(VPUMPEnabled)
                {
                    case VPUMP.ON:
                        Commands.Add(new ConsoleCommand(ConsoleCommand.eCommand.VPUMP, new object[] {true}));
                        break;
                    case VPUMP.OFF:
                        Commands.Add(new ConsoleCommand(ConsoleCommand.eCommand.VPUMP, new object[] {false}));
                        break;
                    // CHECK_FIRST leaves the pump as it is before programming but still switches
                    // it off afterwards, as ON does.
                    case VPUMP.CHECK_FIRST:
                        break;
                }

                // Exact float comparison, so only values equal to 3.3f or 2.5f switch JTAG on; any
                // other value, such as 0 or 5, sends "off".
                if (VJTAG == 3.3f)
                    Commands.Add(new ConsoleCommand(ConsoleCommand.eCommand.VJTAG, new object[] { "3.3" }));
                else if (VJTAG == 2.5f)
                    Commands.Add(new ConsoleCommand(ConsoleCommand.eCommand.VJTAG, new object[] { "2.5" }));
                else
                    Commands.Add(new ConsoleCommand(ConsoleCommand.eCommand.VJTAG, new object[] { "off" }));
                if (VDDL)
                    Commands.Add(new ConsoleCommand(ConsoleCommand.eCommand.VDDL, new object[] { true }));
                else
                    Commands.Add(new ConsoleCommand(ConsoleCommand.eCommand.VDDL, new object[] { false }));
                // Each VPUMP, VJTAG and VDDL command above is followed by this 100 delay before
                // the chain is scanned.
                Commands.Add(new ConsoleCommand(ConsoleCommand.eCommand.POWER_RAIL_DELAY, new object[] { 100 }));
                

                // Set all IRLEN values 
                Commands.Add(new ConsoleCommand(ConsoleCommand.eCommand.SCAN, null));
                for (int i = 0; i < Devices.Count(); i++)
                {
                    if (Devices[i].Image != null)
                    {
                        Commands.Add(new ConsoleCommand(ConsoleCommand.eCommand.IRLEN, new object[] { i, Devices[i].IRLEN }));
                    }
                }
                // Added once, after all IRLEN commands and before the first PROGRAM.
                Commands.Add(new ConsoleCommand(ConsoleCommand.eCommand.DELAY, new object[] { 200 }));

                // Finally program the devices
                for (int i = 0; i < Devices.Count(); i++)
                {
                    if (Devices[i].Image != null)
                    {
                        Commands.Add(new ConsoleCommand(ConsoleCommand.eCommand.PROGRAM, new object[] { (int)(i), Devices[i] }));
                    }
                }
                // Turn Voltage off after programming
                if (VPUMPEnabled == VPUMP.ON || VPUMPEnabled == VPUMP.CHECK_FIRST)
                    Commands.Add(new ConsoleCommand(ConsoleCommand.eCommand.VPUMP, new object[] { false }));

                if (VJTAG == 3.3f || VJTAG == 2.5f)
                    Commands.Add(new ConsoleCommand(ConsoleCommand.eCommand.VJTAG, new object[] { "off" }));
                if(VDDL)
                    Commands.Add(new ConsoleCommand(ConsoleCommand.eCommand.VDDL, new object[] { false }));
                // Closes the block opened by RECORD_START; LOCK is added after it, outside the
                // recorded block.
                Commands.Add(new ConsoleCommand(ConsoleCommand.eCommand.RECORD_STOP, null));


                // Password
                if (PasswordRequired)
                    Commands.Add(new ConsoleCommand(ConsoleCommand.eCommand.LOCK, new object[] { Password }));

                return Commands;
            }
        }

        /// <summary>
        /// Builds the command list once per get and joins each command's Script in order with no
        /// separator.
        /// </summary>
        public string ConfigurationScript
        {
            get
            {
                string ScriptToReturn = "";
                List<ConsoleCommand> Commands = this.Commands;
                foreach (ConsoleCommand Command in Commands)
                {
                    ScriptToReturn += Command.Script;
                }
                return ScriptToReturn;
            }
        }
        #endregion
        #region Public Class Properties
        /// <summary>
        /// Chooses which VPUMP commands Commands emits before and after programming.
        /// </summary>
        public VPUMP VPUMPEnabled;
        /// <summary>
        /// Only 3.3f and 2.5f count as on; see the comparisons in Commands.
        /// </summary>
        public float VJTAG;
        public bool VDDL;
        /// <summary>
        /// A device's position in this array is the index used in every command for it; entries
        /// with a null Image keep their index but get no commands.
        /// </summary>
        public DeviceToProgram[] Devices;

        public string Password;
        /// <summary>
        /// When true, a LOCK command carrying Password ends the list.
        /// </summary>
        public bool PasswordRequired;
        public bool ReformattingRequired;
        #endregion
    }
}
