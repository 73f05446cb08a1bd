/*
 * Turns one programmer operation and its loosely typed arguments into the ordered console lines
 * that carry it out. The constructor switches on the operation, casts Arguments by position, and
 * appends CommandAndExpectedResponse entries. Most cases add a ';' comment line and then the
 * command, each with the reply to wait for. ScriptLines lists the Command text of each entry in
 * order, and Script joins them with no separator because every line already ends in CRLF. A failed
 * cast leaves Command set to INVALID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
 
namespace QFWizard
{
    [Serializable]
    public class ConsoleCommand
    {
        public enum eCommand
        {
            INVALID,
            REFORMAT,
            REPARTITION,            
            COPY_FILE,
            RECORD_START,
            VPUMP,
            VJTAG,
            VDDL,
            POWER_RAIL_DELAY,
            SCAN,
            IRLEN,
            DELAY,
            PROGRAM,
            RECORD_STOP,
            LOCK
        }

        public eCommand Command;
        /// <summary>
        /// Arguments are positional and typed per operation. REPARTITION, POWER_RAIL_DELAY and
        /// DELAY take an Int32. VPUMP and VDDL take a Boolean. VJTAG and LOCK take a string.
        /// COPY_FILE takes a DeviceToProgram, then an Int32 partition. IRLEN takes two Int32s, a
        /// zero-based device and a length. PROGRAM takes an Int32 index, then a DeviceToProgram.
        /// </summary>
        public object[] Arguments;
        /// <summary>
        /// Concatenates ScriptLines into one ready-to-send script. For example, the SCAN entries
        /// give "; Scan the JTAG chain\r\nscan\r\n".
        /// </summary>
        public string Script
        {
            get
            {
                List<string> ScriptLines = this.ScriptLines;
                string s = "";
                foreach (string Line in ScriptLines)
                    s += Line;
                return s;
            }
        }

        /// <summary>
        /// Filled only by the constructor, in the order the lines are to be sent.
        /// </summary>
        public List<CommandAndExpectedResponse> CommandsAndResponses = new List<CommandAndExpectedResponse>();
        
        /// <summary>
        /// A new list is built from CommandsAndResponses on every read, so changing the returned
        /// list does not change this object.
        /// </summary>
        public List<string> ScriptLines
        {
            get
            {


                List<string> List = new List<string>();

                foreach (CommandAndExpectedResponse ThisCommandAndResponse in this.CommandsAndResponses)
                {
                    List.Add(ThisCommandAndResponse.Command);
                }

                return List;
            }
        }

        public ConsoleCommand(
            eCommand CommandType,
            object[] Arguments)
        {
            this.Command = CommandType;
            this.Arguments = Arguments;

            // Every case reads and casts its arguments before adding any entry. So when a cast, an
            // index or a null argument fails, the catch below leaves CommandsAndResponses empty.
            try
            {
                string Command = "";
                string Comment = "";
                // These defaults apply to every case that does not override them: wait for the
                // bare prompt, for up to 3000 ms.
                string Key = "\r\n[NO MEDIA]>";
                Int32 WaitTime = 3000;

                switch (this.Command)
                {
                    case eCommand.REFORMAT:
                        Comment = "; Reformat the programmer because it is locked with a password\r\n";
                        Command = "reformat\r\n";
                        Key = "The Programmer has been reformatted and is now unlocked.\r\n[NO MEDIA]>";
                        WaitTime = 150000;            // Give it up to 2.5 minutes to reformat and report that it has completed
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Comment, "Reformat Comment"));
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Command, Key, WaitTime, CommandAndExpectedResponse.eKeyType.KEY, "Reformat"));
                        break;

                    case eCommand.REPARTITION:
                        // Unboxing needs a boxed Int32 exactly. A boxed long or short throws
                        // InvalidCastException and ends in the catch.
                        Int32 PartitionCount = (Int32)this.Arguments[0];

                        // Only the comment wording depends on the count. For example, 1 gives "1
                        // partition", while 3 gives "3 partitions" and the command "repartition
                        // 3".
                        if (PartitionCount == 1)
                            Comment = "; Repartition the programmer with 1 partition\r\n";
                        else
                            Comment = "; Repartition the programmer with " + PartitionCount.ToString() + " partitions\r\n";
                        Command = "repartition " + PartitionCount.ToString() + "\r\n";

                        Key = "Flash Operation Successful!\r\n[NO MEDIA]>";
                        WaitTime = 150000;            // Give it up to 2.5 minutes to repartition and report that it has completed
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Comment, "Repartition Comment"));
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Command, Key, WaitTime, CommandAndExpectedResponse.eKeyType.KEY, "Repartition"));
                        break;
                        
                    case eCommand.COPY_FILE:
                        DeviceToProgram FileToProgram = (DeviceToProgram)this.Arguments[0];
                        Int32 PartitionNumber = (Int32)this.Arguments[1];
                        Comment = "; Copy file '" + FileToProgram.FileName + "' from the thumb drive to partition " + PartitionNumber.ToString() + "\r\n";
                        Command = "copy " + FileToProgram.FileName + " " + PartitionNumber.ToString() + "\r\n";
                        // Key is left empty and KeyType is CUSTOM, so no fixed reply text is set
                        // for the copy. WaitTime stays at the 3000 ms default.
                        Key = "";
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Comment, "Copy File Comment"));
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Command, Key, WaitTime, CommandAndExpectedResponse.eKeyType.CUSTOM, "Copy File"));
                        break;
                    
                    case eCommand.RECORD_START:                        
                        Comment = "; Now start configuring the PROGRAM BUTTON operation\r\n";
                        Command = "record start\r\n";
                        Key = "Recording commands.\r\n[NO MEDIA]>";
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Comment, "Record Start Comment"));
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Command, Key, WaitTime, CommandAndExpectedResponse.eKeyType.KEY, "Record Start"));
                        break;
                        
                    // VPUMP adds no comment line, and neither do VJTAG, VDDL and RECORD_STOP. Only
                    // the command itself is added.
                    case eCommand.VPUMP:
                        Boolean VPUMPIsOn = (Boolean)this.Arguments[0];
                        if (VPUMPIsOn == true)
                            Command = "vpump on\r\n";
                        else
                            Command = "vpump off\r\n";
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Command, Key, WaitTime, CommandAndExpectedResponse.eKeyType.KEY, "VPUMP"));
                        break;

                    case eCommand.VJTAG:
                        // The string is inserted as given, so "3.3" produces "vjtag 3.3\r\n".
                        String VJTAG = (string)this.Arguments[0];
                        Command = "vjtag " + VJTAG + "\r\n";
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Command, Key, WaitTime, CommandAndExpectedResponse.eKeyType.KEY, "VJTAG"));
                        break;

                    case eCommand.VDDL:
                        Boolean VDDLIsOn = (Boolean)this.Arguments[0];
                        if (VDDLIsOn == true)
                            Command = "vddl on\r\n";
                        else
                            Command = "vddl off\r\n";
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Command, Key, WaitTime, CommandAndExpectedResponse.eKeyType.KEY, "VDDL"));
                        break;

                    case eCommand.POWER_RAIL_DELAY:
                        Int32 PowerRailDelay = (Int32)this.Arguments[0];
                        Comment = "; Give the power rails time to settle\r\n";
                        // Sends the same console "delay" command as DELAY; only its comment and
                        // entry names differ.
                        Command = "delay " + PowerRailDelay.ToString() + "\r\n";
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Comment, "Power Rail Delay Comment"));
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Command, Key, WaitTime, CommandAndExpectedResponse.eKeyType.KEY, "Power Rail Delay"));
                        break;

                    case eCommand.SCAN:
                        Comment = "; Scan the JTAG chain\r\n";
                        Command = "scan\r\n";
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Comment, "Scan Comment"));
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Command, Key, WaitTime, CommandAndExpectedResponse.eKeyType.KEY, "Scan"));
                        break;

                    case eCommand.IRLEN:
                        Int32 DeviceNumber = (Int32)this.Arguments[0];
                        Int32 IRLen = (Int32)this.Arguments[1];
                        // DeviceNumber is zero-based, while the console numbers devices from 1.
                        // For example, DeviceNumber 0 with IRLen 8 gives "irlen 1 8".
                        Comment = "; Set the instruction register length for device " + (DeviceNumber+1).ToString() + " to " + IRLen.ToString() + "\r\n";
                        Command = "irlen " + (DeviceNumber+1).ToString() + " " + IRLen.ToString() + "\r\n";                                                
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Comment, "IRLEN Comment"));
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Command, Key, WaitTime, CommandAndExpectedResponse.eKeyType.KEY, "IRLEN"));
                        break;

                    case eCommand.DELAY:
                        Int32 DelayTime = (Int32)this.Arguments[0];
                        Comment = "; Delay " + DelayTime.ToString() + "ms\r\n";
                        Command = "delay " + DelayTime.ToString() + "\r\n";
                        // The delay value appears in both entry names. For example, 500 gives
                        // "500ms Delay Comment" and "500ms Delay".
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Comment, DelayTime.ToString() + "ms Delay Comment"));
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Command, Key, WaitTime, CommandAndExpectedResponse.eKeyType.KEY, DelayTime.ToString() + "ms Delay"));
                        break;

                    case eCommand.PROGRAM:
                        Int32 DevNum = (Int32)this.Arguments[0];
                        // The second argument is cast so that a wrong type fails here, but none of
                        // its fields are used in the lines.
                        DeviceToProgram DeviceToProgram = (DeviceToProgram)this.Arguments[1];
                        // Adds three entries: the comment, "device N+1" to select the device, and
                        // "program using" with the index as passed. For example, DevNum 0 gives
                        // "device 1" and then "program using 0".
                        Comment = "; Program device " + (DevNum + 1).ToString() + "\r\n";
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Comment, "Program Comment"));
                        Command = "device " + (DevNum + 1).ToString() + "\r\n";
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Command, Key, WaitTime, CommandAndExpectedResponse.eKeyType.KEY, "Device"));
                        Command = "program using " + DevNum.ToString() + "\r\n";
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Command, Key, WaitTime, CommandAndExpectedResponse.eKeyType.KEY, "Program Using"));
                        break;

                    case eCommand.RECORD_STOP:
                        Command = "record stop\r\n";
                        // Waits for a confirmation line ahead of the prompt instead of the bare
                        // prompt, matched as a KEY within 3000 ms.
                        Key = "Stopped Recording commands.\r\n[NO MEDIA]>";
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Command, Key, WaitTime, CommandAndExpectedResponse.eKeyType.KEY, "Record Stop"));
                        break;

                    case eCommand.LOCK:
                        // Adds four entries: a comment, "lock" with the password, another comment,
                        // and "unlock" with the same password. So the lock is followed at once by
                        // an unlock.
                        String Password = (string)this.Arguments[0];
                        Comment = "; Password-protect the programmer\r\n";
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Comment, "Lock Comment"));                       
                        Command = "lock " + Password + "\r\n";
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Command, Key, WaitTime, CommandAndExpectedResponse.eKeyType.KEY, "Lock"));

                        Comment = "; Go ahead and unlock the programmer for now\r\n";                        
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Comment, "Unlock Comment"));                       
                        Command = "unlock " + Password + "\r\n";
                        CommandsAndResponses.Add(new CommandAndExpectedResponse(Command, Key, WaitTime, CommandAndExpectedResponse.eKeyType.KEY, "Unlock"));
                        break;
                        
                }
            }
            catch (Exception ex)
            {
                // Bad arguments are reported by marking the operation INVALID rather than by
                // throwing, so callers have to check Command after construction.
                this.Command = eCommand.INVALID;
            }
        }
    }
}
