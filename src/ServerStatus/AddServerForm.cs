/*
 * A modal dialog that collects a server's name, IP and port. GetNewServer shows it and copies the
 * three values into the caller's ref arguments only after OKBtn_Click has accepted the input and
 * set the OK result. The port box allows 1 to 65535 and starts at 80.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net;


namespace ServerStatus
{
	/// <summary>
	/// Dialog asking for a new server's name, IP and port.
	/// </summary>
	public class AddServerForm : Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox NameBox;
		private System.Windows.Forms.TextBox IPBox;
		private System.Windows.Forms.NumericUpDown PortBox;
		private System.Windows.Forms.Button OKBtn;
		private System.Windows.Forms.Button CancelBtn;

		public AddServerForm()
		{
			InitializeComponent();
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.NameBox = new System.Windows.Forms.TextBox();
			this.IPBox = new System.Windows.Forms.TextBox();
			this.PortBox = new System.Windows.Forms.NumericUpDown();
			this.OKBtn = new System.Windows.Forms.Button();
			this.CancelBtn = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.PortBox)).BeginInit();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 10);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(40, 16);
			this.label1.Text = "Name";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 36);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(40, 16);
			this.label2.Text = "IP";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(8, 62);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(40, 16);
			this.label3.Text = "Port";
			// 
			// NameBox
			// 
			this.NameBox.Location = new System.Drawing.Point(52, 8);
			this.NameBox.Name = "NameBox";
			this.NameBox.Size = new System.Drawing.Size(140, 20);
			this.NameBox.TabIndex = 0;
			// 
			// IPBox
			// 
			this.IPBox.Location = new System.Drawing.Point(52, 34);
			this.IPBox.Name = "IPBox";
			this.IPBox.Size = new System.Drawing.Size(140, 20);
			this.IPBox.TabIndex = 1;
			// 
			// PortBox
			// 
			this.PortBox.Location = new System.Drawing.Point(52, 60);
			this.PortBox.Maximum = new System.Decimal(new int[] {
																	65535,
																	0,
																	0,
																	0});
			this.PortBox.Minimum = new System.Decimal(new int[] {
																	1,
																	0,
																	0,
																	0});
			this.PortBox.Name = "PortBox";
			this.PortBox.Size = new System.Drawing.Size(60, 20);
			this.PortBox.TabIndex = 2;
			this.PortBox.Value = new System.Decimal(new int[] {
																  80,
																  0,
																  0,
																  0});
			// 
			// OKBtn
			// 
			this.OKBtn.Location = new System.Drawing.Point(36, 90);
			this.OKBtn.Name = "OKBtn";
			this.OKBtn.Size = new System.Drawing.Size(76, 24);
			this.OKBtn.TabIndex = 3;
			this.OKBtn.Text = "OK";
			this.OKBtn.Click += new System.EventHandler(this.OKBtn_Click);
			// 
			// CancelBtn
			// 
			this.CancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.CancelBtn.Location = new System.Drawing.Point(116, 90);
			this.CancelBtn.Name = "CancelBtn";
			this.CancelBtn.Size = new System.Drawing.Size(76, 24);
			this.CancelBtn.TabIndex = 4;
			this.CancelBtn.Text = "Cancel";
			// 
			// AddServerForm
			// 
			this.AcceptButton = this.OKBtn;
			this.CancelButton = this.CancelBtn;
			this.ClientSize = new System.Drawing.Size(200, 122);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.NameBox);
			this.Controls.Add(this.IPBox);
			this.Controls.Add(this.PortBox);
			this.Controls.Add(this.OKBtn);
			this.Controls.Add(this.CancelBtn);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AddServerForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Add Server";
			((System.ComponentModel.ISupportInitialize)(this.PortBox)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Ask the user for a new server.
		/// Returns false when the dialog is cancelled.
		/// </summary>
		public static bool GetNewServer(ref string name, ref string ip, ref int port)
		{
			// The controls are read inside the using block, before the form is disposed.
			using (AddServerForm form = new AddServerForm())
			{
				// The Cancel button and the Escape key (through CancelButton) both give Cancel.
				// The ref arguments then keep the caller's values.
				if (form.ShowDialog() != DialogResult.OK)
					return false;
				name = form.NameBox.Text;
				ip = form.IPBox.Text;
				// Value is a decimal limited to 1–65535, so the cast to int cannot overflow.
				port = (int)form.PortBox.Value;
				return true;
			}
		}

		// the scan reads the rows with IPAddress.Parse,
		// so a bad IP or an empty name keeps the dialog open
		private void OKBtn_Click(object sender, System.EventArgs e)
		{
			IPAddress address;
			// The OK button has no DialogResult of its own, so the modal dialog closes only when
			// this sets OK. A name made only of spaces passes the length check.
			if (NameBox.Text.Length == 0 || !IPAddress.TryParse(IPBox.Text, out address))
				MessageBox.Show("Enter a name and a valid IP address.", "Add Server");
			else
				this.DialogResult = DialogResult.OK;
		}
	}
}
