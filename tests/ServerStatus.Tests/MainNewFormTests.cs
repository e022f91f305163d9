/*
 * Builds MainNewForm directly, shows it and pumps its messages while waiting for effects in the
 * log box, the list rows, the tray icon and the registry. The constructor moves the user's
 * settings key to a backup name. Dispose stops the listeners, moves the settings back and undoes
 * any WinAmp registration a test made. Servers are saved as name to "ip:port:flag" values, where
 * flag 1 makes a checked row. Loopback listeners give ports that accept connections, and a stopped
 * one gives a refused port. Tests run one at a time because they share the registry, the clipboard
 * and the message loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using CyviTia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServerStatus.Tests
{
	/// <summary>
	/// The jobs of MainNewForm, made as Main makes it and driven through its controls and menus.
	/// Each test leaves HKCU\Software\CyviTia and WinAmp's key in HKCR as it found them.
	/// </summary>
	public class MainNewFormTests : IDisposable
	{
		/// <summary>
		/// The program's own values sit under its ServerStatus subkey, as Save and the asserts
		/// show.
		/// </summary>
		private const string SETTINGS = @"Software\CyviTia";
		/// <summary>
		/// The menu items for WinAmp read this key's LocalServer32 default value to find the
		/// program to start.
		/// </summary>
		private const string WINAMP = @"CLSID\{46986115-84D6-459c-8F95-52DD653E532E}";
		private const string BACKUP = ".tests-backup";
		/// <summary>
		/// Holds every listener Listen opened, so that Dispose can stop them all.
		/// </summary>
		private readonly List<TcpListener> listeners = new List<TcpListener>();
		/// <summary>
		/// Set by RegisterWinAmp so that Dispose knows a backup must be moved back.
		/// </summary>
		private bool winAmpMoved;
		/// <summary>
		/// True when no CLSID key existed before the test, so Dispose removes the whole tree it
		/// created.
		/// </summary>
		private bool clsidMade;

		public MainNewFormTests()
		{
			// When there are no settings, Move only clears the backup name, so each test starts
			// with no saved settings.
			Move(Registry.CurrentUser, SETTINGS, SETTINGS + BACKUP);
		}

		public void Dispose()
		{
			foreach (TcpListener listener in listeners)
				listener.Stop();
			// Moving the backup back first deletes whatever the test wrote. With no backup, the
			// settings key is simply removed.
			Move(Registry.CurrentUser, SETTINGS + BACKUP, SETTINGS);
			if (winAmpMoved)
				Move(Registry.ClassesRoot, WINAMP + BACKUP, WINAMP);
			if (clsidMade)
				Registry.ClassesRoot.DeleteSubKeyTree("CLSID", false);
		}

		[Fact]
		public void StartLoadsSavedServersAndIntervalAndScansCheckedOnes()
		{
			int port = Listen();
			// The unchecked Idle row points at port 1. The test expects it to stay unchecked and
			// never to be scanned.
			Save("30", "Up", "127.0.0.1:" + port + ":1", "Idle", "127.0.0.1:1:0");
			using (MainNewForm form = Open())
			{
				Assert.Equal(30m, Get<NumericUpDown>(form, "TimeIntervalBox").Value);
				ListViewItem up = Row(form, "Up");
				Assert.Equal("127.0.0.1", up.SubItems[1].Text);
				Assert.Equal(port.ToString(), up.SubItems[2].Text);
				Assert.True(up.Checked);
				Assert.False(Row(form, "Idle").Checked);
				// ImageIndex 1 marks a reachable server. The scan that starts with the form sets
				// it later, so the test waits for it.
				WaitFor(() => up.ImageIndex == 1);
			}
		}

		[Fact]
		public void StartWritesInterval60WhenNoneIsSaved()
		{
			using (MainNewForm form = Open())
			{
				Assert.Equal(60m, Get<NumericUpDown>(form, "TimeIntervalBox").Value);
				// The interval is written as a string, not as a number.
				Assert.Equal("60", Registry.CurrentUser.OpenSubKey(SETTINGS + @"\ServerStatus").GetValue("Interval"));
			}
		}

		[Fact]
		public void ScanButtonLogsAndMarksEachCheckedServer()
		{
			Save("60", "Up", "127.0.0.1:" + Listen() + ":1", "Down", "127.0.0.1:" + ClosedPort() + ":1",
				"Idle", "127.0.0.1:" + Listen() + ":0");
			using (MainNewForm form = Open())
			{
				// Waits for the start-up scan to finish both checked rows before the marks are
				// cleared.
				Scanned(form, 2);
				// Clearing the marks to -1 shows that the button's scan sets them again.
				Row(form, "Up").ImageIndex = Row(form, "Down").ImageIndex = -1;
				Get<Button>(form, "ScanBtn").PerformClick();
				Scanned(form, 2);
				// The log is expected to hold only this scan's two "complete" lines, with no third
				// one within 300 ms, so the unchecked row is not scanned.
				Assert.False(Pump(() => Regex.Matches(Log(form), "complete").Count > 2, 300));
				Assert.Matches(@"> \d+:\d+:\d+ 127\.0\.0\.1 OK", Log(form));
				// The expected text is built from the SocketException message, so it matches the
				// platform's wording for a refused connection.
				Assert.Contains("127.0.0.1 " + new SocketException((int)SocketError.ConnectionRefused).Message, Log(form));
				Assert.Equal(1, Row(form, "Up").ImageIndex);
				Assert.Equal(0, Row(form, "Down").ImageIndex);
				Assert.Equal(0, Row(form, "Idle").ImageIndex);
				// One of the two checked servers is up, which gives the partial icon. The tray
				// text carries the count of reachable servers.
				Assert.Same(Field(form, "radioOnPartial"), Tray(form).Icon);
				Assert.Equal("1 серверов доступно", Tray(form).Text);
			}
		}

		[Fact]
		public void TrayIconShowsAllUpThenNoneUp()
		{
			Save("60", "Up", "127.0.0.1:" + Listen() + ":1");
			using (MainNewForm form = Open())
			{
				Scanned(form, 1);
				Assert.Same(Field(form, "radioOn"), Tray(form).Icon);
				// With its only listener stopped, the next scan finds no server up, which gives
				// the off icon.
				listeners[0].Stop();
				Get<Button>(form, "ScanBtn").PerformClick();
				Scanned(form, 1);
				Assert.Same(Field(form, "radioOff"), Tray(form).Icon);
			}
		}

		[Fact]
		public void TrayScanScansCheckedServers()
		{
			Save("60", "Up", "127.0.0.1:" + Listen() + ":1");
			using (MainNewForm form = Open())
			{
				Scanned(form, 1);
				Row(form, "Up").ImageIndex = -1;
				Item(Tray(form).ContextMenu, "Scan").PerformClick();
				Scanned(form, 1);
				Assert.Contains("127.0.0.1 OK", Log(form));
				Assert.Equal(1, Row(form, "Up").ImageIndex);
			}
		}

		[Fact]
		public void TimerScansOnlyWhileEnabled()
		{
			// An interval of one second makes the timer scan often enough to observe.
			Save("1", "Up", "127.0.0.1:" + Listen() + ":1");
			using (MainNewForm form = Open())
			{
				Scanned(form, 1);
				CheckBox enable = Get<CheckBox>(form, "EnableScanBox");
				enable.Checked = false;
				Assert.False(Get<NumericUpDown>(form, "TimeIntervalBox").Enabled);
				Get<TextBox>(form, "LogBox").Clear();
				// A silent 1.5 s, longer than the 1 s interval, shows that the timer stopped
				// scanning.
				Assert.False(Pump(() => Log(form) != "", 1500));
				enable.Checked = true;
				Assert.True(Get<NumericUpDown>(form, "TimeIntervalBox").Enabled);
				Scanned(form, 1);
			}
		}

		[Fact]
		public void AddServerAddsACheckedRow()
		{
			using (MainNewForm form = Open())
			{
				// Fill enters port 8000 and presses OK, so the new row should carry 8000 and be
				// checked.
				Click(Item(form, "Add Server"), delegate(Form dialog) { Fill(dialog, "Radio", "127.0.0.1"); });
				ListViewItem row = Row(form, "Radio");
				Assert.Equal("127.0.0.1", row.SubItems[1].Text);
				Assert.Equal("8000", row.SubItems[2].Text);
				Assert.True(row.Checked);
			}
		}

		[Fact]
		public void AddServerRefusesBadIpAndEmptyNameAndCancelAddsNothing()
		{
			using (MainNewForm form = Open())
			{
				List<Form> seen = new List<Form>();
				// The bad IP gets a message box and the same dialog comes back. The empty name
				// does the same, and then Cancel ends the sequence.
				Click(Item(form, "Add Server"),
					delegate(Form dialog) { seen.Add(dialog); Fill(dialog, "Radio", "300.1.1.1"); },
					delegate(Form message) { seen.Add(message); message.Close(); },
					delegate(Form dialog) { seen.Add(dialog); Fill(dialog, "", "127.0.0.1"); },
					delegate(Form message) { seen.Add(message); message.Close(); },
					delegate(Form dialog) { seen.Add(dialog); Get<Button>(dialog, "CancelBtn").PerformClick(); });
				Assert.IsType<AddServerForm>(seen[0]);
				Assert.IsNotType<AddServerForm>(seen[1]);
				// The same dialog instance at steps 0, 2 and 4 proves that the refused inputs kept
				// it open.
				Assert.Same(seen[0], seen[2]);
				Assert.IsNotType<AddServerForm>(seen[3]);
				Assert.Same(seen[0], seen[4]);
				Assert.Empty(Get<ListView>(form, "listView1").Items);
			}
		}

		[Fact]
		public void ApplySavesIntervalAndRowsUnderTheirNamesAndDropsRemovedOnes()
		{
			Save("60", "First", "127.0.0.1:1:1", "Second", "127.0.0.1:2:0", "Gone", "127.0.0.1:3:1");
			using (MainNewForm form = Open())
			{
				// Renaming a row changes the value name under which Apply saves it.
				Row(form, "First").Text = "Renamed";
				Row(form, "Gone").Remove();
				Get<NumericUpDown>(form, "TimeIntervalBox").Value = 42;
				Get<Button>(form, "ApplyBtn").PerformClick();
				// The timer runs in milliseconds, so 42 seconds becomes 42000.
				Assert.Equal(42000, ((System.Windows.Forms.Timer)Field(form, "timer1")).Interval);
			}
			RegistryKey key = Registry.CurrentUser.OpenSubKey(SETTINGS + @"\ServerStatus");
			Assert.Equal("42", key.GetValue("Interval"));
			RegistryKey hosts = key.OpenSubKey("Hosts");
			// Only two values remain, so Apply rewrites Hosts instead of adding to the old values.
			Assert.Equal(2, hosts.ValueCount);
			Assert.Equal("127.0.0.1:1:1", hosts.GetValue("Renamed"));
			Assert.Equal("127.0.0.1:2:0", hosts.GetValue("Second"));

			// an interval typed as 0 is taken as the box's least, 1 second, and the next start loads it
			using (MainNewForm form = Open())
			{
				Get<NumericUpDown>(form, "TimeIntervalBox").Text = "0";
				Get<Button>(form, "ApplyBtn").PerformClick();
			}
			// The 1 second saved above gives a timer interval of 1000 ms.
			using (MainNewForm form = Open())
				Assert.Equal(1000, ((System.Windows.Forms.Timer)Field(form, "timer1")).Interval);
		}

		[Fact]
		public void DeleteRemovesTheSelectedRow()
		{
			Save("60", "Keep", "127.0.0.1:1:0", "Drop", "127.0.0.1:2:0");
			using (MainNewForm form = Open())
			{
				Row(form, "Drop").Selected = true;
				Item(form, "Delete").PerformClick();
				Assert.Null(Row(form, "Drop"));
				Assert.NotNull(Row(form, "Keep"));
			}
		}

		[Fact]
		public void CopyIPPutsIpAndPortOnTheClipboard()
		{
			Save("60", "Radio", "127.0.0.1:8000:0");
			using (MainNewForm form = Open())
			{
				Row(form, "Radio").Selected = true;
				Item(form, "Copy IP").PerformClick();
				// Only ip:port goes on the clipboard, without the checked flag.
				Assert.Equal("127.0.0.1:8000", Clipboard.GetText());
			}
		}

		[Fact]
		public void ListenAndEnqueueStartTheRegisteredWinAmp()
		{
			string log = Path.GetTempFileName();
			// The stub started by the form inherits this variable and writes its arguments to the
			// file it names.
			Environment.SetEnvironmentVariable("WINAMP_STUB_LOG", log);
			RegisterWinAmp(Stub());
			Save("60", "Radio", "127.0.0.1:8000:0");
			using (MainNewForm form = Open())
			{
				Row(form, "Radio").Selected = true;
				Assert.True(Item(form, "&Listen in WinAmp").Enabled);
				Item(form, "&Listen in WinAmp").PerformClick();
				// Listen passes the URL alone. Enqueue then adds a line with /ADD in front of the
				// same URL.
				WaitFor(() => File.ReadAllText(log) == "http://127.0.0.1:8000\n");
				Item(form, "&Enqueue in Winamp").PerformClick();
				WaitFor(() => File.ReadAllText(log) == "http://127.0.0.1:8000\n/ADD http://127.0.0.1:8000\n");
			}
			File.Delete(log);
		}

		[Fact]
		public void WinAmpItemsStayDisabledWhenNothingIsRegistered()
		{
			// With null, the key is only moved aside, so nothing is registered.
			RegisterWinAmp(null);
			using (MainNewForm form = Open())
			{
				Assert.False(Item(form, "&Listen in WinAmp").Enabled);
				Assert.False(Item(form, "&Enqueue in Winamp").Enabled);
			}
		}

		[Fact]
		public void ClosePictureHidesAndTrayShowsTheWindow()
		{
			using (MainNewForm form = Open())
			{
				// PictureBox has no PerformClick, so its protected OnClick is called through
				// reflection.
				typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
					.Invoke(Get<PictureBox>(form, "ClosePictureBtn"), new object[] { EventArgs.Empty });
				Assert.False(form.Visible);
				// Each double-click on the tray icon toggles the window between hidden and shown.
				MethodInfo doubleClick = typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance);
				doubleClick.Invoke(Tray(form), new object[] { EventArgs.Empty });
				Assert.True(form.Visible);
				Assert.Equal(FormWindowState.Normal, form.WindowState);
				doubleClick.Invoke(Tray(form), new object[] { EventArgs.Empty });
				Assert.False(form.Visible);
				Item(Tray(form).ContextMenu, "Properties").PerformClick();
				Assert.True(form.Visible);
			}
		}

		[Fact]
		public void AboutShowsTheAboutBox()
		{
			using (MainNewForm form = Open())
			{
				string title = null;
				Click(Item(Tray(form).ContextMenu, "About.."), delegate(Form box) { title = box.Text; box.Close(); });
				Assert.Equal("About", title);
			}
		}

		[Fact]
		public void ExitEndsTheProgram()
		{
			// the program's own thread, as Main runs it
			Thread program = new Thread(delegate()
			{
				MainNewForm form = new MainNewForm();
				// Shown is raised once the message loop is running, so Exit is clicked from inside
				// the loop.
				form.Shown += delegate { Item(Tray(form).ContextMenu, "Exit").PerformClick(); };
				Application.Run(form);
			});
			program.IsBackground = true;
			program.Start();
			Assert.True(program.Join(10000));
		}

		private static MainNewForm Open()
		{
			// No Application.Run is used here. Tests drive the messages themselves through Pump.
			MainNewForm form = new MainNewForm();
			form.Show();
			return form;
		}

		private static void Save(string interval, params string[] hosts)
		{
			RegistryKey key = Registry.CurrentUser.CreateSubKey(SETTINGS + @"\ServerStatus");
			key.SetValue("Interval", interval);
			RegistryKey rkHosts = key.CreateSubKey("Hosts");
			// Arguments come in name, value pairs. An odd count throws at hosts[i + 1].
			for (int i = 0; i < hosts.Length; i += 2)
				rkHosts.SetValue(hosts[i], hosts[i + 1]);
		}

		// Moves WinAmp's key aside and registers the given program, if any, in its place.
		private void RegisterWinAmp(string path)
		{
			// Checked before Move, which may create CLSID when it makes the backup key.
			clsidMade = Registry.ClassesRoot.OpenSubKey("CLSID") == null;
			Move(Registry.ClassesRoot, WINAMP, WINAMP + BACKUP);
			winAmpMoved = true;
			if (path != null)
				Registry.ClassesRoot.CreateSubKey(WINAMP + @"\LocalServer32").SetValue("", path);
		}

		private static string Stub()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "stubs/winamp")))
				dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			return Path.Combine(dir, "stubs/winamp");
		}

		// Moves a key with its values and subkeys to another name; with nothing to move, `to` is removed.
		private static void Move(RegistryKey root, string from, string to)
		{
			// The target is cleared first so the copy does not merge with older values.
			root.DeleteSubKeyTree(to, false);
			RegistryKey source = root.OpenSubKey(from);
			if (source == null)
				return;
			Copy(source, root.CreateSubKey(to));
			// The source exists at this point, so the throwing form of DeleteSubKeyTree is safe to
			// use.
			root.DeleteSubKeyTree(from);
		}

		private static void Copy(RegistryKey from, RegistryKey to)
		{
			foreach (string name in from.GetValueNames())
				to.SetValue(name, from.GetValue(name), from.GetValueKind(name));
			foreach (string name in from.GetSubKeyNames())
				Copy(from.OpenSubKey(name), to.CreateSubKey(name));
		}

		// A port on 127.0.0.1 that accepts connections until the test ends.
		private int Listen()
		{
			// Port 0 lets the system pick a free port. LocalEndpoint reports it once the listener
			// has started.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			listeners.Add(listener);
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		private int ClosedPort()
		{
			int port = Listen();
			// Stopping the listener at once leaves a port where connections are refused.
			listeners[listeners.Count - 1].Stop();
			return port;
		}

		// Runs the program's messages until done() holds or the time is up; returns done().
		private static bool Pump(Func<bool> done, int milliseconds)
		{
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			// done() is checked once more after the loop, so a condition met at the deadline still
			// counts.
			while (!done() && DateTime.Now < end)
			{
				// DoEvents runs the form's timer ticks and posted invocations on this thread.
				Application.DoEvents();
				Thread.Sleep(10);
			}
			return done();
		}

		private static void WaitFor(Func<bool> done)
		{
			Assert.True(Pump(done, 10000));
		}

		private static void Scanned(MainNewForm form, int servers)
		{
			WaitFor(() => Regex.Matches(Log(form), "Scan 127.0.0.1 complete").Count == servers);
		}

		// Clicks the item and hands each modal window it opens, in turn, to the next step;
		// a window still open after the last step is closed.
		private static void Click(MenuItem item, params Action<Form>[] steps)
		{
			int next = 0;
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				Form top = null;
				// The last modal window in OpenForms is taken as the one on top.
				foreach (Form window in Application.OpenForms)
					if (window.Modal)
						top = window;
				if (top == null)
					return;
				// the step runs after the tick, so that a window it opens gets ticks too
				timer.Stop();
				// Once the steps are used up, any further modal window is closed. The final assert
				// then checks that every step ran, so a window that never opened fails the test.
				Action<Form> step = next < steps.Length ? steps[next++] : delegate(Form window) { window.Close(); };
				top.BeginInvoke(new MethodInvoker(delegate { timer.Start(); step(top); }));
			};
			timer.Start();
			item.PerformClick();
			// Reached only after every modal window has closed and PerformClick has returned.
			timer.Dispose();
			Assert.Equal(steps.Length, next);
		}

		private static void Fill(Form dialog, string name, string ip)
		{
			Get<TextBox>(dialog, "NameBox").Text = name;
			Get<TextBox>(dialog, "IPBox").Text = ip;
			Get<NumericUpDown>(dialog, "PortBox").Value = 8000;
			Get<Button>(dialog, "OKBtn").PerformClick();
		}

		private static T Get<T>(Control form, string name) where T : Control
		{
			// Find searches every descendant control. Indexing [0] throws when the name is
			// missing.
			return (T)form.Controls.Find(name, true)[0];
		}

		private static object Field(MainNewForm form, string name)
		{
			// Reads a private field of the form through reflection.
			return typeof(MainNewForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		private static NotifyIcon Tray(MainNewForm form)
		{
			return (NotifyIcon)Field(form, "notifyIcon1");
		}

		private static string Log(MainNewForm form)
		{
			return Get<TextBox>(form, "LogBox").Text;
		}

		private static ListViewItem Row(MainNewForm form, string name)
		{
			foreach (ListViewItem item in Get<ListView>(form, "listView1").Items)
				if (item.Text == name)
					return item;
			// Returns null when no row has the name, which the Delete test relies on.
			return null;
		}

		// an item of the server list's context menu
		private static MenuItem Item(MainNewForm form, string text)
		{
			return Item(Get<ListView>(form, "listView1").ContextMenu, text);
		}

		private static MenuItem Item(Menu menu, string text)
		{
			// Matches the exact text, including any & mnemonic.
			foreach (MenuItem item in menu.MenuItems)
				if (item.Text == text)
					return item;
			return null;
		}
	}
}
