using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;


namespace ServerStatus
{
	/// <summary>
	/// Borderless window with its own header strip and close picture;
	/// the close picture hides the window to the tray.
	/// </summary>
	public class BaseForm : Form
	{
		protected System.Windows.Forms.Panel TransparentPanel;
		protected System.Windows.Forms.Panel HeaderPanel;
		protected System.Windows.Forms.PictureBox ClosePictureBtn;

		public BaseForm()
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
			this.TransparentPanel = new System.Windows.Forms.Panel();
			this.HeaderPanel = new System.Windows.Forms.Panel();
			this.ClosePictureBtn = new System.Windows.Forms.PictureBox();
			((System.ComponentModel.ISupportInitialize)(this.ClosePictureBtn)).BeginInit();
			this.TransparentPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// TransparentPanel
			// 
			this.TransparentPanel.Controls.Add(this.ClosePictureBtn);
			this.TransparentPanel.Controls.Add(this.HeaderPanel);
			this.TransparentPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.TransparentPanel.Name = "TransparentPanel";
			this.TransparentPanel.Size = new System.Drawing.Size(262, 246);
			// 
			// HeaderPanel
			// 
			this.HeaderPanel.BackColor = System.Drawing.Color.SteelBlue;
			this.HeaderPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.HeaderPanel.Name = "HeaderPanel";
			this.HeaderPanel.Size = new System.Drawing.Size(262, 16);
			// 
			// ClosePictureBtn
			// 
			this.ClosePictureBtn.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.ClosePictureBtn.BackColor = System.Drawing.Color.IndianRed;
			this.ClosePictureBtn.Location = new System.Drawing.Point(246, 2);
			this.ClosePictureBtn.Name = "ClosePictureBtn";
			this.ClosePictureBtn.Size = new System.Drawing.Size(12, 12);
			this.ClosePictureBtn.Click += new System.EventHandler(this.ClosePictureBtn_Click);
			// 
			// BaseForm
			// 
			this.ClientSize = new System.Drawing.Size(262, 246);
			this.Controls.Add(this.TransparentPanel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "BaseForm";
			((System.ComponentModel.ISupportInitialize)(this.ClosePictureBtn)).EndInit();
			this.TransparentPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void ClosePictureBtn_Click(object sender, System.EventArgs e)
		{
			HideForm();
		}

		// A window hidden to the tray is not Normal, also where the window system
		// can't minimize it (Mono with no window manager).
		public new FormWindowState WindowState
		{
			get { return this.Visible ? base.WindowState : FormWindowState.Minimized; }
			set { base.WindowState = value; }
		}

		public void HideForm()
		{
			// Hiding rather than closing keeps the form and its controls alive for ShowForm.
			this.Hide();
		}

		public void ShowForm()
		{
			this.Show();
			// Show comes first. While hidden, the getter reports Minimized, and setting Normal
			// also restores a window that was minimized before it was hidden.
			this.WindowState = FormWindowState.Normal;
			this.Activate();
		}
	}
}
