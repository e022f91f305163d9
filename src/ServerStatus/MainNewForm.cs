/*
 * Keeps a list of named TCP endpoints, saves them and a scan interval under
 * HKCU\Software\CyviTia\ServerStatus, and checks each checked endpoint by opening a TCP
 * connection. The constructor loads tray icons and preferences, starts the timer and runs a first
 * scan. Each scan runs ScanServer once per checked list item on thread-pool threads through
 * delegate BeginInvoke. ScanServerCallback brings each result back to the UI thread with Invoke,
 * logs it, stores the outcome in the matching items' Tag and image, and ShowProgress then picks
 * the tray icon from the stored outcomes. The timer repeats the scan while the Enable box is
 * checked.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using ServerStatus;


namespace CyviTia
{
	/// <summary>
	/// Main window of the server status monitor.
	/// </summary>
	public class MainNewForm : BaseForm
	{
		#region Resource strings
		private const string MSG_CANT_CONNECT = "Can't connect";
		private const string MSG_CONNECTED = "Connect successful";
		private const string MSG_UNKNOWN = "Unknown";
		private const string RS_UNKNOWN = "Unknown state";
		private const string RS_CONNECTING = "Connecting..";
		private const string RS_CONNECTED = "Online";
		private const string RS_CANT_CONNECT = "Offline";
		#endregion
		/// <summary>
		/// Standard Win32 error codes, compared with Win32Exception.NativeErrorCode in
		/// PlayInWinAmp.
		/// </summary>
		private const int ERROR_FILE_NOT_FOUND = 2;
		private const int ERROR_ACCESS_DENIED = 5;

		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Item text is the name, SubItems[1] the IP text, SubItems[2] the port text; Checked puts
		/// the item in scans and Tag holds the last boolean result, or null before any result.
		/// </summary>
		private System.Windows.Forms.ListView listView1;
		private System.Windows.Forms.ColumnHeader chName;
		private System.Windows.Forms.ColumnHeader chIP;
		private System.Windows.Forms.ColumnHeader chPort;
		private System.Windows.Forms.TextBox LogBox;
		private System.Windows.Forms.Button ApplyBtn;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Button ScanBtn;
		private System.Windows.Forms.NumericUpDown TimeIntervalBox;
		private System.Windows.Forms.CheckBox EnableScanBox;
		private System.Windows.Forms.ImageList imageList1;
		private System.Windows.Forms.ContextMenu contextMenu2;
		private System.Windows.Forms.MenuItem ListenMenuItem;
		private System.Windows.Forms.MenuItem EnqueueMenuItem;
		private System.Windows.Forms.MenuItem CopyIPMenuItem;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem DeleteMenuItem;
		/// <summary>
		/// Interval is in milliseconds, set to the stored seconds times 1000 by CheckRegistryEntry
		/// and SaveToRegistry.
		/// </summary>
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.NotifyIcon notifyIcon1;
		private System.Windows.Forms.ContextMenu contextMenu1;
		private System.Windows.Forms.MenuItem miScan;
		private System.Windows.Forms.MenuItem miProperties;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem miExit;
		private System.Windows.Forms.MenuItem AddServerMenuItem;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.MenuItem AboutMenuItem;

		/// <summary>
		/// Loaded from embedded resources in the constructor; they stay null if loading fails.
		/// </summary>
		private System.Drawing.Icon radioOn;
		private System.Drawing.Icon radioOnPartial;
		private System.Drawing.Icon radioOff;
		private ScanState state;
		/// <summary>
		/// Default value of a LocalServer32 registry key, or null when the key is absent; a
		/// non-null value enables the two player menu items.
		/// </summary>
		private object winAmpPath;

		/// <summary>
		/// The container owns the timer, tray icon and image list, because they were constructed
		/// with it.
		/// </summary>
		protected override void Dispose(bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainNewForm));
			this.listView1 = new System.Windows.Forms.ListView();
			this.chName = new System.Windows.Forms.ColumnHeader();
			this.chIP = new System.Windows.Forms.ColumnHeader();
			this.chPort = new System.Windows.Forms.ColumnHeader();
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.LogBox = new System.Windows.Forms.TextBox();
			this.ApplyBtn = new System.Windows.Forms.Button();
			this.label3 = new System.Windows.Forms.Label();
			this.ScanBtn = new System.Windows.Forms.Button();
			this.TimeIntervalBox = new System.Windows.Forms.NumericUpDown();
			this.EnableScanBox = new System.Windows.Forms.CheckBox();
			this.contextMenu2 = new System.Windows.Forms.ContextMenu();
			this.AddServerMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.ListenMenuItem = new System.Windows.Forms.MenuItem();
			this.EnqueueMenuItem = new System.Windows.Forms.MenuItem();
			this.CopyIPMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.DeleteMenuItem = new System.Windows.Forms.MenuItem();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
			this.contextMenu1 = new System.Windows.Forms.ContextMenu();
			this.miScan = new System.Windows.Forms.MenuItem();
			this.miProperties = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.miExit = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.AboutMenuItem = new System.Windows.Forms.MenuItem();
			((System.ComponentModel.ISupportInitialize)(this.ClosePictureBtn)).BeginInit();
			this.TransparentPanel.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.TimeIntervalBox)).BeginInit();
			this.SuspendLayout();
			// 
			// TransparentPanel
			// 
			this.TransparentPanel.Controls.Add(this.TimeIntervalBox);
			this.TransparentPanel.Controls.Add(this.EnableScanBox);
			this.TransparentPanel.Controls.Add(this.listView1);
			this.TransparentPanel.Controls.Add(this.LogBox);
			this.TransparentPanel.Controls.Add(this.ApplyBtn);
			this.TransparentPanel.Controls.Add(this.label3);
			this.TransparentPanel.Controls.Add(this.ScanBtn);
			this.TransparentPanel.Controls.SetChildIndex(this.HeaderPanel, 0);
			this.TransparentPanel.Controls.SetChildIndex(this.ClosePictureBtn, 0);
			this.TransparentPanel.Controls.SetChildIndex(this.ScanBtn, 0);
			this.TransparentPanel.Controls.SetChildIndex(this.label3, 0);
			this.TransparentPanel.Controls.SetChildIndex(this.ApplyBtn, 0);
			this.TransparentPanel.Controls.SetChildIndex(this.LogBox, 0);
			this.TransparentPanel.Controls.SetChildIndex(this.listView1, 0);
			this.TransparentPanel.Controls.SetChildIndex(this.EnableScanBox, 0);
			this.TransparentPanel.Controls.SetChildIndex(this.TimeIntervalBox, 0);
			// 
			// listView1
			// 
			this.listView1.BackColor = System.Drawing.SystemColors.Window;
			this.listView1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.listView1.CheckBoxes = true;
			this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						this.chName,
																						this.chIP,
																						this.chPort});
			this.listView1.FullRowSelect = true;
			this.listView1.GridLines = true;
			this.listView1.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.listView1.LabelEdit = true;
			this.listView1.Location = new System.Drawing.Point(2, 38);
			this.listView1.Name = "listView1";
			this.listView1.Size = new System.Drawing.Size(256, 116);
			this.listView1.SmallImageList = this.imageList1;
			this.listView1.TabIndex = 15;
			this.listView1.UseCompatibleStateImageBehavior = false;
			this.listView1.View = System.Windows.Forms.View.Details;
			// 
			// chName
			// 
			this.chName.Text = "Name";
			this.chName.Width = 124;
			// 
			// chIP
			// 
			this.chIP.Text = "IP";
			this.chIP.Width = 95;
			// 
			// chPort
			// 
			this.chPort.Text = "Port";
			this.chPort.Width = 36;
			// 
			// imageList1
			// 
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
			this.imageList1.Images.SetKeyName(0, "");
			this.imageList1.Images.SetKeyName(1, "");
			// 
			// LogBox
			// 
			this.LogBox.BackColor = System.Drawing.Color.WhiteSmoke;
			this.LogBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.LogBox.Font = new System.Drawing.Font("Courier New", 7F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.LogBox.Location = new System.Drawing.Point(2, 180);
			this.LogBox.Multiline = true;
			this.LogBox.Name = "LogBox";
			this.LogBox.ReadOnly = true;
			this.LogBox.Size = new System.Drawing.Size(256, 62);
			this.LogBox.TabIndex = 16;
			// 
			// ApplyBtn
			// 
			this.ApplyBtn.BackColor = System.Drawing.Color.AliceBlue;
			this.ApplyBtn.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.ApplyBtn.Location = new System.Drawing.Point(181, 155);
			this.ApplyBtn.Name = "ApplyBtn";
			this.ApplyBtn.Size = new System.Drawing.Size(76, 24);
			this.ApplyBtn.TabIndex = 14;
			this.ApplyBtn.Text = "Apply";
			this.ApplyBtn.UseVisualStyleBackColor = false;
			this.ApplyBtn.Click += new System.EventHandler(this.ApplyBtn_Click);
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(120, 18);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(71, 16);
			this.label3.TabIndex = 17;
			this.label3.Text = "Interval (sec)";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// ScanBtn
			// 
			this.ScanBtn.BackColor = System.Drawing.Color.AliceBlue;
			this.ScanBtn.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.ScanBtn.Image = ((System.Drawing.Image)(resources.GetObject("ScanBtn.Image")));
			this.ScanBtn.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.ScanBtn.Location = new System.Drawing.Point(2, 155);
			this.ScanBtn.Name = "ScanBtn";
			this.ScanBtn.Size = new System.Drawing.Size(68, 24);
			this.ScanBtn.TabIndex = 18;
			this.ScanBtn.Text = "Scan!";
			this.ScanBtn.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.ScanBtn.UseVisualStyleBackColor = false;
			this.ScanBtn.Click += new System.EventHandler(this.ScanBtn_Click);
			// 
			// TimeIntervalBox
			// 
			this.TimeIntervalBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.TimeIntervalBox.Location = new System.Drawing.Point(190, 17);
			this.TimeIntervalBox.Maximum = new System.Decimal(new int[] {
																			10000,
																			0,
																			0,
																			0});
			this.TimeIntervalBox.Minimum = new System.Decimal(new int[] {
																			1,
																			0,
																			0,
																			0});
			this.TimeIntervalBox.Name = "TimeIntervalBox";
			this.TimeIntervalBox.Size = new System.Drawing.Size(44, 20);
			this.TimeIntervalBox.TabIndex = 13;
			this.TimeIntervalBox.Value = new System.Decimal(new int[] {
																		  1,
																		  0,
																		  0,
																		  0});
			// 
			// EnableScanBox
			// 
			this.EnableScanBox.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.EnableScanBox.Location = new System.Drawing.Point(20, 18);
			this.EnableScanBox.Name = "EnableScanBox";
			this.EnableScanBox.Size = new System.Drawing.Size(57, 16);
			this.EnableScanBox.TabIndex = 19;
			this.EnableScanBox.Text = "Enable";
			this.EnableScanBox.CheckedChanged += new System.EventHandler(this.EnableScanBox_CheckedChanged);
			// 
			// contextMenu2
			// 
			this.contextMenu2.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.AddServerMenuItem,
																						 this.menuItem1,
																						 this.ListenMenuItem,
																						 this.EnqueueMenuItem,
																						 this.CopyIPMenuItem,
																						 this.menuItem3,
																						 this.DeleteMenuItem});
			// 
			// AddServerMenuItem
			// 
			this.AddServerMenuItem.Index = 0;
			this.AddServerMenuItem.Text = "Add Server";
			this.AddServerMenuItem.Click += new System.EventHandler(this.AddServerMenuItem_Click);
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 1;
			this.menuItem1.Text = "-";
			// 
			// ListenMenuItem
			// 
			this.ListenMenuItem.DefaultItem = true;
			this.ListenMenuItem.Enabled = false;
			this.ListenMenuItem.Index = 2;
			this.ListenMenuItem.Shortcut = System.Windows.Forms.Shortcut.F5;
			this.ListenMenuItem.Text = "&Listen in WinAmp";
			this.ListenMenuItem.Visible = false;
			this.ListenMenuItem.Click += new System.EventHandler(this.ListenMenuItem_Click);
			// 
			// EnqueueMenuItem
			// 
			this.EnqueueMenuItem.Enabled = false;
			this.EnqueueMenuItem.Index = 3;
			this.EnqueueMenuItem.Text = "&Enqueue in Winamp";
			this.EnqueueMenuItem.Visible = false;
			this.EnqueueMenuItem.Click += new System.EventHandler(this.EnqueueMenuItem_Click);
			// 
			// CopyIPMenuItem
			// 
			this.CopyIPMenuItem.Index = 4;
			this.CopyIPMenuItem.Text = "Copy IP";
			this.CopyIPMenuItem.Click += new System.EventHandler(this.CopyIPMenuItem_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 5;
			this.menuItem3.Text = "-";
			// 
			// DeleteMenuItem
			// 
			this.DeleteMenuItem.Index = 6;
			this.DeleteMenuItem.Text = "Delete";
			this.DeleteMenuItem.Click += new System.EventHandler(this.DeleteMenuItem_Click);
			// 
			// timer1
			// 
			this.timer1.Interval = 10000;
			// 
			// notifyIcon1
			// 
			this.notifyIcon1.ContextMenu = this.contextMenu1;
			this.notifyIcon1.Visible = true;
			this.notifyIcon1.DoubleClick += new System.EventHandler(this.notifyIcon1_DoubleClick);
			// 
			// contextMenu1
			// 
			this.contextMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.miScan,
																						 this.miProperties,
																						 this.menuItem4,
																						 this.AboutMenuItem,
																						 this.menuItem2,
																						 this.miExit});
			// 
			// miScan
			// 
			this.miScan.Index = 0;
			this.miScan.Text = "Scan";
			this.miScan.Click += new System.EventHandler(this.ScanBtn_Click);
			// 
			// miProperties
			// 
			this.miProperties.Index = 1;
			this.miProperties.Text = "Properties";
			this.miProperties.Click += new System.EventHandler(this.miProperties_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 4;
			this.menuItem2.Text = "-";
			// 
			// miExit
			// 
			this.miExit.Index = 5;
			this.miExit.Text = "Exit";
			this.miExit.Click += new System.EventHandler(this.miExit_Click);
			// 
			// menuItem4
			// 
			this.menuItem4.Index = 2;
			this.menuItem4.Text = "-";
			// 
			// AboutMenuItem
			// 
			this.AboutMenuItem.Index = 3;
			this.AboutMenuItem.Text = "About..";
			this.AboutMenuItem.Click += new System.EventHandler(this.AboutMenuItem_Click);
			// 
			// MainNewForm
			// 
			this.ClientSize = new System.Drawing.Size(262, 246);
			this.Name = "MainNewForm";
			((System.ComponentModel.ISupportInitialize)(this.ClosePictureBtn)).EndInit();
			this.TransparentPanel.ResumeLayout(false);
			this.TransparentPanel.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.TimeIntervalBox)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// The constructor already starts the first scan before the message loop begins.
			Application.Run(new MainNewForm());
		}

		/// <summary>
		/// Enabled is set to the connect outcome by ScanServer on a worker thread.
		/// </summary>
		public class Server
		{
			public IPAddress IP;
			public int Port;
			public bool Enabled;

			public Server(IPAddress ip, int port, bool enabled)
			{
				IP = ip;
				Port = port;
				Enabled = enabled;
			}
		}

		private delegate void AddLogDelegate(IPAddress ip, int errCode, string errMessage);

		/// <summary>
		/// Carries one log line and its server to ShowProgress; Cancel is set there from the state
		/// field.
		/// </summary>
		private class ShowProgressArgs:EventArgs
		{
			public string LogMessage;
			public Server server;
			public bool Cancel;
			public bool ScanComplete;

			public ShowProgressArgs(string logMessage, Server server)
			{
				LogMessage = logMessage;
				this.server = server;
			}
		}
		
		/// <summary>
		/// Result stays false and Message empty until ScanServer fills them in.
		/// </summary>
		public class ScanResult
		{
			Server server;
			bool result;
			string message = "";

			public ScanResult(Server server)
			{
				this.server = server;
			}

			public ScanResult(Server server, bool result, string message)
			{
				this.server = server;
				this.result = result;
				this.message = message;
			}

			public Server Server
			{
				set { server = value; }
				get { return server; }
			}

			public bool Result
			{
				set { result = value; }
				get { return result; }
			}

			public string Message
			{
				set { message = value; }
				get { return message; }
			}
		}

		/// <summary>
		/// BeginInvoke on ScanServerDelegate runs ScanServer on a thread-pool thread; the other two
		/// delegates marshal calls onto the UI thread.
		/// </summary>
		private delegate void ShowProgressHandler(object sender, ShowProgressArgs e);
        private delegate void ScanAllDelegate(ArrayList servers);
        private delegate ScanResult ScanServerDelegate(Server server);
		/// <summary>
		/// Holds the last line built by AddLog.
		/// </summary>
		private string myStatus = "";

		/// <summary>
		/// Construct the main form.
		/// Tasks include: loading the tray icons,
		/// looking up WinAmp,
		/// loading the user preferences and modifying the UI as necessary,
		/// and starting the first scan.
		/// </summary>
		public MainNewForm()
		{
			// A failed icon load is reported in a message box and construction continues.
			try 
			{
				this.radioOn        = new Icon(this.GetType().Assembly.GetManifestResourceStream("CyviTia.radioon.ico"));
				this.radioOnPartial = new Icon(this.GetType().Assembly.GetManifestResourceStream("CyviTia.radioonp.ico"));
				this.radioOff       = new Icon(this.GetType().Assembly.GetManifestResourceStream("CyviTia.radiooff.ico"));
			}
			catch (Exception e) 
			{
				MessageBox.Show(e.Message, "Error Loading Some Resources!");
			}

			// Required for Windows Form Designer support
			InitializeComponent();

			listView1.ContextMenu = contextMenu2;

			// Shows offline until scan results arrive.
			notifyIcon1.Icon = radioOff;

			
			winAmpPath = null;
			#region
			// Reads the key's default value, which holds the executable path passed to Process in
			// PlayInWinAmp.
			RegistryKey winAmpKey = Registry.ClassesRoot.
				OpenSubKey(@"CLSID\{46986115-84D6-459c-8F95-52DD653E532E}\LocalServer32");
			if (winAmpKey != null)
				winAmpPath = winAmpKey.GetValue("");
			#endregion

			if (winAmpPath != null)
			{
				ListenMenuItem.Enabled = EnqueueMenuItem.Enabled = true;
			}

			//Load the user preferences and modify the UI accordingly
			CheckRegistryEntry();
			// A Windows Forms timer ticks through the message loop, so no tick can fire inside the
			// constructor and attaching the handler after enabling is harmless.
			timer1.Enabled = true;
			timer1.Tick += new EventHandler(timer1_Tick);
			// Raises CheckedChanged, which enables the interval box.
			EnableScanBox.Checked = true;

			//start the first scan
			CreateHandle();	// its results come back to this thread through the handle
			// Without a handle InvokeRequired returns false on worker threads, so callbacks
			// arriving before the form is shown would touch controls directly.
			StartScanThread();
		}

		private void SaveToRegistry()
		{
			RegistryKey software = Registry.CurrentUser.OpenSubKey("Software", true);
			RegistryKey rk = software.OpenSubKey("CyviTia");
			if (rk == null) rk = software.CreateSubKey("CyviTia");

			RegistryKey rkServerStatus = rk.OpenSubKey("ServerStatus", true);
			if (rkServerStatus == null)	rkServerStatus = rk.CreateSubKey("ServerStatus");

			rkServerStatus.SetValue("Interval", TimeIntervalBox.Value.ToString());
			// The box has no decimal places and ranges from 1 to 10000, so the timer gets 1000 to
			// 10000000 ms; 30 seconds gives 30000.
			timer1.Interval = 1000 * int.Parse(TimeIntervalBox.Value.ToString());

			RegistryKey rkHosts = rkServerStatus.OpenSubKey("Hosts", true);
			if (rkHosts == null)
				rkHosts = rkServerStatus.CreateSubKey("Hosts");
			// Clearing first stops deleted list items from coming back at the next load.
			foreach (string name in rkHosts.GetValueNames())
				rkHosts.DeleteValue(name, false);
			
			foreach (ListViewItem item in listView1.Items)
			{
				string value = "", vName, vIP, vPort;
				bool vChecked;
				vName = item.SubItems[0].Text;
				vIP = item.SubItems[1].Text;
				vPort = item.SubItems[2].Text;
				vChecked = item.Checked;
				string vState = "0";
				if (vChecked) vState = "1";
				value = vIP + ":" + vPort + ":" + vState;		// format "ip:port:1"
				rkHosts.SetValue(vName, value);
			}
		}

		private void CheckRegistryEntry()
		{
			RegistryKey software = Registry.CurrentUser.OpenSubKey("Software", true);
			RegistryKey rk = software.OpenSubKey("CyviTia");
			if (rk == null) rk = software.CreateSubKey("CyviTia");

			RegistryKey rkServerStatus = rk.OpenSubKey("ServerStatus", true);
			if (rkServerStatus == null)	rkServerStatus = rk.CreateSubKey("ServerStatus");

			object v = rkServerStatus.GetValue("Interval");
			if (v == null)
			{
				rkServerStatus.SetValue("Interval", "60");
				v = "60";
			}
			timer1.Interval = 1000 * int.Parse(v.ToString());
			// NumericUpDown throws ArgumentOutOfRangeException for a stored value outside 1 to
			// 10000.
			TimeIntervalBox.Value = int.Parse(v.ToString());


			RegistryKey rkHosts = rkServerStatus.OpenSubKey("Hosts", true);
			if (rkHosts == null)
				rkHosts = rkServerStatus.CreateSubKey("Hosts");
			// With zero stored hosts the list is left as it is.
			if (rkHosts.ValueCount > 0)
			{
				listView1.Items.Clear();
				foreach (string name in rkHosts.GetValueNames())
				{
					string value, vName, vIP, vPort;
					bool vChecked = false;

					value = rkHosts.GetValue(name).ToString();
					int i = value.IndexOf(":");
					int j = value.LastIndexOf(":");
					vName = name;
					vIP = value.Substring(0, i);
					vPort = value.Substring(i+1, j-i-1);
					if (value.Substring(j+1) == "1")
						vChecked = true;

					// Image 0 stands for not yet reachable; ScanServerCallback sets 1 on success.
					ListViewItem lvi = new ListViewItem(vName, 0);
					lvi.SubItems.Add(vIP);
					lvi.SubItems.Add(vPort);
					lvi.Checked = vChecked;
					listView1.Items.Add(lvi);
				}
			}
		}

		private bool ScanEnabled 
		{
			get {return EnableScanBox.Checked;}
		}

		/// <summary>
		/// GetNewServer fills the three ref values; the new item is checked but stays out of the
		/// registry until Apply.
		/// </summary>
		private void AddServerMenuItem_Click(object sender, EventArgs e)
		{
			string name="",ip="";
			int port=0;
			if (AddServerForm.GetNewServer(ref name, ref ip, ref port))
			{
				ListViewItem lvi = new ListViewItem(name, 0);
				lvi.SubItems.Add(ip);
				lvi.SubItems.Add(port.ToString());
				lvi.Checked = true;
				listView1.Items.Add(lvi);
			}
		}

		// Apply user interface changes - 
		// save to registry 
		// and change scanning interval
		private void ApplyBtn_Click(object sender, System.EventArgs e)
		{
			SaveToRegistry();
		}

		private void ScanBtn_Click(object sender, System.EventArgs e)
		{
			StartScanThread();
		}

		private void EnableScanBox_CheckedChanged(object sender, EventArgs e)
		{
			TimeIntervalBox.Enabled = EnableScanBox.Checked;
		}

		private void timer1_Tick(object sender, EventArgs e)
		{
			if (ScanEnabled)
				StartScan();
		}

		private void StartScan()
		{
			StartScanThread();
		}

		/// <summary>
		/// Clears the log, shows the count from the previous results in the tooltip, and starts one
		/// asynchronous ScanServer per checked item. The delegate goes in as AsyncState so the
		/// callback can call EndInvoke on it. Bad IP or port text throws FormatException and stops
		/// the loop for the items after it. A new scan does not wait for earlier ones.
		/// </summary>
		public void StartScanThread()
		{
			LogBox.Clear();

			notifyIcon1.Text = this.AvailableServersCount.ToString() +
				" серверов доступно. Сканирую..";
			ArrayList servers = new ArrayList();
			foreach (ListViewItem lvi in listView1.Items)
			{
				if (lvi.Checked)
				{
					Server server = new Server(IPAddress.Parse(lvi.SubItems[1].Text), int.Parse(lvi.SubItems[2].Text), false);
					servers.Add(server);
					ScanServerDelegate processDelegate = new ScanServerDelegate(this.ScanServer);
					processDelegate.BeginInvoke(server, new AsyncCallback(this.ScanServerCallback), processDelegate);
				}
			}
		}

		// Try to connect to the server's port.
		// Any exception is caught and its message
		// is returned in the scan result.
		private ScanResult ScanServer(Server server)
		{
			// Runs on a worker thread and blocks in Connect. On success Result and Server.Enabled
			// become true; on an exception Result stays false and Message holds the exception
			// text. The socket is IPv4, so an IPv6 address ends in the catch.
			ScanResult result = new ScanResult(server);

			IPEndPoint ipe = new IPEndPoint(server.IP, server.Port);
			Socket tSocket = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
			try
			{
				tSocket.Connect(ipe);

				result.Result = tSocket.Connected;
				result.Server.Enabled = result.Result;
				result.Message = (result.Result)? "OK\r\n" : "Не удалось соединиться\r\n"; 
			}
			catch (Exception exc)
			{
				result.Message = exc.Message;
			}
			finally
			{
				// Closing in finally releases the socket on both paths.
				tSocket.Close();
				
				// форсируем сборку мусора, каждый раз выделяется не мало памяти...
				System.GC.Collect();
			}
			return result;
		}

		/// <summary>
		/// Marshals to the UI thread, ends the ScanAllDelegate call taken from AsyncState, and
		/// appends a completion marker.
		/// </summary>
		private void ScanAllCallback(IAsyncResult result)
		{
			if(this.InvokeRequired)
				this.Invoke(new AsyncCallback(this.ScanAllCallback), new object[] {result});
			else
			{
				lock (LogBox)
				{
					ScanAllDelegate processDelegate = (ScanAllDelegate)result.AsyncState;
					processDelegate.EndInvoke(result);
					LogBox.Text += "\r\n == Scan complete == ";
				}
			}
		}

		// Append a timestamped line with the server's
		// address and message to the log box.
		private void AddLog(IPAddress ip, int errCode, string errMessage)
		{
			// Off the UI thread it re-enters itself through Invoke. Time fields are not
			// zero-padded, so 9:05:03 prints as "9:5:3".
			if (this.InvokeRequired)
				this.Invoke(new AddLogDelegate(this.AddLog),new object[]{ip,errCode,errMessage});
			else
			{
				if (errCode == -1)
				{
					notifyIcon1.Icon = radioOnPartial;
				}
				DateTime d = DateTime.Now;
				myStatus = "> " + d.Hour + ":" + d.Minute + ":" + d.Second + " " 
					+ ip.ToString() + " " + errMessage + "\r\n";
				LogBox.AppendText(myStatus);
			}
		}
		
		/// <summary>
		/// Counts checked items whose Tag is true; items without a result yet have a null Tag and
		/// are not counted.
		/// </summary>
		private int AvailableServersCount
		{
			get
			{
				int total = 0;
				foreach (ListViewItem item in listView1.Items)
				{
					if (item.Checked && item.Tag != null && Convert.ToBoolean(item.Tag))
					{
						total++;
					}
				}
				return total;
			}
		}

		/// <summary>
		/// Counts checked items whatever their last result.
		/// </summary>
		private int ServersToCheckCount
		{
			get
			{
				int total = 0;
				foreach (ListViewItem item in listView1.Items)
				{
					if (item.Checked)
					{
						total++;
					}
				}
				return total;
			}
		}
		
		// Update the main UI with the result of the 
		// current server scan
		private void ScanServerCallback(IAsyncResult result)
		{
			// Invoke blocks the worker until the UI thread has handled the result. Every item
			// whose IP text equals IPAddress.ToString() and whose port matches gets the result, so
			// duplicate entries share it.
			if(this.InvokeRequired)
			{
				this.Invoke(new AsyncCallback(ScanServerCallback), new object[] {result});
			}
			else
			{
				ScanServerDelegate d = (ScanServerDelegate)result.AsyncState;
				ScanResult res = d.EndInvoke(result);
			
				AddLog(res.Server.IP, 0 , res.Message);
			
				if (res.Result == false)
				{
					notifyIcon1.ShowBalloonTip(8000, "Server Status", 
						"Сервер " + res.Server.IP.ToString() + " не доступен", ToolTipIcon.Warning);
				}

				foreach (ListViewItem lvi in listView1.Items)
				{
					if (lvi.SubItems[1].Text == res.Server.IP.ToString() &&
						int.Parse(lvi.SubItems[2].Text) == res.Server.Port)
					{
						lvi.Tag = res.Result;
						lvi.ImageIndex = (res.Result)? 1 : 0;
					}
				}
			
				// Now on the UI thread, so ShowProgress runs directly.
				this.ShowProgress(Thread.CurrentThread, new ShowProgressArgs("Scan " + res.Server.IP.ToString() + " complete..\r\n", res.Server));
			}
		}

		/// <summary>
		/// Off the UI thread it queues itself with non-blocking BeginInvoke. Icon choice: 3 checked
		/// and 3 up gives radioOn, 3 checked and 1 up gives radioOnPartial, none up or none checked
		/// gives radioOff.
		/// </summary>
		private void ShowProgress(object sender, ShowProgressArgs e)
		{
			if (this.InvokeRequired)
				this.BeginInvoke(new ShowProgressHandler(ShowProgress), new object[] {sender, e});
			else 
			{
				LogBox.Text += e.LogMessage;
				e.Cancel = (state == ScanState.Canceled);
				notifyIcon1.Text = this.AvailableServersCount.ToString() +
					" серверов доступно";
				if (this.ServersToCheckCount == 0 || this.AvailableServersCount == 0)
				{
					notifyIcon1.Icon = radioOff;
				}
				else if (this.ServersToCheckCount == this.AvailableServersCount)
				{
					notifyIcon1.Icon = radioOn;
				}
				else
				{
					notifyIcon1.Icon = radioOnPartial;
				}
			}
		}

		private void miProperties_Click(object sender, EventArgs e)
		{
			ShowForm();
		}

		private void ListenMenuItem_Click(object sender, EventArgs e)
		{
			if (listView1.SelectedItems.Count > 0)
				PlayInWinAmp("http://" + listView1.SelectedItems[0].SubItems[1].Text
					+ ":" + listView1.SelectedItems[0].SubItems[2].Text);
		}

		/// <summary>
		/// The "/ADD " prefix goes before the same URL as the other menu item.
		/// </summary>
		private void EnqueueMenuItem_Click(object sender, EventArgs e)
		{
			if (listView1.SelectedItems.Count > 0)
				PlayInWinAmp("/ADD http://" + listView1.SelectedItems[0].SubItems[1].Text
					+ ":" + listView1.SelectedItems[0].SubItems[2].Text);
		}

		// run WinAmp with the given arguments
		private void PlayInWinAmp(string arg)
		{
			// Only Win32Exception is caught, and a message appears only for the two known codes.
			try
			{
				Process p = new Process();
				p.StartInfo.FileName = winAmpPath.ToString();
				p.StartInfo.Arguments = arg;
				p.StartInfo.UseShellExecute = true;
				p.Start();
			}
			catch (Win32Exception e)
			{
				if (e.NativeErrorCode == ERROR_FILE_NOT_FOUND)
				     MessageBox.Show(e.Message + ". "+ "WinAmp not installed.");
				else if (e.NativeErrorCode == ERROR_ACCESS_DENIED)
					MessageBox.Show(e.Message + ". "+ "You do not have permission to execute this file.");			
			}
		}

		/// <summary>
		/// Removes the first selected item; the stored list changes only after Apply.
		/// </summary>
		private void DeleteMenuItem_Click(object sender, EventArgs e)
		{
			if (listView1.SelectedItems.Count > 0)
			{
				// удаляем из списка с помощью SelectedItems[0] ,
				// а не SelectedIndices[0], т.к. юзер мог отсортировать список
				listView1.SelectedItems[0].Remove();
			}
		}

		/// <summary>
		/// Toggles between hiding and showing depending on whether WindowState is Normal.
		/// </summary>
		private void notifyIcon1_DoubleClick(object sender, System.EventArgs e)
		{
			if (WindowState == FormWindowState.Normal)
				HideForm();
			else
				ShowForm();
		}

		/// <summary>
		/// Hiding the tray icon first keeps it from lingering in the notification area after exit.
		/// </summary>
		private void miExit_Click(object sender, EventArgs e)
		{
			timer1.Enabled = false;
			notifyIcon1.Visible = false;
			Application.Exit();
		}

		/// <summary>
		/// Copies "ip:port" of the first selected item.
		/// </summary>
		private void CopyIPMenuItem_Click(object sender, EventArgs e)
		{
			if (this.InvokeRequired)
				this.Invoke(new EventHandler(CopyIPMenuItem_Click), new object[] {sender, e});
			else
			{
				if (listView1.SelectedItems.Count > 0)
					Clipboard.SetDataObject(listView1.SelectedItems[0].SubItems[1].Text + ":" 
						+ listView1.SelectedItems[0].SubItems[2].Text);
			}
		}

		private void AboutMenuItem_Click(object sender, EventArgs e)
		{
			MessageBox.Show("ServerStatus, 2004 http://www.monitor-tools.example", "About", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);			
		}

		/// <summary>
		/// ShowProgress compares the current value with Canceled.
		/// </summary>
		private enum ScanState
		{
			Pending,
			Scanning,
			Canceled
		}
    }
}
