/*
 * Describes one device on the JTAG chain to program: its chain index, image bytes, device and file
 * names, and an instruction register length. That length starts at 8 and the setter clamps it to 1
 * through 64, so 0 becomes 1 and 100 becomes 64.
 */
using System;
using System.Windows.Forms;
 
namespace QFWizard
{
    [Serializable]
    public class DeviceToProgram
    {
        private Int32 pIRLEN = 8;
        public Int32 IRLEN
        {
            get
            {
                return this.pIRLEN;
            }
            set
            {
                if (value < 1)
                    this.pIRLEN = 1;
                else
                    if (value > 64)
                        this.pIRLEN = 64;
                    else
                        this.pIRLEN = value;
            }
        }

        public Int32 DeviceNum;
        public Byte[] Image;
        public string DeviceName;
        public string FileName;
    }
}
