/*
 * Finds and keeps a serial connection to a programmer console that answers a CRLF with the prompt
 * "\r\n[NO MEDIA]>". A worker thread started by the constructor tries each port name in turn: it
 * opens the port on a helper thread with a 2 s limit, sends CRLF and waits 100 ms for the prompt.
 * While connected and with no Configuration, it pings once a second and drops the port when no
 * prompt returns. The DataReceived handler scans incoming text for the prompt and sets
 * NewPromptReceived, which is how the worker learns of replies, with ReceivedLock guarding the
 * buffer and _port between the two threads. Dispose signals the worker and waits for it to end.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace QFWizard
{
    public class ProgrammerSerialPort : IDisposable
    {
        SerialPort _port;
        Boolean ProgrammerFound = false;
        Thread tManagePort;
        public event Action ProgrammerConnectedEvent;
        /// <summary>
        /// Both events are raised on the worker thread, once for each change in the state kept in
        /// pProgrammerConnected.
        /// </summary>
        public event Action ProgrammerDisconnectedEvent;

        /// <summary>
        /// Set only by Dispose. The worker checks it at each one-second wait and exits when it is
        /// set.
        /// </summary>
        ManualResetEvent DieThreadDie = new ManualResetEvent(false);
        /// <summary>
        /// Holds the text received since the last prompt match. It is cleared on each match and
        /// before each probe.
        /// </summary>
        String ReceivedData;
        /// <summary>
        /// Collects all received text and is never trimmed.
        /// </summary>
        String ConsoleHistory = "";
        String ProgrammerResponse;
        Int32 ReceivedIndex;
        /// <summary>
        /// Counts how many characters of Key have matched so far. It is kept between DataReceived
        /// calls, so a prompt split across two reads is still found.
        /// </summary>
        Int32 KeyIndex;
        String Key = "\r\n[NO MEDIA]>";
        /// <summary>
        /// Set by DataReceived on each full prompt match. The worker resets it before each write,
        /// so only a reply to that write counts.
        /// </summary>
        ManualResetEvent NewPromptReceived = new ManualResetEvent(false);
        /// <summary>
        /// Held by DataReceived, and by the worker while it clears the buffer or drops the port.
        /// </summary>
        readonly Object ReceivedLock = new Object();
        Boolean ProgrammerTextResponseRequired = false;

        String ErrorString;

        ConfigurationFile Configuration;

        /// <summary>
        /// The worker thread is not marked background, so it keeps the process alive until Dispose
        /// stops it.
        /// </summary>
        public ProgrammerSerialPort()
        {
            ThreadStart ManagePortStart = new ThreadStart(ManagePortThread);
            tManagePort = new Thread(ManagePortStart);
            tManagePort.Name = "Programmer Serial Port Worker";
            tManagePort.Start();
        }

        public void Dispose()
        {
            DieThreadDie.Set();
            // Join returns only once the worker reaches one of its DieThreadDie checks. This can
            // take over two seconds while a port is being opened.
            tManagePort.Join();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Acts only on an open port. It unhooks the handler before Close, and it nulls _port under
        /// ReceivedLock so that DataReceived sees either an open port or null. Errors while closing
        /// are ignored.
        /// </summary>
        void ClosePortGracefully()
        {
            if (this.ProgrammerConnected == true)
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

        public Boolean ProgrammerConnected
        {
            get
            {
                return ((_port != null) && (_port.IsOpen == true));
            }
        }

        String RequestResultString;
        void ManagePortThread()
        {
            while (true)
            {
                if (this.ProgrammerConnected == false)
                {                   
                    // The disconnect event is raised only if a connection had been reported
                    // earlier.
                    if ((pProgrammerConnected == true) && (ProgrammerDisconnectedEvent != null))
                        ProgrammerDisconnectedEvent();
                    pProgrammerConnected = false;
                    ClosePortGracefully();                                        
                    String[] PortNames = SerialPort.GetPortNames();             
                    // With no ports the loop below never waits, so this wait paces the search and
                    // lets Dispose through.
                    if ((PortNames.Length == 0) && (DieThreadDie.WaitOne(1000) == true))
                        return;
                    foreach (String PortName in PortNames)
                    {
                        // Each port attempt is preceded by a one-second wait, which also serves as
                        // the stop check.
                        if (DieThreadDie.WaitOne(1000) == true)
                        {
                            ClosePortGracefully();
                            return;
                        }

                        try
                        {
                            _port = new SerialPort(PortName);
                            if (_port != null)
                            {
                                try
                                {
                                    // Open runs on its own thread because it can block. The worker
                                    // waits at most 2 seconds for it, and OpenComEvent is set only
                                    // when Open succeeds.
                                    ManualResetEvent OpenComEvent = new ManualResetEvent(false);
                                    Thread OpenComThread = new Thread(delegate()
                                    {                                        
                                        try
                                        {
                                            _port.Open();
                                        }
                                        catch (Exception ex)
                                        {                                            
                                            return;
                                        }
                                        OpenComEvent.Set();
                                    });
                                    OpenComThread.Name = PortName + " Open Worker Thread";
                                    
                                    OpenComThread.Start();
                                    if (OpenComEvent.WaitOne(2000) == false)
                                    {
                                        OpenComThread.Abort();
                                        OpenComThread = new Thread(delegate()
                                        {
                                            return;
                                        });
                                        OpenComThread.Start();
                                    }
  
                                    // Whether or not Open finished in time, only a port that is
                                    // open goes on to the prompt check.
                                    if (_port.IsOpen == false)
                                    {                                                                            
                                        ClosePortGracefully();                                        
                                        continue;
                                    }
                                    // A 200 ms write timeout makes a stuck port throw from Write,
                                    // and the catch turns that into a close.
                                    _port.WriteTimeout = 200;                                    
                                    // The handler is attached and the buffer cleared before CRLF
                                    // is written, so the reply is neither missed nor mixed with
                                    // older text.
                                    _port.DataReceived += _port_DataReceived;
                                    lock (ReceivedLock)
                                    {
                                        ReceivedData = "";
                                        ReceivedIndex = 0;
                                    }
                                    if (PortName == "COM3")
                                        ReceivedIndex = 0;
                                    NewPromptReceived.Reset();
                                    _port.Write("\r\n");
                                    // A programmer has to answer within 100 ms. Otherwise the port
                                    // is closed and the next name is tried.
                                    if (NewPromptReceived.WaitOne(100) == true)
                                    {

                                        SetFormText("QuickFlash Programmer Console - " + PortName);
                                        pProgrammerConnected = true;
                                        if (ProgrammerConnectedEvent != null)
                                            ProgrammerConnectedEvent();                                        
                                        // Leaves the port loop with the port open.
                                        // pProgrammerConnected is already true, so the connected
                                        // branch does not raise the event a second time.
                                        break;
                                    }
                                    else
                                        ClosePortGracefully();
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
                }
                else                
                {
                    if (pProgrammerConnected == false)
                    {
                        if (ProgrammerConnectedEvent != null)
                            ProgrammerConnectedEvent();
                        pProgrammerConnected = true;
                    }

                    
                    // Sets the keep-alive pace to once a second. On Dispose it closes the port and
                    // ends the worker.
                    if (DieThreadDie.WaitOne(1000) == true)
                    {
                        ClosePortGracefully();
                        break;
                    }


                    // Keep-alive pings are sent only while Configuration is null.
                    if (this.Configuration == null)
                    {
                        lock (ReceivedLock)
                        {
                            ReceivedData = "";
                            ReceivedIndex = 0;
                        }
                        Boolean PortFails = false;
                        try
                        {
                            NewPromptReceived.Reset();
                            _port.Write("\r\n");
                            if (NewPromptReceived.WaitOne(100) == true)
                            {
                                if (pProgrammerConnected == false)
                                {
                                    pProgrammerConnected = true;
                                    if (ProgrammerConnectedEvent != null)
                                        ProgrammerConnectedEvent();
                                }
                                // A prompt came back, so the connection stays up and the loop
                                // returns to the one-second wait.
                                continue;
                            }
                            else
                                PortFails = true;
                        }
                        catch
                        {
                            PortFails = true;
                        }

                        // No prompt within 100 ms, or any error or timeout from Write, counts as
                        // losing the programmer.
                        if (PortFails == true)
                        {
                            ClosePortGracefully();
                            pProgrammerConnected = false;
                            if (ProgrammerDisconnectedEvent != null)
                                ProgrammerDisconnectedEvent();                            
                        }
                    }
                }
            }
        }

        private Boolean pProgrammerConnected = false;

        /// <summary>
        /// Runs on a serial port thread, so it holds ReceivedLock while it uses the fields it
        /// shares with the worker.
        /// </summary>
        void _port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            lock (ReceivedLock)
            if ((this._port != null) && (this._port.IsOpen == true))
            {
                // ReadExisting returns whatever has arrived. That may be part of a prompt or
                // several lines at once.
                String NewStuff = _port.ReadExisting();                
                ConsoleHistory += NewStuff;
                ReceivedData += NewStuff;
                while (ReceivedIndex < ReceivedData.Length)
                {
                    
                    // Matching restarts from the key's first character on a mismatch, and the
                    // mismatching character is checked as a new start.
                    if (ReceivedData[ReceivedIndex++] == Key[KeyIndex++])
                    {
                        if (KeyIndex >= Key.Length)
                        {
                            // The prompt is fully matched, so matching starts again from the key's
                            // first character for the next prompt.
                            KeyIndex = 0;
                            if (ProgrammerTextResponseRequired == false)
                            {
                                // Emptying ReceivedData drops any text that followed the prompt in
                                // the same read, though ConsoleHistory still holds it.
                                ReceivedData = "";
                                ReceivedIndex = 0;
                                ProgrammerResponse = "";
                                NewPromptReceived.Set();
                            }
                            else
                            {
                                // Keeps the text before the prompt, then trims it to whatever
                                // follows its last CRLF. For example, "abc\r\nxyz\r\n[NO MEDIA]>"
                                // leaves "xyz".
                                ProgrammerResponse = ReceivedData.Substring(0, ReceivedIndex - Key.Length);
                                ReceivedData = "";
                                ReceivedIndex = 0;
                                Int32 DelimiterLocation;
                                while (ProgrammerResponse.Contains("\r\n"))
                                {
                                    DelimiterLocation = ProgrammerResponse.IndexOf("\r\n");
                                    ProgrammerResponse = ProgrammerResponse.Substring(DelimiterLocation + 2, ProgrammerResponse.Length - DelimiterLocation - 2);
                                }
                                NewPromptReceived.Set();
                            }
                        }
                    }
                    else
                    {
                        KeyIndex = (ReceivedData[ReceivedIndex - 1] == Key[0]) ? 1 : 0;
                    }
                }
            }
        }

        void SetFormText(String Text)
        {
        }

        void AppendFormText(String Text)
        {
        }
    }

    public enum VPUMP
    {
        ON,
        OFF,
        CHECK_FIRST
    }
}
