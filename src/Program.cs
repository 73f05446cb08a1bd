using System;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace QFWizard
{
    static class Program
    {
        /// <summary>
        /// "QFWizard.exe PORT" opens the console on PORT; "QFWizard.exe PORT CONFIG" runs the
        /// configuration file CONFIG on PORT. The message loop ends when the form hides.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: QFWizard.exe PORT [CONFIG]");
                return 2;
            }
            ConfigurationFile ConfigFile = null;
            if (args.Length > 1)
                using (var Reader = File.OpenRead(args[1]))
                    ConfigFile = (ConfigurationFile)new XmlSerializer(typeof(ConfigurationFile)).Deserialize(Reader);
            var Form = ConfigFile == null ? new ProgrammerComms(args[0]) : new ProgrammerComms(ConfigFile, args[0]);
            Form.VisibleChanged += (sender, e) => { if (!Form.Visible) Application.ExitThread(); };
            Application.Run(Form);
            if (ConfigFile == null)
                return 0;
            Console.WriteLine(Form.DialogResult == DialogResult.OK ? "Configuration Complete!" : Form.Result);
            return Form.DialogResult == DialogResult.OK ? 0 : 1;
        }
    }
}
