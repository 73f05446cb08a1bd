/*
 * Runs a serial console to a programmer device: it opens the port, checks that the device answers
 * with its prompt, and then either acts as a plain terminal or runs a configuration file's
 * commands on a worker thread. Port_DataReceived runs on the serial port's event thread. It fills
 * shared fields (ReceivedData, ReceivedIndex, KeyIndex, Key, ReceiveEventState) and sets
 * ManualResetEvents that the worker thread waits on, so the worker must set those fields and reset
 * an event before it writes each command. Console updates are passed to the UI thread through
 * Invoke or BeginInvoke. Load opens the port, a one-shot timer then starts the run, and closing
 * the form or the end of the worker thread runs ProgrammerComms_HideMe, which joins the thread and
 * closes the port.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using QFWizard.Properties;

namespace QFWizard
{
    public partial class ProgrammerComms : Form, IDisposable
    {
        /// <summary>
        /// True only when the port-name-only constructor is used. It switches Port_DataReceived,
        /// timer_Tick and txtConsole_KeyPress to the interactive terminal behaviour instead of the
        /// configuration run.
        /// </summary>
        private bool ShowSimpleConsole;
        /// <summary>
        /// Holds the last status or error text, set by OpenPort, ConfigurationThread and
        /// CheckCancelRequest. A successful run leaves it unchanged and shows success through
        /// DialogResult.
        /// </summary>
        public string Result;
        private Thread CallingThread;
        private string SerialPortName;
        public SerialPort ProgrammerPort;
        /// <summary>
        /// ReceivedData collects the port text received since the last reset. ProgrammerResponse
        /// holds the last line that came before a matched Key.
        /// </summary>
        private string TextBox, OutString, ReceivedData, ProgrammerResponse;
        /// <summary>
        /// Both are shared between the port event thread and the worker thread. ReceivedIndex is
        /// the scan position in ReceivedData. KeyIndex is the number of Key characters matched so
        /// far.
        /// </summary>
        private int ReceivedIndex, KeyIndex;
        public ConfigurationFile ConfigFile;
        /// <summary>
        /// Invocation list behind the HideMe event. Both constructors add ProgrammerComms_HideMe to
        /// it, and FormClosing invokes it.
        /// </summary>
        private Action r;
        private Thread ConfigThread;
        private bool CancelRequested;
        /// <summary>
        /// When true, Port_DataReceived echoes the configuration-mode text to the console. It is
        /// false while XMODEM blocks are being sent.
        /// </summary>
        private bool AppendReceivedDataToTextBox;
        private System.Windows.Forms.Timer timer;
        /// <summary>
        /// Chooses what Port_DataReceived scans for in configuration mode: the Key text, a 'C', or
        /// byte 6. Its default value is NEW_PROMPT.
        /// </summary>
        private eReceiveEventState ReceiveEventState;
        /// <summary>
        /// Copy of the console text that the simple console edits when it redraws for carriage
        /// returns and backspaces. AppendConsoleText and SetConsoleText keep it in step with
        /// txtConsole.
        /// </summary>
        private string TextBoxString = "";
        /// <summary>
        /// Starts as the device prompt. PerformDialog replaces it with each dialog's key, and the
        /// end of an XMODEM transfer swaps it for a while.
        /// </summary>
        private string Key = "\r\n[NO MEDIA]>";
        /// <summary>
        /// Set when Key is matched. The next three events are set on a 'C', on byte 6, and when the
        /// password dialog closes.
        /// </summary>
        private ManualResetEvent NewPromptReceived = new ManualResetEvent(false);
        private ManualResetEvent CCharReceived = new ManualResetEvent(false);
        private ManualResetEvent SixReceived = new ManualResetEvent(false);
        private ManualResetEvent WaitForLockedQueryResponse = new ManualResetEvent(false);
        /// <summary>
        /// Set to 1 after a '\r' in the simple console. It persists across reads, so a CR LF pair
        /// split between two reads still becomes one line break.
        /// </summary>
        private int CRIndex = 0;
        private PasswordRequired frmPWRequired;
		/// <summary>
		/// Counts close attempts made while ConfigThread exists. CheckCancelRequest reports a
		/// cancel once the count is above 1.
		/// </summary>
		private int CancelRequest = 0;
        private event Action HideMe { add { r += value; } remove { r -= value; } }
        public TextBox ConsoleTextBox { get { return txtConsole; } }
        /// <summary>
        /// Configuration constructor. It stores the file and the port name only; the port is opened
        /// later, in ProgrammerComms_Load.
        /// </summary>
        public ProgrammerComms(ConfigurationFile configFile, string SerialPortName)
        {
			ShowSimpleConsole = false;
			InitializeComponent();
            ConfigFile = configFile;
            this.SerialPortName = SerialPortName;
            CallingThread = Thread.CurrentThread;
            r += new Action(ProgrammerComms_HideMe);
            ShowInTaskbar = false;
        }
        /// <summary>
        /// Simple-console constructor. ConfigFile stays null and ShowSimpleConsole is true, so
        /// timer_Tick never starts ConfigurationThread.
        /// </summary>
        public ProgrammerComms(string SerialPortName)
        {
			ShowSimpleConsole = true;
            InitializeComponent();
            ConfigFile = null;
            this.SerialPortName = SerialPortName;
            CallingThread = Thread.CurrentThread;
            r += new Action(ProgrammerComms_HideMe);
            ShowInTaskbar = false;
        }

        /// <summary>
        /// Hides Form.Dispose. It closes the port before disposing the form, but the port is set to
        /// null only when it was open. Errors from closing are swallowed so that disposal still
        /// runs.
        /// </summary>
        public new void Dispose()
        {
            try
            {
                if (ProgrammerPort != null)
                    if (ProgrammerPort.IsOpen)
                    {
                        ProgrammerPort.Close();
                        ProgrammerPort = null;
                    }
            }
            catch (Exception e)
            {
            }
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Shared delegate for the three methods that re-post themselves to the UI thread with
        /// (text, wait).
        /// </summary>
        private delegate void AppendConsole(string Text, bool Wait);
        
        /// <summary>
        /// Sets the caption from any thread. Wait picks the blocking Invoke over BeginInvoke.
        /// </summary>
        private void SetFormText(string Text, bool Wait)
        {
            if (InvokeRequired)
            {
                AppendConsole A = new AppendConsole(SetFormText);
                if (Wait)
                    Invoke(A, Text);
                else
                    BeginInvoke(A, Text);
            }
            else
            {
                this.Text = Text;
            }
        }
        /// <summary>
        /// Joins ConfigThread before closing the port, so the port is not closed while the thread
        /// is still writing. The join returns once the thread reaches its next cancel check or its
        /// end. The handler is removed after Close, and any error is ignored.
        /// </summary>
        private void ProgrammerComms_HideMe()
        {
            if (ConfigThread != null)
            {
                ConfigThread.Join();
                ConfigThread = null;
            }
            try
            {
                if (ProgrammerPort != null)
                    if (ProgrammerPort.IsOpen)
                    {
                        ProgrammerPort.Close();
                        ProgrammerPort.DataReceived -= new SerialDataReceivedEventHandler(Port_DataReceived);
                        ProgrammerPort = null;
                    }                
            }
            catch
            {
            }
            Hide();
        }

        /// <summary>
        /// On a thread other than the UI thread, re-posts itself; with Wait set it blocks until the
        /// text is shown. On the UI thread it appends the text, refreshes TextBoxString and scrolls
        /// to the end.
        /// </summary>
        private void AppendConsoleText(string Text, bool Wait)
        {
            if (txtConsole.InvokeRequired)
            {
                AppendConsole A = new AppendConsole(AppendConsoleText);
                if (Wait)
                    txtConsole.Invoke(A, new object[] { Text, true });
                else
                    txtConsole.BeginInvoke(A, new object[] { Text, false });
            }
            else
            {
                // Each append reassigns the whole Text, so the cost grows with the length of the
                // console.
                txtConsole.Text += Text;
                TextBoxString = txtConsole.Text;
                txtConsole.SelectionStart = txtConsole.TextLength;
                txtConsole.ScrollToCaret();            
           }
        }
        /// <summary>
        /// Replaces the whole console text. The simple console uses it to redraw after a carriage
        /// return or a backspace changes text already shown.
        /// </summary>
        private void SetConsoleText(string Text, bool Wait)
        {
            if (txtConsole.InvokeRequired)
            {
                AppendConsole A = new AppendConsole(SetConsoleText);
                if (Wait)
                    Invoke(A, Text, Wait);
                else
                    BeginInvoke(A, Text, Wait);                
            }
            else
            {
                TextBoxString = Text;
                txtConsole.Text = Text;
                txtConsole.SelectionStart = txtConsole.TextLength;
                txtConsole.ScrollToCaret();
            }
        }

        #region Serial Port Event Handlers
        enum eReceiveEventState { NEW_PROMPT, C, SIX, };
        /// <summary>
        /// Runs on the serial port's event thread for each burst of data. The simple console
        /// renders the echo and returns. Otherwise the text is optionally echoed, appended to
        /// ReceivedData and scanned according to ReceiveEventState.
        /// </summary>
        public void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (ProgrammerPort != null)
                if (ProgrammerPort.IsOpen)
                {
                    // Returns whatever has arrived, which can be part of a line or several lines.
                    string tmp = ProgrammerPort.ReadExisting();
                    string VisibleChars = "";
                    int index;
					int MasterIndex;
					string[] CommandList;
					int CommandListIndex;
					string CommandListString;
					if (ShowSimpleConsole)
					{
						// Ordinary characters gather in VisibleChars and are appended once at the
						// end. For example, "ab\r\n" appends "ab\r\n" and clears CRIndex.
						for (index = 0; index < tmp.Length; index++)
						{
							// The '\r' is not shown yet; the next character decides whether it is
							// a line break or a return to the start of the line.
							if (tmp[index] == '\r')
								CRIndex = 1;
							else
							{
								if (CRIndex > 0)
								{
									if (tmp[index] == '\n')
									{
										VisibleChars += "\r\n";
										CRIndex = 0;
									}
									else
									{
										// A CR followed by any other character returns to the
										// start of the line. All complete lines are kept and the
										// current line is replaced by that character. For example,
										// text "x\r\nabc" with input "\rZ" becomes "x\r\nZ". The
										// pending VisibleChars are dropped, and continue skips the
										// ReceivedData append below.
										TextBoxString += tmp.Substring(0, index);
										CommandList = TextBoxString.Split(new string[] { "\r\n" }, StringSplitOptions.None);
										CommandListString = "";
										for (CommandListIndex = 0; CommandListIndex < CommandList.Length - 1; CommandListIndex++)
											CommandListString += CommandList[CommandListIndex] + "\r\n";
										CommandListString += tmp[index].ToString();
										VisibleChars = "";
										SetConsoleText(CommandListString, true);
										CRIndex = 0;
										continue;
									}
								}
								else
								{
									// A backspace followed by a space drops that space and one
									// more character, so a backspace-space-backspace echo erases
									// one character once. Characters still pending from this read
									// are shown first, so the erase reaches them. Only text after
									// the last "[NO MEDIA]>" is shortened, so the prompt cannot be
									// erased.
									if (tmp[index] == 0x08)
									{
										AppendConsoleText(VisibleChars, true);
										VisibleChars = "";
										if (tmp.Length - 1 > index)
										{
											if (tmp[index + 1] == ' ')
											{
												tmp = tmp.Remove(index + 1, 1);
												if ((tmp.Length > index) && (tmp.Length - 1 > index))
													tmp = tmp.Remove(index + 1, 1);
											}
										}
										CommandList = TextBoxString.Split(new string[] { "[NO MEDIA]>" }, StringSplitOptions.None);
										MasterIndex = CommandList.Length - 1;
										// An empty tail, as right after the prompt, is left as it
										// is. For example, "[NO MEDIA]>ab" becomes "[NO MEDIA]>a".
										if (CommandList[MasterIndex].Length > 0)
											CommandList[MasterIndex] = CommandList[MasterIndex].Remove(CommandList[MasterIndex].Length - 1);
										CommandListString = "";
										for (CommandListIndex = 0; CommandListIndex < CommandList.Length - 1; CommandListIndex++)
											CommandListString += CommandList[CommandListIndex] + "[NO MEDIA]>";
										CommandListString += CommandList[MasterIndex];
										SetConsoleText(CommandListString, true);
										CRIndex = 0;
										continue;
									} 
									else
									{
										CRIndex = 0;
										VisibleChars += tmp[index];
									}
								}
							}
							// Reached by ordinary characters, a '\r', and an LF that follows a CR.
							// The redraw cases above skip it.
							ReceivedData += tmp[index];
						}
						// BeginInvoke, not Invoke: closing the console closes the port on the UI
						// thread, which waits for this handler to return.
						AppendConsoleText(VisibleChars, false);
						return;
					}
					if (AppendReceivedDataToTextBox)
                    {
                        // Byte 6 is removed only from the echoed copy; ReceivedData below still
                        // holds it for the SIX scan.
                        string vis_chars = tmp.Replace(new string((char)6, 1), string.Empty);
                        AppendConsoleText(vis_chars, false);
                    }
                    ReceivedData += tmp;
                    switch (ReceiveEventState)
                    {
                        case eReceiveEventState.NEW_PROMPT:
                            while (ReceivedIndex < ReceivedData.Length)
                            {
                                // Matches Key incrementally across calls. KeyIndex counts
                                // consecutive matched characters and ReceivedIndex marks how far
                                // ReceivedData has been scanned, so a prompt split between two
                                // reads is still found. A mismatch restarts the count, at one
                                // when the mismatching character starts the key.
                                if (ReceivedData[ReceivedIndex++] != Key[KeyIndex++])
                                    KeyIndex = ReceivedData[ReceivedIndex - 1] == Key[0] ? 1 : 0;
                                else 
                                    if (KeyIndex >= Key.Length)
                                    {
                                        KeyIndex = 0;
                                        // The response is the text before the key. The loop then
                                        // keeps only what follows the last CRLF. For example,
                                        // "unlock x\r\nProgrammer Unlocked!" followed by the key
                                        // gives "Programmer Unlocked!", which ConfigurationThread
                                        // compares exactly. Any characters after the key in this
                                        // read are discarded by the reset.
                                        ProgrammerResponse = ReceivedData.Substring(0, ReceivedIndex - Key.Length);
                                        ReceivedData = "";
                                        ReceivedIndex = 0;
                                        while (ProgrammerResponse.Contains("\r\n"))
                                        {
                                            index = ProgrammerResponse.IndexOf("\r\n");
                                            ProgrammerResponse = ProgrammerResponse.Substring(index + 2, ProgrammerResponse.Length - index - 2);
                                        }
                                        NewPromptReceived.Set();
                                    }
                            }
                            break;
                        // Scans from ReceivedIndex, which ConfigurationThread sets past the
                        // command echo. It returns at the first 'C' and leaves the rest unscanned.
                        case eReceiveEventState.C:
                            while (ReceivedIndex < ReceivedData.Length)
                            {
                                if (ReceivedData[ReceivedIndex++] == 'C')
                                {
                                    CCharReceived.Set();
                                    return;
                                }
                            }
                            break; ;
                        case eReceiveEventState.SIX:
                            // ReceivedData is encoded again on each call and scanned from
                            // ReceivedIndex for byte 6, the XMODEM acknowledge.
                            byte[] Bytes = Encoding.UTF8.GetBytes(ReceivedData);
                            while (ReceivedIndex < ReceivedData.Length)
                            {
                                if (Bytes[ReceivedIndex++] == 6)
                                {
                                    SixReceived.Set();
                                    return;
                                }
                            }
                            break;
                    }
                } 
        }
        #endregion
        /// <summary>
        /// Called from the worker thread. The event is reset before the method posts itself, so an
        /// earlier Set cannot release the wait. On the UI thread it shows the modal
        /// PasswordRequired dialog and sets the event when the dialog closes. The worker then reads
        /// frmPWRequired.Action and Password.
        /// </summary>
        private void InvokeProgrammerLockedQuery()
        {
            if (txtConsole.InvokeRequired)
            {
                WaitForLockedQueryResponse.Reset();
                var A = new System.Action(InvokeProgrammerLockedQuery);
                BeginInvoke(A);
            }
            else
            {
                frmPWRequired = new PasswordRequired();
                frmPWRequired.ShowDialog();
                WaitForLockedQueryResponse.Set();
            }
        }
        #region Programmer Plugin Dialog with timeouts and Ctrl-c
        /// <summary>
        /// Sets Key and clears all matching state before writing, so the prompt that is matched
        /// belongs to this command. It depends on ReceiveEventState being NEW_PROMPT, which is the
        /// default and the state left after an XMODEM transfer. It returns true with the response's
        /// last line, or false with "Response Timeout" after Dialog.WaitTime milliseconds.
        /// </summary>
        private bool PerformDialog(SerialPort Port, CommandAndExpectedResponse Dialog, ref string ResponseString)
        {
            Key = Dialog.Key;
            KeyIndex = 0;
            ReceivedData = "";
            ReceivedIndex = 0;
            ProgrammerResponse = "";
            AppendReceivedDataToTextBox = true;
            NewPromptReceived.Reset();
            Port.Write(Dialog.Command);
            if (!NewPromptReceived.WaitOne(Dialog.WaitTime))
            {
                ResponseString = "Response Timeout";
                return false;
            }
            else
            {
                ResponseString = ProgrammerResponse;
            }
            return true;
        }
        #endregion
        /// <summary>
        /// Worker thread body. DialogResult starts as Cancel and becomes OK only after every
        /// command succeeds. A test comment checks whether the device is locked, and a loop unlocks
        /// it if so. The configuration file's commands then run in order, and the first failure
        /// returns with Result set.
        /// </summary>
        private void ConfigurationThread()
        {
            // Pause in milliseconds after each command, with a cancel check before and after it.
            int SlowDelay = 100;
            DialogResult = DialogResult.Cancel;
            var TestComment = new CommandAndExpectedResponse("; Send a comment to see if the programmer is locked\r\n", "\r\n[NO MEDIA]>", 1000, CommandAndExpectedResponse.eKeyType.KEY, "Test");
            string ResponseString = "";
            try
            {
                // This text stays in place if the port is not open. Success leaves it unchanged as
                // well.
                Result = "Programmer not detected. Verify that the programmer's serial port is not in use.";
                if (ProgrammerPort != null)
                    if (ProgrammerPort.IsOpen)
                    {
                        try
                        {
                            AppendReceivedDataToTextBox = true;
                            // Shown locally before the first exchange so that the console begins
                            // at a prompt.
                            AppendConsoleText("[NO MEDIA]>", false);
                            if (!PerformDialog(ProgrammerPort, TestComment, ref ResponseString))
                            {
                                Result = "Test Comment Timed Out!";
                                return;
                            }
                            else
                            {
                                // ProgrammerResponse is the last line before the prompt, so this
                                // search covers only that line.
                                if (ProgrammerResponse.Contains("Programmer locked."))
                                {
                                    bool IsUnlocked;
                                    // Repeats until the device is unlocked. Choosing abort, a
                                    // timeout, or an unexpected reply returns instead.
                                    do
                                    {
                                        IsUnlocked = false;
                                        InvokeProgrammerLockedQuery();
                                        // Blocks the worker until the user closes the dialog on
                                        // the UI thread.
                                        WaitForLockedQueryResponse.WaitOne();
                                        switch (frmPWRequired.Action)
                                        {
                                            case PasswordRequired.LOCKED_ACTION.ABORT_CONFIG:
                                                Result = "Configuration Failed, Programmer Locked.";
                                                return;
                                            case PasswordRequired.LOCKED_ACTION.REFORMAT:
                                                var Reformat = new CommandAndExpectedResponse("reformat\r\n", "\r\n[NO MEDIA]>", 150000, CommandAndExpectedResponse.eKeyType.KEY, "Reformat");
                                                if (!PerformDialog(ProgrammerPort, Reformat, ref ResponseString))
                                                {
                                                    Result = "Reformat Timed Out!";
                                                    return;
                                                }
                                                else
                                                {
                                                    if (ProgrammerResponse.Contains("The Programmer has been reformatted and is now unlocked."))
                                                    {
                                                        // Pauses 2 seconds after a confirmed reformat before
                                                        // the commands run.
                                                        Thread.Sleep(2000);
                                                        IsUnlocked = true;
                                                    } 
                                                    else
                                                    {
                                                        Result = ProgrammerResponse;
                                                        return;
                                                    }
                                                }
                                                break;
                                            case PasswordRequired.LOCKED_ACTION.USE_PASSWORD:
                                                // The password is sent as part of the command text,
                                                // with a 1-second reply limit. "Invalid Password"
                                                // shows a message and the loop asks again.
                                                var Unlock = new CommandAndExpectedResponse("unlock " + frmPWRequired.Password + "\r\n", "\r\n[NO MEDIA]>", 1000, CommandAndExpectedResponse.eKeyType.KEY, "Unlock");
                                                if (!PerformDialog(ProgrammerPort, Unlock, ref ResponseString))
                                                {
                                                    Result = "'" + Unlock.Command + "' Timed Out!";
                                                    return;
                                                }
                                                else
                                                {
                                                    if (ProgrammerResponse == "Invalid Password")
                                                    {
                                                        MessageBox.Show("Invalid Password");
                                                    }
                                                    else
                                                        if (ProgrammerResponse == "Programmer Unlocked!")
                                                        {
                                                            MessageBox.Show("Programmer Unlocked!");
                                                            IsUnlocked = true;
                                                        }  
                                                        else
                                                        {
                                                            Result = ProgrammerResponse;
                                                            return;
                                                        }                                                        
                                                }
                                                break;
                                        }
                                    } while (!IsUnlocked);
                                }
                                // Commands run in file order, and each waits for the one before it
                                // to finish.
                                var CommandList = ConfigFile.Commands;
                                foreach (var Command in CommandList)
                                {
                                    switch (Command.Command)
                                    {
                                        // REFORMAT entries are skipped here; a reformat happens
                                        // only through the locked-device choice above.
                                        case ConsoleCommand.eCommand.REFORMAT:
                                            continue;
                                        case ConsoleCommand.eCommand.COPY_FILE:
                                            // Arguments[0] must be the device and Arguments[1] the
                                            // baud rate. A wrong type throws, and the catch below
                                            // turns the exception into Result.
                                            var device = (DeviceToProgram) Command.Arguments[0];
                                            var BaudRate = (int) Command.Arguments[1];
                                            // The command's first dialog runs before the transfer
                                            // starts, and a failure ends the run with that
                                            // dialog's name in Result.
                                            if (!PerformDialog(ProgrammerPort, Command.CommandsAndResponses[0], ref ResponseString))
                                            {
                                                if (ResponseString == "")
                                                    Result = Command.CommandsAndResponses[0].Name + " Error: Programmer Timed Out!";
                                                else
                                                    Result = Command.CommandsAndResponses[0].Name + " Error: " + ResponseString;
                                                DialogResult = DialogResult.Cancel;
                                                return;                                                
                                            }
                                            ReceivedData = "";
                                            ReceivedIndex = 0;
                                            NewPromptReceived.Reset();
                                            CCharReceived.Reset();
                                            SixReceived.Reset();
                                            // State and events are reset before the xmodem command
                                            // is written, so the receiver's 'C' request cannot
                                            // arrive before the handler is looking for it. The
                                            // command's echo is skipped, so a 'C' in the file name
                                            // does not count as that request.
                                            ReceiveEventState = eReceiveEventState.C;
                                            OutString = "xmodem " + BaudRate.ToString() + " " + device.FileName + "\r\n";
                                            ReceivedIndex = OutString.Length;
                                            ProgrammerPort.Write(OutString);
                                            // After a 100 ms pause, any input the handler has not
                                            // already read is discarded.
                                            Thread.Sleep(SlowDelay);
                                            ProgrammerPort.ReadExisting();
                                            // Allows 8 seconds for the receiver to send 'C', its
                                            // request for a CRC-checked transfer.
                                            if (!CCharReceived.WaitOne(8000))
                                            {
                                                Result = "XModem Initiation Timed Out!";
                                                return;
                                            }
                                            AppendReceivedDataToTextBox = false;
                                            ReceiveEventState = eReceiveEventState.SIX;
                                            AppendConsoleText("\r\n", false);
                                            // Rounds the image up to a multiple of 128. For
                                            // example, 300 bytes give 427, and 427 minus 43 is
                                            // 384, which is three blocks. An empty image gives
                                            // zero blocks, so only the end byte is sent.
                                            int length = device.Image.Length + 127;
                                            length -= length % 128;
                                            byte[] PacketData = new byte[length];
                                            int i;
                                            for (i = 0; i < device.Image.Length; i++)
                                                PacketData[i] = device.Image[i];
                                            // Fills the padding with zero bytes.
                                            for (; i < length; i++)
                                                PacketData[i] = 0;
                                            int TotalPackets = PacketData.Length / 128;
                                            int DataIndex = 0;

                                            // One XMODEM-CRC block of 133 bytes: start byte 0x01,
                                            // block number, its one's complement, 128 data bytes,
                                            // and a 2-byte CRC.
                                            byte[] packet = new byte[133];
                                            packet[0] = 0x01;
                                            for (int package = 1; package <= TotalPackets; package++)
                                            {
                                                // Block numbers start at 1 and wrap modulo 256, so
                                                // block 256 is sent as 0. Block 1 has complement
                                                // 0xFE.
                                                packet[1] = (byte)(package % 256);
                                                packet[2] = (byte)~packet[1];
                                                // CRC-16 with polynomial 0x1021, initial value 0,
                                                // high bit first, taken over the 128 data bytes
                                                // only.
                                                ushort crc16 = 0;
                                                byte b;
                                                for (int j = 0x03; j < 0x83; j++)
                                                {
                                                    b = PacketData[DataIndex++];
                                                    packet[j] = b;
                                                    crc16 = (ushort)(crc16 ^ (b << 8));
                                                    for (int k = 0; k < 8; k++)
                                                    {
                                                        if ((crc16 & 0x8000) > 0)
                                                            crc16 = (ushort)((crc16 << 1) ^ 0x1021);
                                                        else
                                                            crc16 = (ushort)(crc16 << 1);
                                                    }
                                                }
                                                // The CRC is written high byte first.
                                                packet[0x83] = (byte)((crc16 & 0xff00) >> 8);
                                                packet[0x84] = (byte)(crc16 & 0x00ff);
                                                // Cleared before each write so that only an
                                                // acknowledge for this block counts.
                                                ReceivedData = "";
                                                ReceivedIndex = 0;
                                                SixReceived.Reset();
                                                ProgrammerPort.Write(packet, 0, packet.Length);
                                                // Each block waits up to 4 seconds for byte 6. A
                                                // missing acknowledge ends the run; blocks are not
                                                // resent.
                                                if (!SixReceived.WaitOne(4000))
                                                {
                                                    Result = "XModem Ack Timed Out!";
                                                    return;
                                                }
                                            }
                                            // The single end-of-transmission byte 0x04 closes the
                                            // transfer and must also be acknowledged.
                                            byte[] TerminatePacket = new byte[1];
                                            TerminatePacket[0] = 0x04;
                                            // Echo is turned back on so that the device's
                                            // completion text appears in the console.
                                            AppendReceivedDataToTextBox = true;
                                            ReceivedData = "";
                                            ReceivedIndex = 0;
                                            SixReceived.Reset();
                                            NewPromptReceived.Reset();
                                            ProgrammerPort.Write(TerminatePacket, 0, 1);
                                            if (!SixReceived.WaitOne(4000))
                                            {
                                                Result = "XModem Ack Timed Out!";
                                                return;
                                            }
                                            // ReceivedData keeps what came with the ACK, which can
                                            // hold the success text, and is scanned again.
                                            ReceivedIndex = 0;
                                            Key = "File Transfer Successful";
                                            ReceiveEventState = eReceiveEventState.NEW_PROMPT;
                                            // Contains catches success text that arrived with the
                                            // acknowledge, before the state changed back to
                                            // NEW_PROMPT. Otherwise the handler has 4 seconds to
                                            // match it.
                                            if (!ReceivedData.Contains(Key) && !NewPromptReceived.WaitOne(4000))
                                            {
                                                Key = "\r\n[NO MEDIA]>";
                                                ReceivedData = "";
                                                ReceivedIndex = 0;
                                                Result = "XModem Ack Timed Out!";
                                                return;
                                            }
                                            // Restores the prompt key and clears the transfer's
                                            // leftovers before the next command.
                                            Key = "\r\n[NO MEDIA]>";
                                            ReceivedData = "";
                                            ReceivedIndex = 0;
                                        	// Checking both before and after the pause lets a
                                        	// close request stop the run before the next command
                                        	// starts.
                                        	if (CheckCancelRequest) return;
											Thread.Sleep(SlowDelay);
											if (CheckCancelRequest) return;
											break;
                                        default:
                                            // Each dialog of the command runs in order, and the
                                            // first failure ends the run with that dialog's name
                                            // in Result.
                                            foreach (var _C in Command.CommandsAndResponses)
                                            {
                                                if (!PerformDialog(ProgrammerPort, _C, ref ResponseString))
                                                {
                                                    if (ResponseString == "")
                                                        Result = _C.Name + " Error: Programmer Timed Out!";
                                                    else
                                                        Result = _C.Name + " Error: " + ResponseString;
                                                    DialogResult = DialogResult.Cancel;
                                                    return;
                                                }
                                            }
                                            break;
                                    }
                                	if (CheckCancelRequest) return;
									Thread.Sleep(SlowDelay);
									if (CheckCancelRequest) return;
								}
                            }
                            // Reached only after every command has completed without a failure or
                            // a cancel.
                            DialogResult = DialogResult.OK;
                            return;
                        } 
                        catch (Exception m)
                        {
                            // Messages containing "does not exist" are reported as a disconnected
                            // programmer; any other message is kept word for word.
                            if (m.Message.Contains("does not exist"))
                                Result = "Programmer disconnected.";
                            else
                                Result = m.Message;
                        }
                    }
            }
            catch (Exception p)
            {
                if (p.Message.Contains("does not exist"))
                    Result = "Programmer disconnected.";
                else
                    Result = p.Message;
            }
            finally
            {
                // Runs on every exit, including early returns. BeginInvoke must be used because
                // ProgrammerComms_HideMe joins this thread, so a blocking Invoke would wait on
                // itself.
                var _a = new Action(ProgrammerComms_HideMe);
                this.txtConsole.BeginInvoke(_a);
            }
        }
        /// <summary>
        /// Opens the port only when none exists yet. Opening runs on a helper thread with a
        /// 1-second limit; then the handler is attached and a CRLF probe is sent. In configuration
        /// mode, no prompt within 250 ms closes the port and leaves ProgrammerPort null, which
        /// timer_Tick reports as not detected. Errors go to Result, and exceptions from the outer
        /// block are swallowed.
        /// </summary>
        public void OpenPort()
        {
            if (ProgrammerPort == null)
            {
                try
                {
                    var Port = new SerialPort(SerialPortName);
                    if (Port != null)
                    {
                        try
                        {
                            ProgrammerPort = Port;
                            ReceivedData = "";
                            ReceivedIndex = 0;
                            var OpenComEvent = new ManualResetEvent(false);
                            // A hanging open can hold up only this helper thread. The event is set
                            // only when Open succeeds.
                            var t = new Thread(() =>
                            {
                                try
                                {
                                    Port.Open();
                                }
                                catch (Exception e)
                                {
                                    return;
                                }
                                OpenComEvent.Set();
                            }
                            );    
                            t.Name = SerialPortName + " Open Worker Thread";                        
                            t.Start();
                            // On timeout the helper is aborted, and the exception goes to the
                            // catch below, which records its message in Result.
                            if (!OpenComEvent.WaitOne(1000))
                            {
                                t.Abort();                            
                                throw new Exception(SerialPortName + " is not functioning properly.");
                            }
                            if (!ProgrammerPort.IsOpen)
                            {
                                throw new Exception(SerialPortName + " is not functioning properly.");
                            }
                            // A write that cannot finish within 200 ms throws TimeoutException.
                            Port.WriteTimeout = 200;
                            Port.DataReceived += new SerialDataReceivedEventHandler(Port_DataReceived);
                            ReceivedData = "";
                            ReceivedIndex = 0;
                            // Drops stale input before the probe, so that the prompt matched is
                            // the reply to this CRLF.
                            Port.ReadExisting();
                            Port.Write("\r\n");
							if (!ShowSimpleConsole)
							{
								// The handler sets this event when it sees the default prompt key,
								// which is still in place here.
								if (NewPromptReceived.WaitOne(250))
								{
									SetFormText("QuickFlash Programmer Console - " + SerialPortName, false);
								}
								else
								{
									// Clearing the field first makes Port_DataReceived ignore any
									// data that arrives during the close.
									ProgrammerPort = null;
									try
									{
										Port.DataReceived -= new SerialDataReceivedEventHandler(Port_DataReceived);
										Port.Close();
										Port.Dispose();
										GC.SuppressFinalize(Port);
									}
									catch (Exception e)
									{
										Port = null;
										throw e;
									}
									Port = null;
								}
							}
                        }
                        catch (Exception E)
                        {
                            Result = E.Message;
                            ProgrammerPort = null;
                            try
                            {
                                Port.DataReceived -= new SerialDataReceivedEventHandler(Port_DataReceived);
                                Port.Close();
                                Port.Dispose();
                                GC.SuppressFinalize(Port);
                            }
                            catch
                            {
                            }
                            Port = null;
                        }
                    }
                }
                catch (Exception e)
                {
                }
            }
        }

        /// <summary>
        /// DoEvents paints the connecting text before OpenPort blocks the UI thread for up to about
        /// 1.25 seconds. The timer defers the detection result until after the form has been shown.
        /// </summary>
        private void ProgrammerComms_Load(object sender, EventArgs e)
        {
            txtConsole.Text = "Connecting To QuickFlash Programmer...";
            txtConsole.Focus();
            Application.DoEvents();
            OpenPort();
            timer = new System.Windows.Forms.Timer();
            timer.Tick += new EventHandler(timer_Tick);
            timer.Interval = 100;
            timer.Enabled = true;
            timer.Start();
        }

        /// <summary>
        /// One-shot handler: it removes and stops its own timer on the first tick, 100 ms after the
        /// form loads.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            timer.Tick -= new EventHandler(timer_Tick);
            timer.Enabled = false;
            timer.Stop();
            timer = null;
            if (ProgrammerPort != null && ProgrammerPort.IsOpen)
                {
                    txtConsole.Text += "\r\nQuickFlash Programmer Detected!\r\n";
					Application.DoEvents();
					// The UI thread sleeps for 1 second with the detected message on screen.
					Thread.Sleep(1000);
					if (!ShowSimpleConsole)
					{
						ThreadStart Start = new ThreadStart(ConfigurationThread);
						ConfigThread = new Thread(Start);
						ConfigThread.Name = "ConfigurationThread";
						ConfigThread.Start();
					}
					else
					{
                        ReceiveEventState = eReceiveEventState.C;
						AppendReceivedDataToTextBox = true;
						// The CRLF makes the device print its prompt into the terminal.
						ProgrammerPort.Write("\r\n");
					}
				}
                else
                {
                    txtConsole.Text += "\r\nQuickFlash Programmer Not Detected!\r\nAre you sure it is connected and the correct port was selected?";
                    Application.DoEvents();
                    Thread.Sleep(2000);
                    // The form closes as Cancel after the message has been shown for 2 seconds.
                    DialogResult = DialogResult.Cancel;
                    Hide();
                }
        }
        #region Cancel Request Code
        /// <summary>
        /// True once CancelRequest is above 1, meaning the second close attempt during a run. As a
        /// side effect it sets Result to the cancel message.
        /// </summary>
        private bool CheckCancelRequest
        {
			get {
				if (CancelRequest > 1)
				{
					Result = "User Requested Operation To Be Cancelled";
					return true;
				}
				return false;
			}
        }
        #endregion        
        /// <summary>
        /// While a run exists, the first close only counts the request and is refused. The second
        /// sets CancelRequest to 2 and is allowed, so ProgrammerComms_HideMe joins the worker,
        /// which returns at its next CheckCancelRequest.
        /// </summary>
        private void ProgrammerComms_FormClosing(object sender, FormClosingEventArgs e)
        {
			if (ConfigThread != null)
			{
				CancelRequest++;
            	if (CancelRequest < 2)
				{
					e.Cancel = true;
					return;
				}
			}
				
            if (r != null)
                r();
        }

        /// <summary>
        /// Every key is marked handled so that the console shows only the device's echo. Enter is
        /// sent as CRLF. Write errors are ignored, including a null port.
        /// </summary>
        private void txtConsole_KeyPress(object sender, KeyPressEventArgs e)
        {
            e.Handled = true;
			if (ShowSimpleConsole)
			{
				try
				{
					if (e.KeyChar == '\r')
						ProgrammerPort.Write("\r\n");
					else
						ProgrammerPort.Write(e.KeyChar.ToString());
				}
				catch
				{
				}
			}
        }

        /// <summary>
        /// Sizes the text box to the form's outer size rather than its client area.
        /// </summary>
        private void ProgrammerComms_SizeChanged(object sender, EventArgs e)
        {
            txtConsole.Width = Width;
            txtConsole.Height = Height;
        }
    }
}
