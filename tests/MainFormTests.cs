/*
 * Drives SimpleLogger's MainForm end to end, with a new form for each test and the shared
 * SerialPair fixture acting as the device on COM1. Private controls and fields are read by
 * reflection through Get. Clicks and keys are fired through PerformClick or the protected
 * OnKeyDown. Results that depend on the receive worker are awaited with SerialPair.Until, which
 * pumps messages so work handed to the UI thread can run. Dispose captures the worker before
 * disposing the form, then waits for it to end before deleting the temp file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SimpleLogger.Tests {
	/// <summary>
	/// SimpleLogger's jobs, each through a MainForm made as Main makes it, shown on the X display,
	/// with its controls set and its wired handlers fired as a user's clicks and keys would.
	/// </summary>
	public class MainFormTests : IClassFixture<SerialPair>, IDisposable {
		readonly SerialPair pair;
		readonly MainForm form = new MainForm();
		/// <summary>
		/// Path.GetTempFileName creates an empty file. Each test gets its own, and Dispose deletes
		/// it.
		/// </summary>
		readonly string logFile = Path.GetTempFileName();

		public MainFormTests(SerialPair pair) {
			this.pair = pair;
			form.Show();
		}

		public void Dispose() {
			// Read before disposing the form so the wait watches the thread that was running. The
			// wait also accepts a field holding no thread.
			Thread worker = Get<Thread>("rxThread");
			form.Dispose();
			SerialPair.Until(() => (worker == null) || !worker.IsAlive, "the worker to end");
			File.Delete(logFile);
		}

		/// <summary>
		/// A misspelled field name gives a null FieldInfo and throws. A wrong T fails the cast.
		/// </summary>
		T Get<T>(string field) {
			return (T)typeof(MainForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
		}

		string Log {
			get { return Get<TextBox>("textBoxLog").Text; }
		}

		void Click(string button) {
			Get<Button>(button).PerformClick();
		}

		void Key(Keys key) {
			// OnKeyDown raises KeyDown to the handlers wired on the input box, without the box
			// needing keyboard focus.
			typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
				.Invoke(Get<TextBox>("textBoxInput"), new object[] { new KeyEventArgs(key) });
		}

		/// <summary>
		/// Matches a substring anywhere in the log, not only at the top.
		/// </summary>
		void WaitForLog(string text) {
			SerialPair.Until(() => Log.Contains(text), "\"" + text + "\" in the log");
		}

		/// <summary>
		/// Returns only after the open notice appears, so later steps run against an open port.
		/// </summary>
		void Start() {
			Click("buttonStart");
			WaitForLog("COM1ポートを開きました．");
		}

		[Fact]
		public void TheWindowOpensWithItsDefaults() {
			Assert.Equal("SimpleLogger", form.Text);
			Assert.Equal(new[] { "メイン", "設定" }, Get<TabControl>("tabControl1").TabPages.Cast<TabPage>().Select(page => page.Text));
			Assert.Equal("ファイル", form.Menu.MenuItems[0].Text);
			Assert.Equal("終了", form.Menu.MenuItems[0].MenuItems[0].Text);
			string[] combos = { "comboBoxPort", "comboBoxBaudrate", "comboBoxBytesize", "comboBoxParity", "comboBoxStopbit", "comboBoxFlow" };
			// Compared position by position with the names listed above.
			Assert.Equal(new[] { "COM1", "9600", "8 bit", "none", "1 bit", "none" }, combos.Select(name => Get<ComboBox>(name).Text));
			Assert.Equal(@"\r\n", Get<TextBox>("textBoxDelimiter").Text);
			Assert.Equal(@"\My Documents\log.txt", Get<TextBox>("textBoxFileName").Text);
			Assert.Equal("1000", Get<TextBox>("textBoxFileSize").Text);
		}

		[Theory]
		[InlineData(1, " crtscts", "-ixon -ixoff")]
		[InlineData(2, "-crtscts", " ixon ixoff")]
		public void StartOpensThePortWithTheSettings(int flow, string hardwareFlow, string softwareFlow) {
			// The test expects baud index 8 to appear as 19200 and stop bit index 2 to appear as
			// cstopb in stty's output.
			Get<ComboBox>("comboBoxBaudrate").SelectedIndex = 8;
			Get<ComboBox>("comboBoxStopbit").SelectedIndex = 2;
			Get<ComboBox>("comboBoxFlow").SelectedIndex = flow;
			Start();
			string settings = pair.Settings();
			Assert.Contains("speed 19200 baud", settings);
			Assert.Contains(" cstopb", settings);
			// The leading space or minus matters, because stty prints a cleared flag as "-crtscts"
			// and a set flag as " crtscts".
			Assert.Contains(hardwareFlow, settings);
			Assert.Contains(softwareFlow, settings);
			Assert.False(Get<ComboBox>("comboBoxPort").Enabled);
			Assert.False(Get<Button>("buttonStart").Enabled);
		}

		[Theory]
		[InlineData(1, 6, "COM2")] // no device
		[InlineData(0, 7, "COM1")] // 14400 baud, which the device refuses
		public void APortThatCannotBeOpenedOrSetUpFailsToOpen(int port, int baudRate, string name) {
			// Index 1 is COM2, whose environment variable the fixture clears.
			Get<ComboBox>("comboBoxPort").SelectedIndex = port;
			Get<ComboBox>("comboBoxBaudrate").SelectedIndex = baudRate;
			Click("buttonStart");
			Assert.Contains(name + "ポートを開くのに失敗しました．", Log);
			Assert.False(Get<Rs232c>("rs232c").IsOpen);
			Assert.True(Get<Button>("buttonStart").Enabled);
			Assert.True(Get<ComboBox>("comboBoxPort").Enabled);
		}

		[Fact]
		public void ReceivedLinesGoToTheTopOfTheLog() {
			Start();
			// "sec" arrives without its delimiter, so "second" must only show once the rest of the
			// line comes. The newest line goes on top.
			pair.Send("first\r\nsec");
			WaitForLog("first");
			pair.Send("ond {\"a\":1}\r\n");
			WaitForLog("second");
			pair.Send("third\r\n");
			WaitForLog("third");
			Assert.StartsWith("third\r\nsecond {\"a\":1}\r\nfirst\r\n", Log);
		}

		[Fact]
		public void ReceivedBytesAreSavedToTheFile() {
			Get<CheckBox>("checkBoxLogFile").Checked = true;
			Get<TextBox>("textBoxFileName").Text = logFile;
			Start();
			pair.Send("saved\r\n");
			WaitForLog("saved");
			Click("buttonStop");
			// The file is read only after the saved notice appears.
			WaitForLog("ログは[" + logFile + "]に保存されました．");
			Assert.Equal("saved\r\n", File.ReadAllText(logFile));
		}

		[Fact]
		public void LoggingStopsAtTheMaximumSize() {
			Get<CheckBox>("checkBoxLogFile").Checked = true;
			Get<TextBox>("textBoxFileName").Text = logFile;
			// The stop notice reads this "1" as 1 kbytes. 1010 x's plus CR LF make 1012 bytes,
			// past 1000.
			Get<TextBox>("textBoxFileSize").Text = "1";
			Start();
			// The worker must leave the controls to the UI thread.
			Thread uiThread = Thread.CurrentThread, changedOn = null;
			// Records the thread on which Start's Enabled changes. The Assert.Same below requires
			// it to be the test's UI thread.
			Get<Button>("buttonStart").EnabledChanged += (sender, e) => changedOn = Thread.CurrentThread;
			pair.Send(new string('x', 1010) + "\r\n");
			WaitForLog("ファイルサイズが最大値(1kbytes)を超えたのでログ取得を停止します．");
			SerialPair.Until(() => Get<Button>("buttonStart").Enabled, "Start to be enabled");
			Assert.Same(uiThread, changedOn);
			Assert.Contains("COM1ポートを閉じました", Log);
			Assert.False(Get<Rs232c>("rs232c").IsOpen);
			// The range lets the file end at the limit or keep the whole 1012-byte chunk.
			Assert.InRange(new FileInfo(logFile).Length, 1000, 1015);
		}

		[Fact]
		public void ANonNumberMaximumSizeIsAnError() {
			Get<CheckBox>("checkBoxLogFile").Checked = true;
			// "ten" cannot be parsed, so the exception's text is expected in the log.
			Get<TextBox>("textBoxFileSize").Text = "ten";
			Click("buttonStart");
			Assert.Contains("Error: System.FormatException", Log);
		}

		[Fact]
		public void ChoosingAFilePutsItsPathInTheFileName() {
			string chosen = logFile + ".chosen";
			// Index 1 is the settings tab.
			Get<TabControl>("tabControl1").SelectedIndex = 1;
			Get<CheckBox>("checkBoxLogFile").Checked = true;
			// Fills in Mono's save dialog once it shows, and closes it should it stay open.
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 };
			bool saved = false;
			timer.Tick += (sender, e) => {
				Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open != form);
				if (dialog == null) return;
				// On a later tick, a dialog still open after Save is closed.
				if (saved) {
					dialog.Close();
					return;
				}
				Label label = dialog.Controls.OfType<Label>().First(control => control.Text == "File name:");
				// The file name box is the ComboBox level with the "File name:" label, within 8
				// pixels.
				dialog.Controls.OfType<ComboBox>().First(box => Math.Abs(box.Top - label.Top) < 8).Text = chosen;
				dialog.Controls.OfType<Button>().First(button => button.Text == "Save").PerformClick();
				saved = true;
			};
			timer.Start();
			Click("buttonFileName");
			timer.Dispose();
			Assert.Equal(chosen, Get<TextBox>("textBoxFileName").Text);
		}

		[Fact]
		public void EnterSendsTheInputAndEscapeClearsIt() {
			TextBox input = Get<TextBox>("textBoxInput");
			Start();
			input.Text = "hello";
			Key(Keys.Enter);
			// The peer must receive the text with CR LF appended.
			SerialPair.Until(() => pair.Received.Contains("hello\r\n"), "the peer to receive the line");
			Assert.Equal("", input.Text);
			Assert.Contains("SendMessage: hello\r\n", Log);
			input.Text = "typo";
			Key(Keys.Escape);
			Assert.Equal("", input.Text);
		}

		[Fact]
		public void NothingIsSentWhileThePortIsClosed() {
			Get<TextBox>("textBoxInput").Text = "unsent";
			Key(Keys.Enter);
			// Absence cannot be waited for, so the test allows a fixed 300 ms for any stray send.
			Thread.Sleep(300);
			Assert.DoesNotContain("unsent", pair.Received);
			Assert.DoesNotContain("SendMessage", Log);
		}

		[Fact]
		public void StopClosesThePortAndStartOpensItAgain() {
			Start();
			Click("buttonStop");
			WaitForLog("COM1ポートを閉じました");
			Assert.False(Get<Rs232c>("rs232c").IsOpen);
			Assert.True(Get<ComboBox>("comboBoxPort").Enabled);
			Click("buttonStart");
			// Two lines starting with the open notice show a second open after Stop. Splitting on
			// '\n' leaves a '\r' at the end of each line, which StartsWith ignores.
			SerialPair.Until(() => Log.Split('\n').Count(line => line.StartsWith("COM1ポートを開きました．")) == 2, "the port to open again");
			pair.Send("again\r\n");
			WaitForLog("again");
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void ExitClosesThePortAndEndsTheProgram(bool fromMenu) {
			Start();
			// Captured before exiting so the wait below can watch this worker end.
			Thread worker = Get<Thread>("rxThread");
			if (fromMenu) {
				// The menu path exits while the port is still open. The button path stops it
				// first.
				Get<MenuItem>("menuItemExit").PerformClick();
			} else {
				Click("buttonStop");
				Click("buttonExit");
			}
			// Expected right after the click, with no waiting.
			Assert.True(form.IsDisposed);
			Assert.False(Get<Rs232c>("rs232c").IsOpen);
			SerialPair.Until(() => !worker.IsAlive, "the worker to end");
		}
	}
}
