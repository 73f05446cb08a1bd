using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows.Forms;

namespace QFWizard
{
    /// <summary>
    /// One step of the configuration file. For COPY_FILE, Arguments holds the DeviceToProgram and
    /// then the baud rate as an int.
    /// </summary>
    class ConsoleCommand
    {
        public enum eCommand
        {
            NONE,
            COPY_FILE,
            REFORMAT,
            MOVE,
            MAKE_DIR,
            REMOVE,
            COPY,
            PROTECT,
            LOGGING,
            DEFRAGMENT,
        }
        public List<Object> Arguments = new List<object>();
        public eCommand Command = eCommand.NONE;
        public List<CommandAndExpectedResponse> CommandsAndResponses = new List<CommandAndExpectedResponse>();
    }
    
    
    //***************************** CommandAndExpectedResponse *****************************/
    class CommandAndExpectedResponse
    {
        /// <summary>
        /// NEW_PROMPT ignores ExpectedResponse and waits for the "[NO MEDIA]&gt;" prompt.
        /// INTERMEDIATE and KEY wait for ExpectedResponse itself, and IGNORE_RESPONSE leaves Key
        /// null.
        /// </summary>
        public enum eKeyType { INTERMEDIATE, KEY, NEW_PROMPT, IGNORE_RESPONSE, };
        public string Command;
        public string ExpectedResponse;
        public string Key;
        public eKeyType KeyType;
        /// <summary>
        /// Milliseconds to wait for Key before the exchange counts as timed out.
        /// </summary>
        public int WaitTime;
        public string Name;
        /// <summary>
        /// Defaults to a 1000 ms wait and NEW_PROMPT.
        /// </summary>
        public CommandAndExpectedResponse(string Command, string ExpectedResponse, string Name)
            : this(Command, ExpectedResponse, 1000, eKeyType.NEW_PROMPT, Name)
        {
        }
        public CommandAndExpectedResponse(string Command, string ExpectedResponse, int WaitTime, string Name)
            : this(Command, ExpectedResponse, WaitTime, eKeyType.NEW_PROMPT, Name)
        {
        }
        public CommandAndExpectedResponse(string Command, string ExpectedResponse, int WaitTime, eKeyType KeyType, string Name)
        {
            this.Command = Command;
            this.ExpectedResponse = ExpectedResponse;
            this.WaitTime = WaitTime;
            this.KeyType = KeyType;
            this.Name = Name;
            switch (KeyType)
            {
                case eKeyType.INTERMEDIATE: Key = ExpectedResponse; break;
                case eKeyType.KEY: Key = ExpectedResponse; break;
                case eKeyType.NEW_PROMPT: Key = "\r\n[NO MEDIA]>"; break;
                case eKeyType.IGNORE_RESPONSE: Key = null; break;
            }
        }
    }
}
