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
            // BeginInvoke throws InvalidOperationException before the window handle exists or
            // after it is gone; the message then reaches only the console.
            try
            {
                this.BeginInvoke(new Action(() => WriteToLog(msg))); //under Mono, Invoke runs it on this thread while the window is being created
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
