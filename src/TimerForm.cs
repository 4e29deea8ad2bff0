/*
 * Builds a borderless, minimized form that stays out of the taskbar and carries a public
 * one-second Timer for other code to use.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace App.Certificates
{
	
	public class TimerForm : Form
	{
        
		private IContainer components;

        public Timer RefreshTimer;
		
		public TimerForm()
		{
			InitializeComponent();
		}

		private void TimerForm_Load(object sender, EventArgs e)
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// RefreshTimer gets a 1000 ms interval, so Tick fires once a second while it is enabled.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new Container();
			this.RefreshTimer = new Timer(this.components);
		    this.SuspendLayout();
			this.RefreshTimer.Interval = 1000;
            this.AutoScaleDimensions = new SizeF(8f, 16f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(39, 14);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Margin = new Padding(4);
            this.Name = "Form1";
            this.ShowInTaskbar = false;
            this.Text = "Form1";
            this.WindowState = FormWindowState.Minimized;
            this.Load += new EventHandler(this.TimerForm_Load);
            this.ResumeLayout(false);

		}
	}

}
