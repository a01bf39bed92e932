using System;
using System.Windows.Threading;
using System.Windows.Forms;

namespace Daltabex
{
    public partial class Form1 : Form
    {
        private Dispatcher _UIThread;

        public Form1()
        {
            InitializeComponent();

            _UIThread = Dispatcher.CurrentDispatcher;
        }

        public void Log(string msg)
        {
            Console.WriteLine(msg);
            try
            {
                this.Invoke(new Action(() => WriteToLog(msg)));
            }
            catch (InvalidOperationException) 
            {
                //Ignore
            }
        }

        void WriteToLog(string msg)
        {
            this.ConsoleLog.Text += msg + Environment.NewLine;
        }
    }
}
