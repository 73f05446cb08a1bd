/*
 * Runs a background worker that looks for a serial device answering a carriage return with a
 * prompt line, keeps the first port that answers, and then either polls it about once a second or,
 * while ConfigFile is set, drives a fixed command sequence over it. Each command goes through
 * SendCommandGetResponse, which writes one line and reads the reply up to the next prompt; the
 * worker checks the reply text and ends the run through ConfigurationFinished, which stores
 * ConfigurationResult and raises ConfigurationCompleted. Console output goes through
 * SetConsoleText and AppendConsoleText, which marshal onto the UI thread of the console box. The
 * worker and callers share _port, ConfigFile, ConfigurationResult and ConfigurationOK without
 * locking. Close must be called to stop the worker, which ends it by signalling DieThreadDie and
 * joining.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;


namespace QFWizard
{
    /// <summary>
    /// Owns one worker thread, which the constructor starts and Close stops; every event below is
    /// raised on that worker thread, so handlers that touch controls must marshal to the UI thread
    /// themselves.
    /// </summary>
    public class ProgrammerSession : Form
    {
        #region Class Variables
        /// <summary>
        /// The adopted port; it is non-null only after a probe succeeded, and ClosePortGracefully()
        /// sets it back to null, which makes ProgrammerConnected read false.
        /// </summary>
        private SerialPort _port;
        private Boolean ProgrammerFound = false;
        private System.Threading.Thread tManagePort;
        /// <summary>
        /// Set only by Close; every wait in the worker doubles as the check for this signal, so the
        /// worker stops at its next wait.
        /// </summary>
        private System.Threading.ManualResetEvent DieThreadDie = new System.Threading.ManualResetEvent(false);
        private string ConsoleHistory = "";
        private string Key = "\r\n[NO MEDIA]>";
        private System.Threading.ManualResetEvent NewPromptReceived = new System.Threading.ManualResetEvent(false);
        /// <summary>
        /// Milliseconds the scan waits before probing each port name; it becomes 5000 after an open
        /// that does not finish in 2 s, is used once for the next probe's wait, then drops back to
        /// 100.
        /// </summary>
        private int TestSerialPortDelay = 100;
        /// <summary>
        /// Handshake between the worker and the UI thread for the password dialog: reset before the
        /// dialog is shown, set when it closes.
        /// </summary>
        private System.Threading.ManualResetEvent WaitForLockedQueryResponse = new System.Threading.ManualResetEvent(false);
        #endregion

        #region Events
        /// <summary>
        /// Raised on the worker thread once a port answers the probe, or when the polling branch
        /// finds a connection that was not yet reported.
        /// </summary>
        public event System.Action ProgrammerConnectedEvent;
        /// <summary>
        /// Raised on the worker thread when a poll fails or when the scan branch finds that a
        /// reported connection has gone.
        /// </summary>
        public event System.Action ProgrammerDisconnectedEvent;
        /// <summary>
        /// Raised on the worker thread at the end of every configuration run, successful or not;
        /// ConfigurationResult and ConfigurationOK are already set when it fires.
        /// </summary>
        public event System.Action ConfigurationCompleted;
        #endregion

        #region Public Variables
        /// <summary>
        /// True only while _port is non-null and open; the worker picks its scan or connected
        /// branch from this on every pass.
        /// </summary>
        public bool ProgrammerConnected { get { if (_port != null) { return _port.IsOpen; } else { return false; } } }
        /// <summary>
        /// Message of the latest configuration run; SendCommandGetResponse writes "Timeout" into it
        /// through its ref parameter, and ConfigurationFinished usually replaces it before the
        /// event fires.
        /// </summary>
        public string ConfigurationResult = "";
        /// <summary>
        /// Reset to false at the start of each run and set true only just before the final
        /// "Configuration Complete!" report.
        /// </summary>
        public bool ConfigurationOK = false;
        /// <summary>
        /// The configuration to run. While it is set, the worker runs it on each pass once the
        /// programmer is connected, so the caller clears it from its ConfigurationCompleted
        /// handler.
        /// </summary>
        public ConfigurationFile ConfigFile = null;
        #endregion

        #region Private Variables
        private string ReceivedData = "";
        private string ProgrammerResponse = "";
        private int ReceivedIndex = 0;
        private int KeyIndex = 0;
        private bool ProgrammerTextResponseRequired = false;
        private string ErrorString = "";
        private string RequestResultString = "";
        /// <summary>
        /// Target of all console output; its UI thread also hosts the password dialog, so it must
        /// be non-null and have a created handle before the worker first uses it.
        /// </summary>
        private TextBox txtConsole = null;
        /// <summary>
        /// Counts port opens that did not signal success within the 2 s wait.
        /// </summary>
        private int OpenFailCount = 0;
        /// <summary>
        /// Connection state last reported through the events; comparing it with ProgrammerConnected
        /// makes a change raise one event instead of one on every pass.
        /// </summary>
        private bool pProgrammerConnected = false;
        /// <summary>
        /// Dialog from the latest password prompt; it is created on the UI thread and read by the
        /// worker only after WaitForLockedQueryResponse is set.
        /// </summary>
        private PasswordRequired frmPWRequired = null;
        #endregion


        /// <summary>
        /// The worker starts before the constructor returns, so a port can be found and
        /// ProgrammerConnectedEvent raised before the caller has subscribed.
        /// </summary>
        public ProgrammerSession(TextBox txtConsole)
        {
            this.txtConsole = txtConsole;

            ThreadStart ts = new ThreadStart(this.ManagePortThread);
            tManagePort = new System.Threading.Thread(ts);
            tManagePort.Name = "Programmer Serial Port Worker";
            tManagePort.Start();
        }

        /// <summary>
        /// Blocks until the worker returns; the worker only checks the signal at its waits, so a
        /// configuration run in progress, which can include a reformat with a 160 s timeout,
        /// finishes first.
        /// </summary>
        public void Close()
        {
            DieThreadDie.Set();
            tManagePort.Join();
        }

       
        /// <summary>
        /// Closes and disposes _port only when it is open, swallowing any error from Close or
        /// Dispose; _port is nulled in every case, so a closed but undisposed port is simply
        /// dropped.
        /// </summary>
        private void ClosePortGracefully()
        {
            if (ProgrammerConnected == true)
            {
                try
                {
                    _port.Close();
                    _port.Dispose();
                }
                catch { }
            }
            _port = null;
        }

        /// <summary>
        /// Variant for a probe port that was never adopted as _port: it is closed and disposed only
        /// when open, and errors are swallowed.
        /// </summary>
        private void ClosePortGracefully(System.IO.Ports.SerialPort Port)
        {
            if (Port != null)
            {
                if (Port.IsOpen == true)
                {
                    try
                    {
                        Port.Close();
                        Port.Dispose();
                        Port = null;
                    }
                    catch { }
                }
            }
            Port = null;
        }

        /// <summary>
        /// Main loop of the worker, one branch per pass: with no open port it scans every port name
        /// for a device that answers; with an open port it waits a second, then either sends a
        /// keepalive probe or runs the whole configuration in ConfigFile.
        /// </summary>
        private void ManagePortThread()
        {
            while (true)
            {
                if (ProgrammerConnected == false)
                {
                    // The port was reported as connected but is no longer open, so the loss is
                    // reported once here before scanning starts.
                    if (pProgrammerConnected == true)
                    {
                        // Programmer disconnected
                        if (this.ProgrammerDisconnectedEvent != null)
                        {
                            this.ProgrammerDisconnectedEvent();
                        }
                        pProgrammerConnected = false;
                    }

                    // Drops any stale, closed _port so that nothing later in the pass uses it.
                    ClosePortGracefully();

                    string[] SerialPorts = System.IO.Ports.SerialPort.GetPortNames();

                    // With no ports present this wait keeps the loop from spinning and still lets
                    // Close end the thread.
                    if (SerialPorts.Length == 0)
                    {
                        if (DieThreadDie.WaitOne(TestSerialPortDelay) == true)
                        {
                            return;
                        }
                    }

                    foreach (string PortName in SerialPorts)
                    {
                        try
                        {
                            // Waits before each probe and ends the thread if Close has been
                            // called; if the wait itself throws, for example on a disposed event,
                            // the thread ends as well.
                            if (DieThreadDie.WaitOne(TestSerialPortDelay) == true)
                            {
                                ClosePortGracefully();
                                return;
                            }
                        }
                        catch
                        {
                            ClosePortGracefully();
                            return;
                        }
                        // The raised 5 s delay has just been spent on this wait, so later probes
                        // go back to 100 ms.
                        TestSerialPortDelay = 100;
                        try
                        {
                            System.IO.Ports.SerialPort Port = new System.IO.Ports.SerialPort(PortName);
                            if (Port != null)
                            {
                                try
                                {
                                    // The link runs at 115200 baud, 8 data bits, no handshake,
                                    // with the library defaults for parity and stop bits; the 500
                                    // ms ReadTimeout bounds the probe's ReadLine below.
                                    Port.BaudRate = 115200;
                                    Port.Handshake = Handshake.None;
                                    Port.DataBits = 8;
                                    Port.ReadTimeout = 500;
                                    Port.WriteTimeout = 100;
                                    // With the prompt as NewLine, ReadLine returns everything the
                                    // device sent up to the next prompt, without the prompt
                                    // itself; every reply read in this class is parsed that way.
                                    Port.NewLine = "[NO MEDIA]>";

                                    // Open runs on its own thread so that a port whose open hangs
                                    // cannot stall the worker; the event is set only when Open
                                    // returns without throwing.
                                    System.Threading.ManualResetEvent OpenComEvent = new System.Threading.ManualResetEvent(false);
                                    Thread OpenCom = new Thread(()=>
                                        {
                                            try
                                            {
                                                Port.Open();
                                            }
                                            catch (Exception)
                                            {
                                                return;
                                            }
                                            OpenComEvent.Set();
                                        });
                                    OpenCom.Name = PortName + " Open Worker Thread";
                                    OpenCom.Start();
                                    // A failed Open also leaves the event unset, so a port whose
                                    // Open throws at once still costs the full 2 s and raises the
                                    // next probe's wait to 5 s.
                                    if (OpenComEvent.WaitOne(2000) == false)
                                    {
                                        // Open Com Port Failed.

                                        TestSerialPortDelay = 5000;
                                        OpenFailCount++;
                                        OpenCom.Abort();
                                        OpenCom = new Thread(() =>
                                            {
                                            }
                                        );

                                        OpenCom.Start();
                                    }

                                    // Ports that did not open are released and the next name is
                                    // tried.
                                    if (Port.IsOpen == false)
                                    {
                                        ClosePortGracefully(Port);
                                        continue;
                                    }

                                    // Probe: a CRLF must draw a reply ending in the prompt within
                                    // 500 ms; a silent device makes ReadLine throw a
                                    // TimeoutException, which the catch below handles by closing
                                    // this port and moving on.
                                    Port.Write("\r\n");
                                    Port.ReadLine();
                                    _port = Port;
                                    SetFormText("QuickFlash Programmer Console - " + PortName);
                                    // Set before the event is raised so that the connected branch
                                    // on the next pass does not report the same connection again.
                                    pProgrammerConnected = true;
                                    if (this.ProgrammerConnectedEvent != null)
                                    {
                                        this.ProgrammerConnectedEvent();
                                    }
                                    // The first port that answers is kept; the rest are not probed.
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    ErrorString = ex.Message;
                                    ClosePortGracefully(Port);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ErrorString = ex.Message;
                            ClosePortGracefully();
                        }
                    }
                    // Goes back to the top whether or not a port was adopted; if one was,
                    // ProgrammerConnected is now true and the next pass takes the connected
                    // branch.
                    continue; // look again
                }
                else
                {
                    #region Port is Open
                    // Catches a connection that is open but was never reported, so
                    // ProgrammerConnectedEvent still fires once.
                    if (pProgrammerConnected == false)
                    {
                        // Programmer connected
                        if (this.ProgrammerConnectedEvent != null)
                        {
                            this.ProgrammerConnectedEvent();
                        }
                        pProgrammerConnected = true;
                    }
                    // Paces the connected branch at about one pass per second and also serves as
                    // the stop check.
                    if (DieThreadDie.WaitOne(1000) == true)
                    {
                        ClosePortGracefully();
                        break;
                    }

                    // Idle case: no configuration is pending, so the port is only probed to see
                    // whether the device still answers.
                    if (ConfigFile == null)
                    {
                        bool Fail = false;
                        try
                        {
                            // Clears unread output so that a leftover prompt cannot satisfy the
                            // ReadLine; the read uses whatever ReadTimeout the port currently has.
                            _port.DiscardInBuffer();
                            _port.Write("\r\n");
                            _port.ReadLine();
                            // No fail
                            if (pProgrammerConnected == false)
                            {
                                // Programmer connected
                                pProgrammerConnected = true;
                                if (this.ProgrammerConnectedEvent != null)
                                {
                                    this.ProgrammerConnectedEvent();
                                }
                            }
                        }
                        catch 
                        {
                            Fail = true;
                        }
                        // Any failure of the discard, write or read, such as a timeout or a
                        // removed adapter, closes the port and reports the loss; the next pass
                        // then scans again.
                        if (Fail)
                        {
                            ClosePortGracefully();
                            pProgrammerConnected = false;
                            if (this.ProgrammerDisconnectedEvent != null)
                            {
                                this.ProgrammerDisconnectedEvent();
                            }
                        }
                    }
                    else
                    {
                        // Configuration run: every step sends one command, stops the run with
                        // ConfigurationFinished on a timeout or an unexpected reply, and then uses
                        // continue to return to the top of the worker loop.
                        ConfigurationOK = false;
                        try
                        {
                            ConfigurationResult = "Programmer not detected. Verify that the programmer's serial port is not in use.";
                            int PortTimeout = _port.ReadTimeout;
                            if (ProgrammerConnected == true)
                            {
                                // Initialize Communications with programmer
                                SetConsoleText("[NO MEDIA]>");

                                // Only the wording differs; the command below carries the device
                                // count in both cases.
                                if (ConfigFile.Devices.Count() == 1)
                                {
                                    AppendConsoleText("; Repartition the programmer with 1 partition\r\n[NO MEDIA]>");
                                }
                                else
                                {
                                    AppendConsoleText("; Repartition the programmer with " + ConfigFile.Devices.Count().ToString() + " partitions\r\n[NO MEDIA]>");
                                }
                                ProgrammerResponse = "";
                                NewPromptReceived.Reset();
                                string Cmd = "repartition " + ConfigFile.Devices.Count().ToString() + "\r\n";
                                // Snapshot of the console, read on the UI thread before the
                                // repartition command is echoed; each later SetConsoleText with it
                                // throws away everything appended after that point.
                                string ConsoleTextAfterSend = (string)txtConsole.Invoke(new Func<string>(() => txtConsole.Text));
                                AppendConsoleText(Cmd);
                                // Repartitioning waits at most 1 s here; if the reply is the
                                // locked message, the programmer is unlocked or reformatted first
                                // and the command is sent again.
                                if (SendCommandGetResponse(_port, Cmd, ref ProgrammerResponse, ref ConfigurationResult, 1000) == false)
                                {
                                    // Timeout
                                    ConfigurationFinished("Repartition Timed Out!");
                                    continue;
                                }
                                if (ProgrammerResponse.Contains("Programmer locked. Enter \"unlock [password]\" before entering commands."))
                                {
                                    bool ExitLoop = false;
                                    // Repeats the prompt until the user aborts, a reformat or
                                    // unlock succeeds, or a step fails; an invalid password shows
                                    // a message and asks again.
                                    while (true) // Loop until cancelled or successfully executed
                                    {
                                        bool Break = false;
                                        // Programmer is password-protected
                                        SetConsoleText(ConsoleTextAfterSend); // Change the console text back 
                                        // Invoke blocks until the dialog has closed and the event
                                        // is set, so the wait that follows returns at once.
                                        InvokeProgrammerLockedQuery();
                                        WaitForLockedQueryResponse.WaitOne();
                                        // No case here matches any other action, so Break stays
                                        // false and the dialog is shown again.
                                        switch (frmPWRequired.Action)
                                        {
                                            case PasswordRequired.LOCKED_ACTION.ABORT_CONFIG:
                                                ConfigurationResult = "Configuration Failed, Programmer Locked.";
                                                ConfigurationFinished();
                                                ExitLoop = true;
                                                Break = true;
                                                break;
                                            case PasswordRequired.LOCKED_ACTION.REFORMAT:
                                                ProgrammerResponse = "";
                                                NewPromptReceived.Reset();
                                                AppendConsoleText("; Reformatting will take approximately 144 seconds...\r\n[NO MEDIA]>");
                                                Cmd = "reformat\r\n";
                                                AppendConsoleText(Cmd);
                                                // A reformat is allowed 160 s, more than the roughly
                                                // 144 s announced in the transcript.
                                                if (SendCommandGetResponse(_port, Cmd, ref ProgrammerResponse, ref ConfigurationResult, 160000) == false)
                                                {
                                                    // Timeout
                                                    ConfigurationFinished("Reformat Timed Out!");
                                                    ExitLoop = true;
                                                    Break = true;
                                                    break;
                                                }
                                                // Only this exact text counts as success; any other
                                                // reply ends the run with the programmer's text as
                                                // the result.
                                                if (ProgrammerResponse.Contains("The Programmer has been reformatted and is now unlocked."))
                                                {
                                                    Break = true;
                                                }
                                                else
                                                {
                                                    SetConsoleText(ConsoleTextAfterSend);
                                                    ConfigurationFinished(ProgrammerResponse);
                                                    ExitLoop = true;
                                                    Break = true;
                                                }
                                                break;
                                            case PasswordRequired.LOCKED_ACTION.USE_PASSWORD:
                                                ProgrammerResponse = "";
                                                NewPromptReceived.Reset();
                                                Cmd = "unlock " + frmPWRequired.Password + "\r\n";
                                                AppendConsoleText(Cmd);
                                                if (SendCommandGetResponse(_port, Cmd, ref ProgrammerResponse, ref ConfigurationResult, 2000) == false)
                                                {
                                                    // Timeout
                                                    ConfigurationFinished("'unlock " + frmPWRequired.Password + "' Timed Out!");
                                                    ExitLoop = true;
                                                    Break = true;
                                                }
                                                else
                                                {
                                                    if (ProgrammerResponse.Contains("Invalid Password"))
                                                    {
                                                        // Break stays false, so the dialog is shown again
                                                        // for another password.
                                                        MessageBox.Show("Invalid Password");
                                                    }
                                                    else
                                                    {
                                                        if (ProgrammerResponse.Contains("Programmer Unlocked!") == false)
                                                        {
                                                            SetConsoleText(ConsoleTextAfterSend);
                                                            ConfigurationFinished(ProgrammerResponse);
                                                            ExitLoop = true;
                                                            Break = true;
                                                        }
                                                        else
                                                        {
                                                            Break = true;
                                                        }
                                                    }
                                                }
                                                break;
                                        }
                                        if (Break == true)
                                        {
                                            break; //Exit the while loop
                                        }
                                    }
                                    // The run has already been reported as finished, so the worker
                                    // moves on to its next pass.
                                    if (ExitLoop == true) { continue; }

                                    // After an unlock or a reformat the repartition is retried
                                    // once with a 2 s timeout; a second locked reply ends the run.
                                    Cmd = "repartition " + ConfigFile.Devices.Count().ToString() + "\r\n";
                                    AppendConsoleText(Cmd);
                                    if (SendCommandGetResponse(_port, Cmd, ref ProgrammerResponse, ref ConfigurationResult, 2000) == false)
                                    {
                                        // Timeout
                                        ConfigurationFinished("Repartition Timed Out!");
                                        continue;
                                    }
                                    if (ProgrammerResponse.Contains("Programmer locked. Enter \"unlock [password]\" before entering commands."))
                                    {
                                        SetConsoleText(ConsoleTextAfterSend);
                                        ConfigurationFinished("Configuration Failed, Programmer Locked.");
                                        continue;
                                    }
                                }
                                else
                                {
                                    // When the programmer is not locked, the reply must contain
                                    // this exact success text.
                                    if (ProgrammerResponse.Contains("Repartitioning Flash... Flash Operation Successful!") == false)
                                    {
                                        ConfigurationFinished(ProgrammerResponse);
                                        continue;
                                    }
                                }
                                // Repartition was successful
                                Thread.Sleep(1000); // The programmer is confused about emptiness and needs a second to think about it.
                                // Only adds transcript lines for devices that have an image; no
                                // file transfer happens in this method, and the partitions are
                                // numbered from 0.
                                for (int i = 0; i < ConfigFile.Devices.Count(); i++)
                                {
                                    if (ConfigFile.Devices[i].Image != null)
                                    {
                                        // This device has an image to transfer.
                                        AppendConsoleText("; Transfer file '" + ConfigFile.Devices[i].FileName + "' to partition " + i.ToString() + " using xmodem\r\n");
                                    }
                                }
                                AppendConsoleText("\r\n; Now start configuring the PROGRAM BUTTON operation[NO MEDIA]>\r\n");
                                ProgrammerResponse = "";
                                NewPromptReceived.Reset();
                                // The commands between 'record start' and 'record stop' form what
                                // the transcript calls the PROGRAM BUTTON operation; only this
                                // step's reply and the stop step's reply are checked for text.
                                Cmd = "record start\r\n";
                                AppendConsoleText(Cmd);
                                if (SendCommandGetResponse(_port, Cmd, ref ProgrammerResponse, ref ConfigurationResult, 2000) == false)
                                {
                                    // Timeout
                                    ConfigurationFinished("Record Start Response Timed Out!");
                                    continue;
                                }
                                if (ProgrammerResponse.Contains("Recording commands.") == false)
                                {
                                    SetConsoleText(ConsoleTextAfterSend);
                                    ConfigurationFinished(ProgrammerResponse);
                                    continue;
                                }

                                
                                // ON and OFF each send one command whose reply is not checked,
                                // only its timeout; CHECK_FIRST sends nothing at this point.
                                switch (ConfigFile.VPUMPEnabled)
                                {
                                    case VPUMP.ON:
                                        NewPromptReceived.Reset();
                                        Cmd = "vpump on\r\n";
                                        AppendConsoleText(Cmd);
                                        if (SendCommandGetResponse(_port, Cmd, ref ProgrammerResponse, ref ConfigurationResult, 2000) == false)
                                        {
                                            // Timeout
                                            ConfigurationFinished("'vpump on' Response Timed Out!");
                                            continue;
                                        }
                                        SetConsoleText(ConsoleTextAfterSend);
                                        break;
                                    case VPUMP.OFF:
                                        NewPromptReceived.Reset();
                                        Cmd = "vpump off\r\n";
                                        AppendConsoleText(Cmd);
                                        if (SendCommandGetResponse(_port, Cmd, ref ProgrammerResponse, ref ConfigurationResult, 2000) == false)
                                        {
                                            // Timeout
                                            ConfigurationFinished("'vpump off' Response Timed Out!");
                                            continue;
                                        }
                                        SetConsoleText(ConsoleTextAfterSend);
                                        break;
                                    case VPUMP.CHECK_FIRST:
                                        break;
                                }
                                ProgrammerResponse = "";
                                // The comparison is exact on a float, so any VJTAG value other
                                // than 3.3F or 2.5F, for example 1.8F or 0, sends 'vjtag off'.
                                if (ConfigFile.VJTAG == 3.3F)
                                {
                                    NewPromptReceived.Reset();
                                    Cmd = "vjtag 3.3\r\n";
                                    AppendConsoleText(Cmd);
                                    if (SendCommandGetResponse(_port, Cmd, ref ProgrammerResponse, ref ConfigurationResult, 2000) == false)
                                    {
                                        // Timeout
                                        ConfigurationFinished("'vjtag 3.3' Response Timed Out!");
                                        continue;
                                    }
                                    SetConsoleText(ConsoleTextAfterSend);
                                }
                                else if (ConfigFile.VJTAG == 2.5F)
                                {
                                    NewPromptReceived.Reset();
                                    Cmd = "vjtag 2.5\r\n";
                                    AppendConsoleText(Cmd);
                                    if (SendCommandGetResponse(_port, Cmd, ref ProgrammerResponse, ref ConfigurationResult, 2000) == false)
                                    {
                                        // Timeout
                                        ConfigurationFinished("'vjtag 2.5' Response Timed Out!");
                                        continue;
                                    }
                                    SetConsoleText(ConsoleTextAfterSend);
                                }
                                else
                                {
                                    NewPromptReceived.Reset();
                                    Cmd = "vjtag off\r\n";
                                    AppendConsoleText(Cmd);
                                    if (SendCommandGetResponse(_port, Cmd, ref ProgrammerResponse, ref ConfigurationResult, 2000) == false)
                                    {
                                        // Timeout
                                        ConfigurationFinished("'vjtag off' Response Timed Out!");
                                        continue;
                                    }
                                    SetConsoleText(ConsoleTextAfterSend);
                                }
                                
                                // VDDL is a plain switch here, so exactly one of 'vddl on' or
                                // 'vddl off' is sent.
                                if (ConfigFile.VDDL == true)
                                {
                                    Cmd = "vddl on\r\n";
                                    AppendConsoleText(Cmd);
                                    if (SendCommandGetResponse(_port, Cmd, ref ProgrammerResponse, ref ConfigurationResult, 2000) == false)
                                    {
                                        // Timeout
                                        ConfigurationFinished("'vddl on' Response Timed Out!");
                                        continue;
                                    }
                                    SetConsoleText(ConsoleTextAfterSend);
                                }
                                else
                                {
                                    NewPromptReceived.Reset();
                                    Cmd = "vddl off\r\n";
                                    AppendConsoleText(Cmd);
                                    if (SendCommandGetResponse(_port, Cmd, ref ProgrammerResponse, ref ConfigurationResult, 2000) == false)
                                    {
                                        // Timeout
                                        ConfigurationFinished("'vddl off' Response Timed Out!");
                                        continue;
                                    }
                                    SetConsoleText(ConsoleTextAfterSend);
                                }
                                AppendConsoleText("; Delay 200ms\r\n[NO MEDIA]>");
                                ProgrammerResponse = "";
                                NewPromptReceived.Reset();
                                // The 200 ms delay is one of the recorded commands sent to the
                                // device.
                                Cmd = "delay 200\r\n";
                                AppendConsoleText(Cmd);
                                if (SendCommandGetResponse(_port, Cmd, ref ProgrammerResponse, ref ConfigurationResult, 2000) == false)
                                {
                                    // Timeout
                                    ConfigurationFinished("'delay 200' Response Timed Out!");
                                    continue;
                                }
                                SetConsoleText(ConsoleTextAfterSend);
                                
                                bool ProgramFailed = false;
                                // Partition i is programmed into device i + 1: with images in
                                // entries 0 and 2, the run sends 'device 1' and 'program using 0',
                                // then 'device 3' and 'program using 2'; entries without an image
                                // are skipped.
                                for (int i = 0; i < ConfigFile.Devices.Count(); i++)
                                {
                                    if (ConfigFile.Devices[i].Image != null)
                                    {
                                        AppendConsoleText("; Program device " + (i + 1).ToString() + "\r\n[NO MEDIA]>");
                                        ProgrammerResponse = "";
                                        NewPromptReceived.Reset();
                                        Cmd = "device " + (i + 1).ToString() + "\r\n";
                                        AppendConsoleText(Cmd);
                                        if (SendCommandGetResponse(_port, Cmd, ref ProgrammerResponse, ref ConfigurationResult, 2000) == false)
                                        {
                                            // Timeout
                                            ConfigurationFinished("'device " + (i + 1).ToString() + "' Response Timed Out!");
                                            // Like the other steps, a timeout here ends the run.
                                            ProgramFailed = true;
                                            break;
                                        }
                                        SetConsoleText(ConsoleTextAfterSend);
                                        NewPromptReceived.Reset();
                                        Cmd = "program using " + i.ToString() + "\r\n";
                                        AppendConsoleText(Cmd);
                                        if (SendCommandGetResponse(_port, Cmd, ref ProgrammerResponse, ref ConfigurationResult, 2000) == false)
                                        {
                                            // Timeout
                                            ConfigurationFinished("'program using " + i.ToString() + "' Response Timed Out!");
                                            ProgramFailed = true;
                                            break;
                                        }
                                        SetConsoleText(ConsoleTextAfterSend);
                                    }
                                }
                                // A timeout inside the device loop has already been reported, so
                                // the worker moves on to its next pass.
                                if (ProgramFailed == true) { continue; }
                                // Supplies are turned off at the end of the recorded sequence.
                                // vpump is switched off for ON and for CHECK_FIRST; for OFF it is
                                // off already.
                                if (ConfigFile.VPUMPEnabled == VPUMP.ON || ConfigFile.VPUMPEnabled == VPUMP.CHECK_FIRST)
                                {
                                    AppendConsoleText("; Turn off VPUMP\r\n[NO MEDIA]>");
                                    ProgrammerResponse = "";
                                    NewPromptReceived.Reset();
                                    Cmd = "vpump off\r\n";
                                    if (SendCommandGetResponse(_port, Cmd, ref ProgrammerResponse, ref ConfigurationResult, 2000) == false)
                                    {
                                        // Timeout
                                        ConfigurationFinished("'vpump off' Response Timed Out!");
                                        continue;
                                    }
                                }

                                // Uses the same exact float test as the earlier vjtag step, so
                                // only a supply switched on there is switched off here.
                                if (ConfigFile.VJTAG == 3.3F || ConfigFile.VJTAG == 2.5F)
                                {
                                    AppendConsoleText("; Turn off VJTAG\r\n[NO MEDIA]>");
                                    ProgrammerResponse = "";
                                    NewPromptReceived.Reset();
                                    Cmd = "vjtag off\r\n";
                                    if (SendCommandGetResponse(_port, Cmd, ref ProgrammerResponse, ref ConfigurationResult, 2000) == false)
                                    {
                                        // Timeout
                                        ConfigurationFinished("'vjtag off' Response Timed Out!");
                                        continue;
                                    }
                                }
                                // VDDL is switched off at the end only when it was switched on
                                // earlier.
                                if (ConfigFile.VDDL == true)
                                {
                                    AppendConsoleText("; Turn off VDDL\r\n[NO MEDIA]>");
                                    ProgrammerResponse = "";
                                    NewPromptReceived.Reset();
                                    Cmd = "vddl off\r\n";
                                    if (SendCommandGetResponse(_port, Cmd, ref ProgrammerResponse, ref ConfigurationResult, 2000) == false)
                                    {
                                        // Timeout
                                        ConfigurationFinished("'vddl off' Response Timed Out!");
                                        continue;
                                    }
                                }

                                ProgrammerTextResponseRequired = true;
                                ProgrammerResponse = "";
                                NewPromptReceived.Reset();
                                // Ends recording; the reply must contain this exact text, or the
                                // run ends with the programmer's reply as the result.
                                Cmd = "record stop\r\n";
                                if (SendCommandGetResponse(_port, Cmd, ref ProgrammerResponse, ref ConfigurationResult, 2000) == false)
                                {
                                    // Timeout
                                    ConfigurationFinished("'record stop' Response Timed Out!");
                                    continue;
                                }
                                if (ProgrammerResponse.Contains("Stopped Recording commands.") == false)
                                {
                                    ConfigurationFinished(ProgrammerResponse);
                                    continue;
                                }
                                // Stores the password and then unlocks straight away, so the
                                // programmer is left usable; both replies must match their exact
                                // texts.
                                if (ConfigFile.PasswordRequired == true)
                                {
                                    AppendConsoleText("; Password-protect the programmer\r\n");
                                    ProgrammerResponse = "";
                                    NewPromptReceived.Reset();
                                    Cmd = "lock " + ConfigFile.Password + "\r\n";
                                    if (SendCommandGetResponse(_port, Cmd, ref ProgrammerResponse, ref ConfigurationResult, 2000) == false)
                                    {
                                        // Timeout
                                        ConfigurationFinished("'lock " + ConfigFile.Password + "' Response Timed Out!");
                                        continue;
                                    }
                                    if (ProgrammerResponse.Contains("Password Stored Successfully!") == false)
                                    {
                                        ConfigurationFinished(ProgrammerResponse);
                                        continue;
                                    }
                                    AppendConsoleText("; Go ahead and unlock the programmer for now\r\n");
                                    ProgrammerResponse = "";
                                    NewPromptReceived.Reset();
                                    Cmd = "unlock " + ConfigFile.Password + "\r\n";
                                    if (SendCommandGetResponse(_port, Cmd, ref ProgrammerResponse, ref ConfigurationResult, 2000) == false)
                                    {
                                        // Timeout
                                        ConfigurationFinished("'unlock " + ConfigFile.Password + "' Response Timed Out!");
                                        continue;
                                    }
                                    if (ProgrammerResponse.Contains("Programmer Unlocked!") == false)
                                    {
                                        ConfigurationFinished(ProgrammerResponse);
                                        continue;
                                    }
                                }
                                // Set before the event so that ConfigurationCompleted handlers
                                // read true only for a run that passed every check.
                                ConfigurationOK = true;
                                
                                ConfigurationFinished("Configuration Complete!");
                                
                                continue;
                            }
                            // Reached when the port was no longer open at the start of the run.
                            ConfigurationFinished("Programmer disconnected.");
                        }
                        catch (Exception ex)
                        {
                            // Errors whose message contains "does not exist" are reported as a
                            // disconnect; the port is not closed here, and if it is no longer
                            // open, the next pass's ProgrammerConnected check sends the loop back
                            // to scanning.
                            if(ex.Message.Contains("does not exist") == true)
                                ConfigurationResult = "Programmer disconnected.";
                            else
                                ConfigurationResult = ex.Message;
                            ConfigurationFinished(ConfigurationResult);
                        }
                    }
                    #endregion
                }
            }
        }

        private void SetFormText(string Text)
        {
        }

        private void AppendFormText(string Text)
        {
        }

        /// <summary>
        /// Called from the worker; it re-invokes itself on the console's UI thread and blocks until
        /// that thread has replaced the text and scrolled to the end.
        /// </summary>
        private void SetConsoleText(string Text)
        {
            if (txtConsole.InvokeRequired)
                txtConsole.Invoke(new Action<string>(SetConsoleText), Text);
            else
            {
                txtConsole.Text = Text;
                txtConsole.SelectionStart = txtConsole.TextLength;
                txtConsole.ScrollToCaret();
            }
        }
       
        /// <summary>
        /// Same marshalling as SetConsoleText, but it appends, which rebuilds the whole Text string
        /// each time.
        /// </summary>
        private void AppendConsoleText(string Text)
        {
            if (txtConsole.InvokeRequired)
                txtConsole.Invoke(new Action<string>(AppendConsoleText), Text);
            else
            {
                txtConsole.Text += Text;
                txtConsole.SelectionStart = txtConsole.TextLength;
                txtConsole.ScrollToCaret();
            }
        }
       
        /// <summary>
        /// Re-invokes itself on the UI thread of the console box the session was given (the session
        /// form is never shown and has no handle), then shows the modal password dialog there and
        /// signals the worker when the dialog closes. The event is reset before the UI-thread call,
        /// so the worker cannot read a signal left over from an earlier prompt.
        /// </summary>
        private void InvokeProgrammerLockedQuery()
        {
            if (txtConsole.InvokeRequired == true)
            {
                WaitForLockedQueryResponse.Reset();
                Action SetConsoleAction = new Action(InvokeProgrammerLockedQuery);
                txtConsole.Invoke(SetConsoleAction, new object[] { });
            }
            else
            {
                frmPWRequired = new PasswordRequired();
                frmPWRequired.ShowDialog();
                WaitForLockedQueryResponse.Set();
            }
        }


        /// <summary>
        /// Raises the event with ConfigurationResult as the caller already set it; the abort path
        /// relies on this.
        /// </summary>
        private void ConfigurationFinished()
        {
            if (this.ConfigurationCompleted != null)
            {
                this.ConfigurationCompleted();
            }
        }
        
        /// <summary>
        /// Stores the result first so that handlers read the new text when the event fires.
        /// </summary>
        private void ConfigurationFinished(string Result)
        {
            ConfigurationResult = Result;
            if (this.ConfigurationCompleted != null)
            {
                this.ConfigurationCompleted();
            }
        }

        
        /// <summary>
        /// Sets the port's ReadTimeout to the given milliseconds, writes the command and returns
        /// the reply up to the next prompt in Response; on any failure it returns false with
        /// ErrorString set. The new timeout stays on the port afterwards, so later reads, including
        /// the idle poll, use the value from the last command.
        /// </summary>
        private Boolean SendCommandGetResponse(SerialPort Port, string Command, ref string Response, ref string ErrorString, int ReadTimeout)
        {
            try
            {
                int OriginalTimeout = Port.ReadTimeout;
                try
                {
                    Port.ReadTimeout = ReadTimeout;
                    Port.Write(Command);
                    // Any exception from the write or the read, whether a timeout, an I/O error or
                    // a closed port, is reported as "Timeout"; Response then keeps whatever value
                    // the caller passed in.
                    Response = Port.ReadLine();
                }
                catch
                {
                    ErrorString = "Timeout";
                    return false;
                }
                return true;
            }
            catch
            {
                // Only failures outside the inner try land here, such as Port being null when its
                // ReadTimeout is read.
                Response = "";
                ErrorString = "Unknown Error";
                return false;
            }
        }
     }
}
