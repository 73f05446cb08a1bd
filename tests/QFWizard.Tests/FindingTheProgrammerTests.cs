/*
 * Checks that ProgrammerSerialPort and ProgrammerSerialPortOld each raise their connect and
 * disconnect events exactly once per change, and that ProgrammerSession runs the example
 * configuration and echoes it in a console box. The session tests host the TextBox on an STA
 * thread with its own message loop and pass it to ProgrammerSession from the test thread, which
 * then waits on events and polls with RunningProgram.WaitUntil.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using QFWizard;

public class FindingTheProgrammerTests
{
    /// <summary>Connects once, disconnects once after the stand-in stops, then Dispose returns.</summary>
    static void ReportsEachChangeOnce<T>(Func<T> Create, Action<T, Action, Action> Subscribe) where T : IDisposable
    {
        int Connected = 0, Disconnected = 0;
        T Port;
        // The programmer process exists only inside this using block, so leaving the block is what
        // takes the device away and should produce the single disconnect.
        using (new StandInProgrammer("--blank-line"))
        {
            Port = Create();
            Subscribe(Port, () => Connected++, () => Disconnected++);
            // WaitUntil gives up silently after 15 seconds, so the Assert below is what fails when
            // a connect never comes.
            RunningProgram.WaitUntil(() => Connected > 0);
            // The 2.5-second pause lets a repeated connect or an early disconnect arrive before
            // the counts are checked; without it a late duplicate would go unnoticed.
            Thread.Sleep(2500);
            Assert.Equal(new[] { 1, 0 }, new[] { Connected, Disconnected });
        }
        RunningProgram.WaitUntil(() => Disconnected > 0);
        Thread.Sleep(2500);
        Assert.Equal(new[] { 1, 1 }, new[] { Connected, Disconnected });
        // Dispose runs on a pool task with a 10-second limit, so a Dispose that blocks fails the
        // test instead of hanging the run.
        Assert.True(Task.Run(() => Port.Dispose()).Wait(10000), "Dispose did not return");
    }

    [Fact]
    public void ProgrammerSerialPortReportsEachChangeOnce()
    {
        ReportsEachChangeOnce(() => new ProgrammerSerialPort(), (Port, OnConnected, OnDisconnected) =>
        {
            Port.ProgrammerConnectedEvent += OnConnected;
            Port.ProgrammerDisconnectedEvent += OnDisconnected;
        });
    }

    [Fact]
    public void ProgrammerSerialPortOldReportsEachChangeOnce()
    {
        ReportsEachChangeOnce(() => new ProgrammerSerialPortOld(), (Port, OnConnected, OnDisconnected) =>
        {
            Port.ProgrammerConnectedEvent += OnConnected;
            Port.ProgrammerDisconnectedEvent += OnDisconnected;
        });
    }

    /// <summary>
    /// Runs the example configuration through a session given a console box on a UI thread of its
    /// own; Answer handles any dialog and OnShown sees each text the box shows, on its thread. The
    /// run must complete once, with Expected. Returns every text the box showed.
    /// </summary>
    static List<string> RunSession(Action Answer, string Expected = "Configuration Complete!", Action<string> OnShown = null)
    {
        TextBox Box = null;
        var Shown = new List<string>();
        var Ready = new ManualResetEvent(false);
        // Ready is set only from Shown, so Box is already assigned when the test thread reads it
        // after WaitOne.
        var UIThread = new Thread(() =>
        {
            var Window = new Form();
            Box = new TextBox { Multiline = true, Dock = DockStyle.Fill };
            // TextChanged runs on the UI thread, so Shown keeps every intermediate text and
            // OnShown acts at the moment a text appears.
            Box.TextChanged += (sender, e) => { Shown.Add(Box.Text); if (OnShown != null) OnShown(Box.Text); };
            Window.Controls.Add(Box);
            Window.Shown += (sender, e) => Ready.Set();
            Application.Run(Window);
        });
        UIThread.SetApartmentState(ApartmentState.STA);
        UIThread.Start();
        Assert.True(Ready.WaitOne(10000));

        var Session = new ProgrammerSession(Box);
        var Completed = new ManualResetEvent(false);
        var Results = new List<string>();
        // Results gathers each completion, so comparing it with a one-element array later fails if
        // the run completes twice or with another text.
        Session.ConfigurationCompleted += () => { Session.ConfigFile = null; Results.Add(Session.ConfigurationResult); Completed.Set(); };
        // The configuration is assigned only after the session reports the programmer connected.
        RunningProgram.WaitUntil(() => Session.ProgrammerConnected);
        Session.ConfigFile = ProgrammerCommsTests.ReadExample();
        Answer();
        Assert.True(Completed.WaitOne(30000), "ConfigurationCompleted never came");
        // ConfigurationOK must be true exactly when the success text is expected, so the timeout
        // test expects false.
        Assert.Equal(Expected == "Configuration Complete!", Session.ConfigurationOK);
        Session.Close();
        // Checked after Close, so a completion raised while closing would also show up here.
        Assert.Equal(new[] { Expected }, Results);
        Box.Invoke(new Action(() => Box.FindForm().Close()));
        return Shown;
    }

    [Fact]
    public void SessionRunsTheConfigurationAndShowsItInTheConsole()
    {
        using (var Programmer = new StandInProgrammer())
        {
            var Shown = RunSession(() => { });
            Assert.Equal("recorded: vpump on | vjtag 3.3 | vddl on | delay 200 | device 1 | program using 0 | vpump off | vjtag off | vddl off", Programmer.WaitFor("recorded: "));
            foreach (var Command in new[] { "repartition 2", "record start", "vpump on", "vjtag 3.3", "vddl on", "delay 200", "device 1", "program using 0" })
                Assert.Contains(Shown, Text => Text.EndsWith(Command + "\r\n"));
        }
    }

    [Fact]
    public void SessionUnlocksALockedProgrammerWithThePassword()
    {
        using (var Programmer = new StandInProgrammer("--password", "secret"))
        {
            RunSession(() => RunningProgram.Answer("btnUnlock", "secret"));
            Programmer.WaitFor("recorded: ");
        }
    }

    [Fact]
    public void SessionStepThatTimesOutEndsTheRun()
    {
        // When the console shows 'device 1', SIGSTOP freezes the programmer process, so that step
        // gets no reply and the run ends with the timeout text naming it; Dispose sends CONT
        // before TERM so the process can still exit.
        using (var Programmer = new StandInProgrammer())
            RunSession(() => { }, "'device 1' Response Timed Out!", Text =>
            {
                if (Text.EndsWith("device 1\r\n"))
                    Programmer.Signal("STOP");
            });
    }
}
