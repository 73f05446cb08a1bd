/*
 * Checks the text ConfigurationFile.ConfigurationScript builds for two configurations, that
 * ConsoleCommand marks itself INVALID for arguments of the wrong type or count, and that
 * DeviceToProgram clamps IRLEN. Device makes a device whose three-byte Image exists only when it
 * has a file name.
 */
using System.Linq;
using Xunit;
using QFWizard;

public class ScriptTests
{
    static DeviceToProgram Device(string FileName, int IRLEN)
    {
        return new DeviceToProgram { FileName = FileName, Image = FileName == null ? null : new byte[] { 1, 2, 3 }, IRLEN = IRLEN };
    }

    [Fact]
    public void ScriptCopiesAndProgramsOnlyImagedDevicesInOrder()
    {
        // The middle device has no file, yet the script still makes three partitions; partitions
        // and device numbers follow position in Devices, so c.dat goes to partition 2 and is
        // programmed as device 3, and device 2 gets no irlen.
        var Config = new ConfigurationFile
        {
            Devices = new[] { Device("a.dat", 8), Device(null, 8), Device("c.dat", 5) },
            VPUMPEnabled = VPUMP.CHECK_FIRST,
            VJTAG = 2.5f,
            VDDL = true,
            PasswordRequired = true,
            Password = "pw",
        };
        // CHECK_FIRST writes no 'vpump on' but still 'vpump off' at the end; the password adds
        // 'lock' then 'unlock' after 'record stop', and the final empty element stands for the
        // trailing CRLF.
        Assert.Equal(string.Join("\r\n", new[] {
            "; Repartition the programmer with 3 partitions", "repartition 3",
            "; Copy file 'a.dat' from the thumb drive to partition 0", "copy a.dat 0",
            "; Copy file 'c.dat' from the thumb drive to partition 2", "copy c.dat 2",
            "; Now start configuring the PROGRAM BUTTON operation", "record start",
            "vjtag 2.5", "vddl on",
            "; Give the power rails time to settle", "delay 100",
            "; Scan the JTAG chain", "scan",
            "; Set the instruction register length for device 1 to 8", "irlen 1 8",
            "; Set the instruction register length for device 3 to 5", "irlen 3 5",
            "; Delay 200ms", "delay 200",
            "; Program device 1", "device 1", "program using 0",
            "; Program device 3", "device 3", "program using 2",
            "vpump off", "vjtag off", "vddl off", "record stop",
            "; Password-protect the programmer", "lock pw",
            "; Go ahead and unlock the programmer for now", "unlock pw", "" }), Config.ConfigurationScript);
    }

    [Fact]
    public void PumpOnIsSwitchedOffAfterAndOtherVoltageIsNot()
    {
        // ReformattingRequired puts 'reformat' first; with VPUMP ON the pump is switched on and
        // off, while a VJTAG of 1.8 writes 'vjtag off' at the start and nothing for it at the end.
        var Config = new ConfigurationFile
        {
            Devices = new[] { Device("a.dat", 8) },
            VPUMPEnabled = VPUMP.ON,
            VJTAG = 1.8f,
            ReformattingRequired = true,
        };
        Assert.Equal(string.Join("\r\n", new[] {
            "; Reformat the programmer because it is locked with a password", "reformat",
            "; Repartition the programmer with 1 partition", "repartition 1",
            "; Copy file 'a.dat' from the thumb drive to partition 0", "copy a.dat 0",
            "; Now start configuring the PROGRAM BUTTON operation", "record start",
            "vpump on", "vjtag off", "vddl off",
            "; Give the power rails time to settle", "delay 100",
            "; Scan the JTAG chain", "scan",
            "; Set the instruction register length for device 1 to 8", "irlen 1 8",
            "; Delay 200ms", "delay 200",
            "; Program device 1", "device 1", "program using 0",
            "vpump off", "record stop", "" }), Config.ConfigurationScript);
    }

    [Fact]
    public void ArgumentsOfTheWrongTypeOrCountLeaveTheCommandInvalid()
    {
        // A REPARTITION given a long and a PROGRAM given one int both end up INVALID instead of
        // throwing.
        Assert.Equal(ConsoleCommand.eCommand.INVALID, new ConsoleCommand(ConsoleCommand.eCommand.REPARTITION, new object[] { 3L }).Command);
        Assert.Equal(ConsoleCommand.eCommand.INVALID, new ConsoleCommand(ConsoleCommand.eCommand.PROGRAM, new object[] { 0 }).Command);
    }

    [Fact]
    public void IRLENStaysWithinOneToSixtyFour()
    {
        // Worked values: -5 and 0 become 1, 100 becomes 64, while 8 and 64 stay as given.
        Assert.Equal(new[] { 1, 1, 8, 64, 64 }, new[] { -5, 0, 8, 64, 100 }.Select(Value => new DeviceToProgram { IRLEN = Value }.IRLEN));
    }
}
