/*
 * Drives the whole program through its Main using RunningProgram, against StandInProgrammer or a
 * RawDevice that answers nothing. One argument gives console mode, where keys are typed into
 * ProgrammerComms and ConsoleTextBox is read back; two arguments run a configuration file.
 * Configuration tests compare what the programmer process reports storing and recording with the
 * example file, the printed result and the exit code, including the PasswordRequired dialog and
 * message-box paths for a locked programmer.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Xunit;
using QFWizard;

public class ProgrammerCommsTests
{
    static readonly string Example = Path.Combine(StandInProgrammer.Root, "examples", "config.xml");

    [Fact]
    public void ConsoleSendsTypedKeysAndShowsTheEcho()
    {
        using (var Programmer = new StandInProgrammer())
        {
            var Program = new RunningProgram(StandInProgrammer.Path);
            var Form = RunningProgram.WaitForForm<ProgrammerComms>();
            RunningProgram.WaitUntil(() => RunningProgram.Text(Form.ConsoleTextBox).Contains("Detected!"));
            // The typed '12' followed by BACKSPACE must reach the programmer as 'repartition 1';
            // the 100 ms pause paces the keys.
            foreach (var Key in new[] { "r", "e", "p", "a", "r", "t", "i", "t", "i", "o", "n", " ", "1", "2", "{BACKSPACE}", "{ENTER}" })
            {
                RunningProgram.Type(Form, Key);
                Thread.Sleep(100);
            }
            Assert.Equal("received: repartition 1", Programmer.WaitFor("received: r"));
            // The wait ends once the prompt returns after success; the assertion then checks the
            // echoed command and reply appear in order before it.
            RunningProgram.WaitUntil(() => RunningProgram.Text(Form.ConsoleTextBox).EndsWith("Successful!\r\n[NO MEDIA]>"));
            Assert.EndsWith("[NO MEDIA]>repartition 1\r\nRepartitioning Flash... Flash Operation Successful!\r\n[NO MEDIA]>", RunningProgram.Text(Form.ConsoleTextBox));
            // Closing hides the form, which ends the message loop in Main; console mode then
            // returns 0.
            Form.Invoke(new Action(Form.Close));
            Assert.Equal(0, Program.WaitForExit());
        }
    }

    [Fact]
    public void ConsoleCarriageReturnRewritesTheLastLine()
    {
        using (var Device = new RawDevice())
        {
            var Program = new RunningProgram(StandInProgrammer.Path);
            var Form = RunningProgram.WaitForForm<ProgrammerComms>();
            RunningProgram.WaitUntil(() => RunningProgram.Text(Form.ConsoleTextBox).Contains("Detected!"));
            // RawDevice answers nothing, so the box shows only what Send writes.
            Device.Send("\r\n[NO MEDIA]>program\r\n10%");
            RunningProgram.WaitUntil(() => RunningProgram.Text(Form.ConsoleTextBox).EndsWith("10%"));
            // A bare carriage return must overwrite '10%' on the current line, so the box ends
            // with 'program', CRLF and '50%', with no trace of '10%'.
            Device.Send("\r50%");
            RunningProgram.WaitUntil(() => RunningProgram.Text(Form.ConsoleTextBox).EndsWith("50%"));
            Assert.EndsWith("[NO MEDIA]>program\r\n50%", RunningProgram.Text(Form.ConsoleTextBox));
            Form.Invoke(new Action(Form.Close));
            Assert.Equal(0, Program.WaitForExit());
        }
    }

    public static ConfigurationFile ReadExample()
    {
        using (var Reader = File.OpenRead(Example))
            return (ConfigurationFile)new XmlSerializer(typeof(ConfigurationFile)).Deserialize(Reader);
    }

    /// <summary>The program-button lines of Commands, between record start and record stop.</summary>
    public static string RecordedSequence(ConfigurationFile Config)
    {
        // All Commands' script lines are trimmed and those starting with ';' dropped, then the
        // slice between 'record start' and 'record stop' is joined. For example, lines record
        // start, vpump on, vjtag 3.3 and record stop give 'recorded: vpump on | vjtag 3.3'. A
        // missing 'record start' makes Start 0; a missing 'record stop' gives a negative count and
        // GetRange throws.
        var Lines = Config.Commands.SelectMany(Command => Command.ScriptLines).Select(Line => Line.Trim()).Where(Line => !Line.StartsWith(";")).ToList();
        int Start = Lines.IndexOf("record start") + 1;
        return "recorded: " + string.Join(" | ", Lines.GetRange(Start, Lines.IndexOf("record stop") - Start));
    }

    [Fact]
    public void ConfigurationRunUploadsTheImageAndRecordsTheSequence()
    {
        var Config = ReadExample();
        // The expected hash covers the image's first 300 bytes followed by zeros up to the 384
        // bytes the programmer reports storing; Array.Copy throws if Image holds fewer than 300
        // bytes.
        var Padded = new byte[384];
        Array.Copy(Config.Devices[0].Image, Padded, 300);
        var Hash = BitConverter.ToString(SHA256.Create().ComputeHash(Padded)).Replace("-", "").ToLowerInvariant();
        using (var Programmer = new StandInProgrammer())
        {
            var Program = new RunningProgram(StandInProgrammer.Path, Example);
            Assert.Equal("stored: partition 0 first.dat 384 bytes sha256 " + Hash, Programmer.WaitFor("stored: "));
            Assert.Equal(RecordedSequence(Config), Programmer.WaitFor("recorded: "));
            Assert.Equal(0, Program.WaitForExit());
            // Output is the text Main printed, captured by Console.SetOut in RunningProgram.
            Assert.Equal("Configuration Complete!", Program.Output.ToString().Trim());
        }
    }

    [Fact]
    public void ConfigurationRunFindsThePromptAfterABlankLine()
    {
        using (new StandInProgrammer("--blank-line"))
            Assert.Equal(0, new RunningProgram(StandInProgrammer.Path, Example).WaitForExit());
    }

    [Fact]
    public void UploadWaitsForTheReceiverWhenTheFileNameHoldsAC()
    {
        var Config = ReadExample();
        // Only the file name changes; the config is written to a temporary file so Main reads it
        // like any other, and the programmer must still store 384 bytes under the new name.
        Config.Devices[0].FileName = "Core.dat";
        string ConfigPath = Path.GetTempFileName();
        using (var Writer = File.Create(ConfigPath))
            new XmlSerializer(typeof(ConfigurationFile)).Serialize(Writer, Config);
        using (var Programmer = new StandInProgrammer())
        {
            var Program = new RunningProgram(StandInProgrammer.Path, ConfigPath);
            Assert.Equal(0, Program.WaitForExit());
            Assert.StartsWith("stored: partition 0 Core.dat 384 bytes", Programmer.WaitFor("stored: "));
        }
    }

    /// <summary>
    /// Each answer waits for its own dialog and runs in order on the test thread; the exit code is
    /// not returned, so callers check only the printed result.
    /// </summary>
    static string RunLocked(params Action[] Answers)
    {
        using (var Programmer = new StandInProgrammer("--password", "secret"))
        {
            var Program = new RunningProgram(StandInProgrammer.Path, Example);
            foreach (var Answer in Answers)
                Answer();
            Program.WaitForExit(90);
            return Program.Output.ToString().Trim();
        }
    }

    [Fact]
    public void LockedWrongPasswordAsksAgainThenTheRightOneCompletes()
    {
        // The order matters: a wrong password brings an 'Invalid Password' box and then the dialog
        // again, and the right one brings 'Programmer Unlocked!' before completion.
        Assert.Equal("Configuration Complete!", RunLocked(
            () => RunningProgram.Answer("btnUnlock", "wrong"),
            () => Assert.Equal("Invalid Password", RunningProgram.CloseMessageBox()),
            () => RunningProgram.Answer("btnUnlock", "secret"),
            () => Assert.Equal("Programmer Unlocked!", RunningProgram.CloseMessageBox())));
    }

    [Fact]
    public void LockedReformatCompletes()
    {
        Assert.Equal("Configuration Complete!", RunLocked(() => RunningProgram.Answer("btnReformat")));
    }

    [Fact]
    public void LockedAbortFails()
    {
        Assert.Equal("Configuration Failed, Programmer Locked.", RunLocked(() => RunningProgram.Answer("btnAbort")));
    }

    [Fact]
    public void MissingPortIsNotDetectedAndTheFormHides()
    {
        // No device exists at this path, so detection fails, Main exits 1 and the form is left
        // hidden with DialogResult Cancel.
        var Program = new RunningProgram("/dev/ttyUSB9", Example);
        var Form = RunningProgram.WaitForForm<ProgrammerComms>();
        Assert.Equal(1, Program.WaitForExit());
        Assert.Contains("QuickFlash Programmer Not Detected!", Form.ConsoleTextBox.Text);
        Assert.False(Form.Visible);
        Assert.Equal(DialogResult.Cancel, Form.DialogResult);
    }

    [Fact]
    public void ProgrammerThatStopsAnsweringFailsTheStepItWasOn()
    {
        using (var Programmer = new StandInProgrammer())
        {
            var Program = new RunningProgram(StandInProgrammer.Path, Example);
            // Stopping the process once it reports an xmodem command leaves the following step
            // without an answer, which must fail with the record start comment error.
            Programmer.WaitFor("received: xmodem");
            Programmer.Signal("STOP");
            Assert.Equal(1, Program.WaitForExit());
            Assert.Equal("Record Start Comment Error: Response Timeout", Program.Output.ToString().Trim());
        }
    }
}
