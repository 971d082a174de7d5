/*
 * Hosts the message loop in a window that starts minimized, off the taskbar, and then hides
 * itself.
 */
using System;
using System.Windows.Forms;

namespace KKMWatcher
{    
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();

            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;
            
            Program.MinimizeFootprint();
            Load += Form1_Load;
        }
        
        private void Form1_Load(object sender, EventArgs e)
        {
            // Hide is queued so that it runs after Load, once the form has been shown.
            BeginInvoke((MethodInvoker) Hide);           
        }
    }
}
