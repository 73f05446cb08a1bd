using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using QFWizard;

// The programmer stand-in serves one pty at a time and detection scans every /dev/ttyUSB*.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>stubs/programmer.py on a pty linked at Path, with the lines it reports.</summary>
sealed class StandInProgrammer : IDisposable
{
    public const string Path = "/dev/ttyUSB0";
    public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
    public readonly Process Process;

    public StandInProgrammer(params string[] Options)
    {
        Process = Process.Start(new ProcessStartInfo("python3", "-u stubs/programmer.py " + Path + " " + string.Join(" ", Options))
        {
            WorkingDirectory = Root, UseShellExecute = false, RedirectStandardOutput = true,
        });
        Process.OutputDataReceived += (sender, e) => { if (e.Data != null) Lines.Add(e.Data); };
        Process.BeginOutputReadLine();
        WaitFor("serving on");
    }

    static string FindRoot(string Folder)
    {
        return File.Exists(System.IO.Path.Combine(Folder, "stubs", "programmer.py")) ? Folder : FindRoot(Directory.GetParent(Folder).FullName);
    }

    /// <summary>The next reported line that starts with Start, skipping the others.</summary>
    public string WaitFor(string Start, int Seconds = 30)
    {
        string Line;
        while (Lines.TryTake(out Line, Seconds * 1000))
            if (Line.StartsWith(Start))
                return Line;
        throw new TimeoutException("The stand-in programmer never reported '" + Start + "'");
    }

    public void Signal(string Name)
    {
        Process.Start("kill", "-" + Name + " " + Process.Id).WaitForExit();
    }

    public void Dispose()
    {
        if (!Process.HasExited)
        {
            Signal("CONT");
            Signal("TERM");
            Process.WaitForExit(5000);
        }
    }
}

/// <summary>A bare device on a pty linked at StandInProgrammer.Path: it answers nothing, and Send writes to the program.</summary>
sealed class RawDevice : IDisposable
{
    const string Script = @"import os, pty, sys, tty
master, slave = pty.openpty()
tty.setraw(slave)
os.symlink(os.ttyname(slave), sys.argv[1])
print('ready', flush=True)
for line in sys.stdin:
    os.write(master, bytes.fromhex(line))
os.remove(sys.argv[1])
";
    readonly Process Process;

    public RawDevice()
    {
        string File = System.IO.Path.GetTempFileName();
        System.IO.File.WriteAllText(File, Script);
        Process = Process.Start(new ProcessStartInfo("python3", File + " " + StandInProgrammer.Path)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
        });
        Process.StandardOutput.ReadLine();
    }

    public void Send(string Text)
    {
        Process.StandardInput.WriteLine(BitConverter.ToString(System.Text.Encoding.ASCII.GetBytes(Text)).Replace("-", ""));
        Process.StandardInput.Flush();
    }

    public void Dispose()
    {
        Process.StandardInput.Close();
        Process.WaitForExit(5000);
    }
}

/// <summary>The program's own start, Main, run with arguments on a UI thread of its own.</summary>
sealed class RunningProgram
{
    public readonly StringWriter Output = new StringWriter();
    public int ExitCode = -1;
    readonly Thread Thread;

    public RunningProgram(params string[] Arguments)
    {
        Console.SetOut(Output);
        Thread = new Thread(() => ExitCode = (int)typeof(ProgrammerComms).Assembly.EntryPoint.Invoke(null, new object[] { Arguments }));
        Thread.SetApartmentState(ApartmentState.STA);
        Thread.Start();
    }

    public int WaitForExit(int Seconds = 60)
    {
        Assert.True(Thread.Join(Seconds * 1000), "The program did not end");
        return ExitCode;
    }

    public static void WaitUntil(Func<bool> Condition, int Seconds = 15)
    {
        var Deadline = DateTime.UtcNow.AddSeconds(Seconds);
        while (!Condition() && DateTime.UtcNow < Deadline)
            Thread.Sleep(50);
    }

    /// <summary>The first shown form that Match accepts, once it is up.</summary>
    public static Form WaitForForm(Func<Form, bool> Match, int Seconds = 30)
    {
        var Deadline = DateTime.UtcNow.AddSeconds(Seconds);
        while (DateTime.UtcNow < Deadline)
        {
            Form[] Forms;
            try { Forms = Application.OpenForms.Cast<Form>().ToArray(); }
            catch (InvalidOperationException) { continue; }
            var Found = Forms.FirstOrDefault(Form => Form.IsHandleCreated && Form.Visible && Match(Form));
            if (Found != null)
                return Found;
            Thread.Sleep(50);
        }
        throw new TimeoutException("No such form was shown");
    }

    public static T WaitForForm<T>() where T : Form
    {
        return (T)WaitForForm(Form => Form is T);
    }

    /// <summary>Waits for a message box (shown from a worker thread), closes it and returns its text.</summary>
    public static string CloseMessageBox()
    {
        var Box = WaitForForm(Form => Form.GetType().Name == "MessageBoxForm");
        var Text = (string)Box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Box);
        Box.Invoke(new Action(Box.Close));
        return Text;
    }

    /// <summary>Answers the password dialog by typing Password (if any) and clicking Button.</summary>
    public static void Answer(string Button, string Password = null)
    {
        var Dialog = WaitForForm<PasswordRequired>();
        Dialog.Invoke(new Action(() =>
        {
            if (Password != null)
                Dialog.Controls.Find("txtPassword", true)[0].Text = Password;
            ((Button)Dialog.Controls.Find(Button, true)[0]).PerformClick();
        }));
    }

    [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr Name);
    [DllImport("libX11.so.6")] static extern int XSetInputFocus(IntPtr Display, IntPtr Window, int RevertTo, IntPtr Time);
    [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr Display);

    /// <summary>
    /// Types Keys into the form as SendKeys does, once X has the form focused; with no window
    /// manager under Xvfb nothing else gives it the focus.
    /// </summary>
    public static void Type(Form Form, string Keys)
    {
        var Display = XOpenDisplay(IntPtr.Zero);
        XSetInputFocus(Display, (IntPtr)Form.Invoke(new Func<IntPtr>(() => Form.Handle)), 2, IntPtr.Zero);
        XCloseDisplay(Display);
        Form.Invoke(new Action(() => SendKeys.SendWait(Keys)));
    }

    public static string Text(Control Control)
    {
        return (string)Control.Invoke(new Func<string>(() => Control.Text));
    }
}
