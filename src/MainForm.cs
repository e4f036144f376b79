/*
 * Logs text from a serial port on a Windows CE form: received bytes are split at a
 * regular-expression delimiter, shown in a log box and optionally appended raw to a file.
 * StartLogger configures the port from the combo boxes, opens it, and starts or re-enables one
 * background RxWorker thread. StopLogger only clears rxThreadEnabled, and the worker closes the
 * port on its next idle pass. The UI and worker share the flags rxThreadEnabled, rxThreadFinished
 * and startingThread, and all log text reaches the text box through Invoke into TextBoxLogUpdate.
 * Pressing Enter in the input box sends its text followed by the unescaped delimiter.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using System.IO;
using System.Threading;
using Microsoft.WindowsCE.Forms;

namespace SimpleLogger {
	public class MainForm : System.Windows.Forms.Form {
		/// <summary>
		/// Bytes asked for per read; the same size is passed to the Rs232c constructor.
		/// </summary>
		const int RxBufferSize = 16;
		/// <summary>
		/// The worker waits 10 ms between reads while logging and 1000 ms while idle, so a stop
		/// closes the port within about a second.
		/// </summary>
		const int rxSleepTime = 10;
		const int rxSleepTimeDisabled = 1000;

		Thread rxThread = null;
		/// <summary>
		/// rxThreadEnabled switches the worker between reading and idling; rxThreadFinished ends
		/// its loop for good and also silences PrintMessage.
		/// </summary>
		bool rxThreadEnabled = false;
		bool rxThreadFinished = false;

		Rs232c rs232c = null;

		bool fileEnabled = false;
		string fileName = "";
		/// <summary>
		/// Limit in bytes, replaced at start by the kbytes text times 1000; zero means no limit.
		/// </summary>
		int fileSizeMax = 1000000;
		FileStream fileStream = null;

		string logMessage = "";
		string inputMessage = "";

		private System.Windows.Forms.Button buttonStart;
		private System.Windows.Forms.TextBox textBoxLog;
		private System.Windows.Forms.Button buttonStop;
		private System.Windows.Forms.Button buttonExit;
		private System.Windows.Forms.TextBox textBoxInput;
		private Microsoft.WindowsCE.Forms.InputPanel inputPanel1;
		internal System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.TabPage tabPageMain;
		private System.Windows.Forms.TabPage tabPageOption;
		private System.Windows.Forms.Label labelFile;
		private System.Windows.Forms.TextBox textBoxFileName;
		private System.Windows.Forms.CheckBox checkBoxLogFile;
		private System.Windows.Forms.Label labelFileMax;
		private System.Windows.Forms.ComboBox comboBoxPort;
		private System.Windows.Forms.TextBox textBoxFileSize;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.Label labelKbytes;
        /// <summary>
        /// Set by StartLogger and cleared by the worker once it sees rxThreadEnabled, so the idle
        /// branch cannot close a port that was just reopened before the worker noticed.
        /// </summary>
        private bool startingThread = false;
        private System.Windows.Forms.Button buttonFileName;
		private System.Windows.Forms.TextBox textBoxDelimiter;
		private System.Windows.Forms.Label labelDelimiter;
		private System.Windows.Forms.ComboBox comboBoxFlow;
		private System.Windows.Forms.Label labelFlow;
		private System.Windows.Forms.ComboBox comboBoxStopbit;
		private System.Windows.Forms.Label labelStopbit;
		private System.Windows.Forms.ComboBox comboBoxParity;
		private System.Windows.Forms.Label labelParity;
		private System.Windows.Forms.ComboBox comboBoxBytesize;
		private System.Windows.Forms.Label labelBytesize;
		private System.Windows.Forms.ComboBox comboBoxBaudrate;
		private System.Windows.Forms.Label labelBaudrate;
        private System.Windows.Forms.Panel panelLine1;
		private System.Windows.Forms.Panel panelLine2;
		private System.Windows.Forms.MenuItem menuItemFile;
		private System.Windows.Forms.MenuItem menuItemExit;
		/// <summary>
		/// Used as a regular expression, so the default text \r\n as typed matches a CR LF pair.
		/// </summary>
		private string delimiter = "";

		public MainForm() {
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Default selections by index: first port, Items[6] is "9600", Items[1] is "8 bit",
			// then none parity, 1 stop bit and no flow control.
			comboBoxPort.Text = (String)comboBoxPort.Items[0];
			comboBoxBaudrate.Text = (String)comboBoxBaudrate.Items[6];
			comboBoxBytesize.Text = (String)comboBoxBytesize.Items[1];
			comboBoxParity.Text = (String)comboBoxParity.Items[0];
			comboBoxStopbit.Text = (String)comboBoxStopbit.Items[0];
			comboBoxFlow.Text = (String)comboBoxFlow.Items[0];

			Thread.CurrentThread.Priority = ThreadPriority.Highest;
			// The object is created with the default port and baud rate; it is opened only in
			// StartLogger, after SetupRs232c applies the current choices.
			rs232c = new Rs232c(comboBoxPort.Text, int.Parse(comboBoxBaudrate.Text), RxBufferSize);
		}

		/// <summary>
		/// rxThreadFinished is set first so the worker loop ends, PrintMessage stops invoking on
		/// the form, and the worker's finally block skips StopLogger.
		/// </summary>
		protected override void Dispose(bool disposing) {
			rxThreadFinished = true;
			if ((rs232c != null) && (rs232c.IsOpen)) rs232c.Close();
			if (fileStream != null) {
				fileStream.Close();
				fileStream = null;
			}
			base.Dispose( disposing );
		}

		private void SetupRs232c() {
			// The combo indices follow the item order in InitializeComponent.
			if (comboBoxBytesize.SelectedIndex == 0)
				rs232c.SetByteSize(Rs232c.ByteSize.B7);
			else if (comboBoxBytesize.SelectedIndex == 1)
				rs232c.SetByteSize(Rs232c.ByteSize.B8);

			if (comboBoxParity.SelectedIndex == 0)
				rs232c.SetParity(Rs232c.ParityBits.None);
			else if (comboBoxParity.SelectedIndex == 1)
				rs232c.SetParity(Rs232c.ParityBits.Even);
			else if (comboBoxParity.SelectedIndex == 2)
				rs232c.SetParity(Rs232c.ParityBits.Odd);

			if (comboBoxStopbit.SelectedIndex == 0)
				rs232c.SetStopBits(Rs232c.StopBits.B10);
			else if (comboBoxStopbit.SelectedIndex == 1)
				rs232c.SetStopBits(Rs232c.StopBits.B15);
			else if (comboBoxStopbit.SelectedIndex == 2)
				rs232c.SetStopBits(Rs232c.StopBits.B20);

			if (comboBoxFlow.SelectedIndex == 0)
				rs232c.SetFlowControl(Rs232c.FlowControl.None);
			else if (comboBoxFlow.SelectedIndex == 1)
				rs232c.SetFlowControl(Rs232c.FlowControl.Hardware);
			else if (comboBoxFlow.SelectedIndex == 2)
				rs232c.SetFlowControl(Rs232c.FlowControl.Software);

			// The baud rate is parsed from the selected item's text, e.g. "9600" gives 9600.
			rs232c.SetBaudRate(int.Parse((String)comboBoxBaudrate.SelectedItem));
			rs232c.Port = (String)comboBoxPort.SelectedItem;
		}

		/// <summary>
		/// An open port is closed first so the new settings take effect on reopening. On open
		/// failure or any exception while reading the options, the buttons return to their stopped
		/// state.
		/// </summary>
		private void StartLogger() {
			if (rs232c == null) return;
			if (rs232c.IsOpen) rs232c.Close();
            startingThread = true;
			// UI
			buttonStart.Enabled = false;
			buttonStop.Enabled = true;
			buttonExit.Enabled = false;

			SetupRs232c();
			if (rs232c.Open()) {
				try {
					fileEnabled = checkBoxLogFile.Checked;
					fileName = textBoxFileName.Text;
					fileName = Path.GetFullPath(fileName);
					if (fileEnabled && (fileName != ""))
						fileSizeMax = int.Parse(textBoxFileSize.Text) * 1000;
					delimiter = textBoxDelimiter.Text;

					// An idling worker from an earlier run is reused by setting the flag; a new
					// thread is made only after the previous one ended and cleared rxThread.
					if (rxThread == null) {
						rxThreadEnabled = true; 
						rxThread = new Thread(new ThreadStart(RxWorker));
						rxThread.Priority = ThreadPriority.AboveNormal;
						rxThread.Start();
					} else
						rxThreadEnabled = true;
					
					PrintMessage("{0}ポートを開きました．", rs232c.Port);

					// UI
					textBoxFileSize.Enabled = false;
					textBoxFileName.Enabled = false;
					buttonFileName.Enabled = false;
					checkBoxLogFile.Enabled = false;
					comboBoxPort.Enabled = false;
					comboBoxBaudrate.Enabled = false;
					comboBoxBytesize.Enabled = false;
					comboBoxFlow.Enabled = false;
					comboBoxParity.Enabled = false;
					comboBoxStopbit.Enabled = false;
					textBoxDelimiter.Enabled = false;
				} catch (Exception e) {
					// As when the port fails to open: it is closed again and Start is enabled.
					rs232c.Close();
					buttonStart.Enabled = true;
					buttonStop.Enabled = false;
					buttonExit.Enabled = true;
					PrintError(e.ToString());
				}
			} else {
				buttonStart.Enabled = true;
				buttonStop.Enabled = false;
				buttonExit.Enabled = true;
				PrintMessage("{0}ポートを開くのに失敗しました．", rs232c.Port);
			}
		}

		/// <summary>
		/// The port is not closed here; the worker sees rxThreadEnabled false, reports the file,
		/// and closes the port in its idle branch. The worker's finally block also calls this
		/// through Invoke.
		/// </summary>
		private void StopLogger() {
			if (rs232c == null) return;

			// UI
			buttonStart.Enabled = true;
			buttonStop.Enabled = false;
			buttonExit.Enabled = true;

			try {
				rxThreadEnabled = false;
			} catch (Exception e) {
				PrintMessage(e.ToString());
			}

			// UI
			checkBoxLogFile.Enabled = true;
			if (checkBoxLogFile.Checked) {
				textBoxFileSize.Enabled = true;
				textBoxFileName.Enabled = true;
				buttonFileName.Enabled = true;
			}
			comboBoxPort.Enabled = true;
			comboBoxBaudrate.Enabled = true;
			comboBoxBytesize.Enabled = true;
			comboBoxFlow.Enabled = true;
			comboBoxParity.Enabled = true;
			comboBoxStopbit.Enabled = true;
			textBoxDelimiter.Enabled = true;

			Thread.Sleep(1);
		}
		
		/// <summary>
		/// Each pass reads up to 16 bytes, strips trailing zeros, and appends them as characters to
		/// recMessage. With delimiter \r\n and recMessage "abc\r\nde", Split gives "abc" and "de":
		/// "abc" is printed and "de" stays in recMessage for the next read.
		/// </summary>
		private void RxWorker() {
			string recMessage = "";
			byte[] rxBytes = new byte[RxBufferSize];
			int recordSize = 0;

			try {
				while (!rxThreadFinished) {
					if (rxThreadEnabled) {
                        startingThread = false;
						// A fresh zeroed buffer keeps bytes from an earlier read from surviving
						// into this one, since ChopBytes treats trailing zeros as unfilled.
						rxBytes = new byte[RxBufferSize];
						if (rs232c.ReadBytes(ref rxBytes)) {
							rxBytes = ChopBytes(rxBytes);
							// A read of only zero bytes is dropped and the loop reads again at
							// once, without sleeping.
							if (rxBytes == null) continue;
							recMessage += ConvertBytesToStr(rxBytes, rxBytes.Length);
							Match match = Regex.Match(recMessage, delimiter);
							if (match.Success) {
								string[] strS = Regex.Split(recMessage, delimiter);
								for (int i = 0; i < strS.Length; i++) {
									if (i < strS.Length - 1) {
										PrintMessage("{0}", strS[i]);
									} else {
										// The last piece is printed only if recMessage ends with
										// the delimiter text as written; otherwise it becomes the
										// start of the next message.
										if (recMessage.EndsWith(delimiter)) {
											PrintMessage("{0}", strS[i]);
											recMessage = "";
										} else {
											recMessage = strS[i];
										}
									}
								}
							}

							// The file gets the raw bytes, not the split lines. It is opened in
							// Append mode and closed after each chunk, sharing read and write with
							// other openers.
							if (fileEnabled) {
								try {
									fileStream = 
										new FileStream(
											fileName,
											FileMode.Append,
											FileAccess.Write,
											FileShare.ReadWrite,
											8,
											false);
								} catch(IOException) {
									// If the file cannot be opened, this chunk is not written,
									// although it was already shown, and reading resumes after 10
									// ms.
									Thread.Sleep(rxSleepTime);
									continue;
								}
								fileStream.Write(rxBytes, 0, rxBytes.Length);
                                // Counts bytes written since the start; the idle branch resets it,
                                // so each run measures its own limit.
                                recordSize += rxBytes.Length;
								fileStream.Close();
								fileStream = null;

								// Zero means no limit. Breaking out ends the thread, and the
								// finally block then closes the port and runs StopLogger.
								if ((fileSizeMax != 0) && (recordSize >= fileSizeMax)) {
									PrintMessage("ファイルサイズが最大値({0}kbytes)を超えたのでログ取得を停止します．", fileSizeMax / 1000);
									break;
								}
							}
						}
						Application.DoEvents();
						Thread.Sleep(rxSleepTime);
					} else {
						// Runs on each idle pass, but the saved message appears only once, because
						// recordSize is reset to zero right after.
						if (fileEnabled) {
							if ((File.Exists(fileName)) && (recordSize > 0))
								PrintMessage ("ログは[{0}]に保存されました．", fileName);
							recordSize = 0;
						}

						if ((rs232c != null) && (rs232c.IsOpen) && (!startingThread)) {
							rs232c.Close();
							PrintMessage ("{0}ポートを閉じました", rs232c.Port);
						}
						Application.DoEvents();
						Thread.Sleep(rxSleepTimeDisabled);
					}
				}
			} catch (Exception e) {
				PrintError(e.ToString());
			} finally {
				// Closes a stream left open if an exception came between opening the file and
				// closing it.
				if (fileStream != null) {
					fileStream.Close();
					fileStream = null;
				}
				// Cleared so the next StartLogger creates a new thread.
				rxThread = null;
				if (!rxThreadFinished) {
					if (rs232c.IsOpen) {
						rs232c.Close();
						PrintMessage ("{0}ポートを閉じました", rs232c.Port);
					}
					// StopLogger changes the controls, so it runs on the UI thread.
					Invoke(new ThreadStart(StopLogger));
				}
			}
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// textBoxLog.MaxLength 32766 is the size TextBoxLogUpdate trims against, and the delimiter
		/// default is the escaped pattern for CR LF.
		/// </summary>
		private void InitializeComponent()
		{
            this.buttonStart = new System.Windows.Forms.Button();
            this.buttonStop = new System.Windows.Forms.Button();
            this.textBoxLog = new System.Windows.Forms.TextBox();
            this.buttonExit = new System.Windows.Forms.Button();
            this.textBoxInput = new System.Windows.Forms.TextBox();
            this.inputPanel1 = new Microsoft.WindowsCE.Forms.InputPanel();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPageMain = new System.Windows.Forms.TabPage();
            this.comboBoxPort = new System.Windows.Forms.ComboBox();
            this.tabPageOption = new System.Windows.Forms.TabPage();
            this.panelLine2 = new System.Windows.Forms.Panel();
            this.panelLine1 = new System.Windows.Forms.Panel();
            this.comboBoxFlow = new System.Windows.Forms.ComboBox();
            this.labelFlow = new System.Windows.Forms.Label();
            this.comboBoxStopbit = new System.Windows.Forms.ComboBox();
            this.labelStopbit = new System.Windows.Forms.Label();
            this.comboBoxParity = new System.Windows.Forms.ComboBox();
            this.labelParity = new System.Windows.Forms.Label();
            this.comboBoxBytesize = new System.Windows.Forms.ComboBox();
            this.labelBytesize = new System.Windows.Forms.Label();
            this.comboBoxBaudrate = new System.Windows.Forms.ComboBox();
            this.labelBaudrate = new System.Windows.Forms.Label();
            this.textBoxDelimiter = new System.Windows.Forms.TextBox();
            this.labelDelimiter = new System.Windows.Forms.Label();
            this.buttonFileName = new System.Windows.Forms.Button();
            this.labelKbytes = new System.Windows.Forms.Label();
            this.textBoxFileSize = new System.Windows.Forms.TextBox();
            this.labelFileMax = new System.Windows.Forms.Label();
            this.checkBoxLogFile = new System.Windows.Forms.CheckBox();
            this.textBoxFileName = new System.Windows.Forms.TextBox();
            this.labelFile = new System.Windows.Forms.Label();
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItemFile = new System.Windows.Forms.MenuItem();
            this.menuItemExit = new System.Windows.Forms.MenuItem();
            this.buttonStart.Location = new System.Drawing.Point(24, 192);
            this.buttonStart.Size = new System.Drawing.Size(88, 20);
            this.buttonStart.Text = "ログ取得開始";
            this.buttonStart.Click += new System.EventHandler(this.buttonStart_Click);
            this.buttonStop.Enabled = false;
            this.buttonStop.Location = new System.Drawing.Point(128, 192);
            this.buttonStop.Size = new System.Drawing.Size(88, 20);
            this.buttonStop.Text = "ログ取得停止";
            this.buttonStop.Click += new System.EventHandler(this.buttonStop_Click);
            this.textBoxLog.Font = new System.Drawing.Font("MS UI Gothic", 8.25F, System.Drawing.FontStyle.Regular);
            this.textBoxLog.Location = new System.Drawing.Point(8, 8);
            this.textBoxLog.MaxLength = 32766;
            this.textBoxLog.Multiline = true;
            this.textBoxLog.ReadOnly = true;
            this.textBoxLog.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBoxLog.Size = new System.Drawing.Size(224, 152);
            this.textBoxLog.Text = "";
            this.buttonExit.Location = new System.Drawing.Point(128, 216);
            this.buttonExit.Size = new System.Drawing.Size(88, 20);
            this.buttonExit.Text = "終了";
            this.buttonExit.Click += new System.EventHandler(this.buttonExit_Click);
            this.textBoxInput.Location = new System.Drawing.Point(8, 168);
            this.textBoxInput.Size = new System.Drawing.Size(216, 19);
            this.textBoxInput.Text = "";
            this.textBoxInput.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textBoxInput_KeyDown);
            this.tabControl1.Controls.Add(this.tabPageMain);
            this.tabControl1.Controls.Add(this.tabPageOption);
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(240, 272);
            this.tabPageMain.Controls.Add(this.comboBoxPort);
            this.tabPageMain.Controls.Add(this.textBoxLog);
            this.tabPageMain.Controls.Add(this.buttonStart);
            this.tabPageMain.Controls.Add(this.buttonStop);
            this.tabPageMain.Controls.Add(this.textBoxInput);
            this.tabPageMain.Controls.Add(this.buttonExit);
            this.tabPageMain.Location = new System.Drawing.Point(4, 21);
            this.tabPageMain.Size = new System.Drawing.Size(232, 247);
            this.tabPageMain.Text = "メイン";
            this.comboBoxPort.Items.Add("COM1");
            this.comboBoxPort.Items.Add("COM2");
            this.comboBoxPort.Items.Add("COM3");
            this.comboBoxPort.Items.Add("COM4");
            this.comboBoxPort.Items.Add("COM5");
            this.comboBoxPort.Items.Add("COM6");
            this.comboBoxPort.Items.Add("COM7");
            this.comboBoxPort.Items.Add("COM8");
            this.comboBoxPort.Location = new System.Drawing.Point(24, 216);
            this.comboBoxPort.Size = new System.Drawing.Size(88, 20);
            this.tabPageOption.Controls.Add(this.panelLine2);
            this.tabPageOption.Controls.Add(this.panelLine1);
            this.tabPageOption.Controls.Add(this.comboBoxFlow);
            this.tabPageOption.Controls.Add(this.labelFlow);
            this.tabPageOption.Controls.Add(this.comboBoxStopbit);
            this.tabPageOption.Controls.Add(this.labelStopbit);
            this.tabPageOption.Controls.Add(this.comboBoxParity);
            this.tabPageOption.Controls.Add(this.labelParity);
            this.tabPageOption.Controls.Add(this.comboBoxBytesize);
            this.tabPageOption.Controls.Add(this.labelBytesize);
            this.tabPageOption.Controls.Add(this.comboBoxBaudrate);
            this.tabPageOption.Controls.Add(this.labelBaudrate);
            this.tabPageOption.Controls.Add(this.textBoxDelimiter);
            this.tabPageOption.Controls.Add(this.labelDelimiter);
            this.tabPageOption.Controls.Add(this.buttonFileName);
            this.tabPageOption.Controls.Add(this.labelKbytes);
            this.tabPageOption.Controls.Add(this.textBoxFileSize);
            this.tabPageOption.Controls.Add(this.labelFileMax);
            this.tabPageOption.Controls.Add(this.checkBoxLogFile);
            this.tabPageOption.Controls.Add(this.textBoxFileName);
            this.tabPageOption.Controls.Add(this.labelFile);
            this.tabPageOption.Location = new System.Drawing.Point(4, 21);
            this.tabPageOption.Size = new System.Drawing.Size(232, 247);
            this.tabPageOption.Text = "設定";
            this.panelLine2.BackColor = System.Drawing.Color.Black;
            this.panelLine2.Location = new System.Drawing.Point(8, 112);
            this.panelLine2.Size = new System.Drawing.Size(220, 1);
            this.panelLine1.BackColor = System.Drawing.Color.Black;
            this.panelLine1.Location = new System.Drawing.Point(8, 80);
            this.panelLine1.Size = new System.Drawing.Size(220, 1);
            this.comboBoxFlow.Items.Add("none");
            this.comboBoxFlow.Items.Add("hardware");
            this.comboBoxFlow.Items.Add("software");
            this.comboBoxFlow.Location = new System.Drawing.Point(112, 216);
            this.comboBoxFlow.Size = new System.Drawing.Size(88, 20);
            this.labelFlow.Location = new System.Drawing.Point(24, 216);
            this.labelFlow.Size = new System.Drawing.Size(88, 20);
            this.labelFlow.Text = "フロー制御:";
            this.comboBoxStopbit.Items.Add("1 bit");
            this.comboBoxStopbit.Items.Add("1.5 bit");
            this.comboBoxStopbit.Items.Add("2 bit");
            this.comboBoxStopbit.Location = new System.Drawing.Point(112, 192);
            this.comboBoxStopbit.Size = new System.Drawing.Size(88, 20);
            this.labelStopbit.Location = new System.Drawing.Point(24, 192);
            this.labelStopbit.Size = new System.Drawing.Size(88, 20);
            this.labelStopbit.Text = "ストップビット:";
            this.comboBoxParity.Items.Add("none");
            this.comboBoxParity.Items.Add("even");
            this.comboBoxParity.Items.Add("odd");
            this.comboBoxParity.Location = new System.Drawing.Point(112, 168);
            this.comboBoxParity.Size = new System.Drawing.Size(88, 20);
            this.labelParity.Location = new System.Drawing.Point(24, 168);
            this.labelParity.Size = new System.Drawing.Size(64, 20);
            this.labelParity.Text = "パリティ:";
            this.comboBoxBytesize.Items.Add("7 bit");
            this.comboBoxBytesize.Items.Add("8 bit");
            this.comboBoxBytesize.Location = new System.Drawing.Point(112, 144);
            this.comboBoxBytesize.Size = new System.Drawing.Size(88, 20);
            this.labelBytesize.Location = new System.Drawing.Point(24, 144);
            this.labelBytesize.Size = new System.Drawing.Size(80, 20);
            this.labelBytesize.Text = "バイトサイズ:";
            this.comboBoxBaudrate.Items.Add("110");
            this.comboBoxBaudrate.Items.Add("300");
            this.comboBoxBaudrate.Items.Add("600");
            this.comboBoxBaudrate.Items.Add("1200");
            this.comboBoxBaudrate.Items.Add("2400");
            this.comboBoxBaudrate.Items.Add("4800");
            this.comboBoxBaudrate.Items.Add("9600");
            this.comboBoxBaudrate.Items.Add("14400");
            this.comboBoxBaudrate.Items.Add("19200");
            this.comboBoxBaudrate.Items.Add("38400");
            this.comboBoxBaudrate.Items.Add("57600");
            this.comboBoxBaudrate.Items.Add("115200");
            this.comboBoxBaudrate.Location = new System.Drawing.Point(112, 120);
            this.comboBoxBaudrate.Size = new System.Drawing.Size(88, 20);
            this.labelBaudrate.Location = new System.Drawing.Point(24, 120);
            this.labelBaudrate.Size = new System.Drawing.Size(72, 20);
            this.labelBaudrate.Text = "ボーレート:";
            this.textBoxDelimiter.Location = new System.Drawing.Point(112, 88);
            this.textBoxDelimiter.Size = new System.Drawing.Size(88, 19);
            this.textBoxDelimiter.Text = "\\r\\n";
            this.labelDelimiter.Location = new System.Drawing.Point(24, 88);
            this.labelDelimiter.Size = new System.Drawing.Size(80, 20);
            this.labelDelimiter.Text = "区切り子:";
            this.buttonFileName.Location = new System.Drawing.Point(184, 32);
            this.buttonFileName.Size = new System.Drawing.Size(48, 20);
            this.buttonFileName.Text = "参照";
            this.buttonFileName.Click += new System.EventHandler(this.buttonFileName_Click);
            this.labelKbytes.Location = new System.Drawing.Point(184, 64);
            this.labelKbytes.Size = new System.Drawing.Size(40, 16);
            this.labelKbytes.Text = "kbytes";
            this.textBoxFileSize.Enabled = false;
            this.textBoxFileSize.Location = new System.Drawing.Point(80, 56);
            this.textBoxFileSize.Size = new System.Drawing.Size(96, 19);
            this.textBoxFileSize.Text = "1000";
            this.labelFileMax.Location = new System.Drawing.Point(16, 56);
            this.labelFileMax.Size = new System.Drawing.Size(64, 20);
            this.labelFileMax.Text = "最大サイズ:";
            this.checkBoxLogFile.Location = new System.Drawing.Point(8, 8);
            this.checkBoxLogFile.Size = new System.Drawing.Size(160, 16);
            this.checkBoxLogFile.Text = "ログをファイルに保存する．";
            this.checkBoxLogFile.CheckStateChanged += new System.EventHandler(this.checkBoxLogFile_CheckStateChanged);
            this.textBoxFileName.Enabled = false;
            this.textBoxFileName.Location = new System.Drawing.Point(80, 32);
            this.textBoxFileName.Size = new System.Drawing.Size(96, 19);
            this.textBoxFileName.Text = "\\My Documents\\log.txt";
            this.labelFile.Location = new System.Drawing.Point(16, 32);
            this.labelFile.Size = new System.Drawing.Size(64, 20);
            this.labelFile.Text = "ファイル名:";
            this.mainMenu1.MenuItems.Add(this.menuItemFile);
            this.menuItemFile.MenuItems.Add(this.menuItemExit);
            this.menuItemFile.Text = "ファイル";
            this.menuItemExit.Text = "終了";
            this.menuItemExit.Click += new System.EventHandler(this.menuItemExit_Click);
            this.ClientSize = new System.Drawing.Size(234, 334);
            this.ControlBox = false;
            this.Controls.Add(this.tabControl1);
            this.Menu = this.mainMenu1;
            this.Text = "SimpleLogger";

		}
		#endregion

		/// <summary>
		/// The text is formatted before the check; Invoke waits until the UI thread has updated the
		/// log box.
		/// </summary>
		void PrintMessage(string m, params object[] args) {
			string message = string.Format(m, args);
			if (rxThreadFinished) return;
			// The message goes with the call as its sender, so that a message from the other thread
			// cannot take its place before it is shown.
			textBoxLog.Invoke(new EventHandler(TextBoxLogUpdate), message + "\r\n", EventArgs.Empty);
		}

		/// <summary>
		/// Same as PrintMessage but adds no line break.
		/// </summary>
		void AppendMessage(string m, params object[] args) {
			string message = string.Format(m, args);
			if (rxThreadFinished) return;
			textBoxLog.Invoke(new EventHandler(TextBoxLogUpdate), message, EventArgs.Empty);
		}

		void PrintError(string m, params object[] args) {
			PrintMessage ("Error: " + m, args);
		}

		/// <summary>
		/// Strips trailing 0x00 bytes: {0x41,0x42,0,0} gives {0x41,0x42}. An empty or all-zero
		/// array gives null.
		/// </summary>
		private byte[] ChopBytes(byte[] bytes) {
			int count = 0;
			for (int i = bytes.Length; i > 0; i--) {
				if (bytes[i - 1] == 0) count++;
				else break;
			}

			if (count < bytes.Length) {
				//chopped bytes
				byte[] result = new byte[bytes.Length - count];
				Array.Copy(bytes, 0, result, 0, bytes.Length - count);
				return result;
			} else {
				//there are just 0x00 data.
				return null;
			}
		}

		/// <summary>
		/// Keeps one byte per char, the first of BitConverter's two, which is the low byte on a
		/// little-endian device: 'A' (0x0041) becomes 0x41. The result is as long as the string.
		/// </summary>
		private byte[] ConvertStrToBytes(string str) {
			byte[][] charBytes = new byte[str.Length][];
			byte[] result = new byte[str.Length];

			char[] chars = str.ToCharArray();
			int index = 0;
			for (int i = 0; i < chars.Length; i++) {
				charBytes[i] = System.BitConverter.GetBytes(chars[i]);
				for (int j = 0; j < charBytes[i].Length - 1; j++)
					result[index + j] = charBytes[i][j];
				index += charBytes[i].Length - 1;
			}

			return result;
		}

		/// <summary>
		/// Each byte becomes the char with the same code, 0 to 255.
		/// </summary>
		private string ConvertBytesToStr(byte[] bytes, int length) {
			char[] chars = new char[length];
			for (int i = 0; i < length; i++)
				chars[i] = Convert.ToChar(bytes[i]);
			return new string(chars);
		}

		private void buttonStart_Click(object sender, System.EventArgs e) {
			StartLogger();
		}

		private void buttonStop_Click(object sender, System.EventArgs e) {
			StopLogger();
		}
	
		private void buttonExit_Click(object sender, System.EventArgs e) {
			this.Dispose();
			Application.Exit();		
		}

		private void menuItemExit_Click(object sender, System.EventArgs e) {
			this.Dispose();
			Application.Exit();	
		}

		private void textBoxInput_KeyDown(object sender, KeyEventArgs e) {
			switch (e.KeyCode) {
				// The delimiter is unescaped for sending, so \r\n as typed sends CR and LF after
				// the input text. Nothing is sent or echoed while the port is closed.
				case Keys.Enter:
					//create send byte array
					byte[] buffer = ConvertStrToBytes(textBoxInput.Text + Regex.Unescape(delimiter));
					buffer = ChopBytes(buffer);

					if ((rs232c != null) && (rs232c.IsOpen)) {
						rs232c.WriteBytes(buffer);

						inputMessage = "";
						textBoxInput.Invoke(new EventHandler(TextBoxInputUpdate));
						PrintMessage("SendMessage: {0}", ConvertBytesToStr(buffer, buffer.Length));
					}
					break;
				// Escape clears the input box without sending.
				case Keys.Escape:
					inputMessage = "";
					textBoxInput.Invoke(new EventHandler(TextBoxInputUpdate));
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// The file options are editable only while saving to a file is checked; StartLogger reads
		/// the checkbox again when logging starts.
		/// </summary>
		private void checkBoxLogFile_CheckStateChanged(object sender, System.EventArgs e) {
			fileEnabled = checkBoxLogFile.Checked;

			if (fileEnabled == true) {
				textBoxFileSize.Enabled = true;
				textBoxFileName.Enabled = true;
				buttonFileName.Enabled = true;
			} else {
				textBoxFileSize.Enabled = false;
				textBoxFileName.Enabled = false;
				buttonFileName.Enabled = false;
			}
		}

		/// <summary>
		/// Only fills the file name box; the file is opened when data arrives.
		/// </summary>
		private void buttonFileName_Click(object sender, System.EventArgs e) {
			SaveFileDialog sfd = new SaveFileDialog();
			if (sfd.ShowDialog() == DialogResult.OK)	textBoxFileName.Text = sfd.FileName;
		}

		/// <summary>
		/// New text goes at the top. When the total would reach MaxLength, the old text is cut to
		/// MaxLength minus twice the new length: a 10-character message keeps 32746 old characters,
		/// 32756 in all.
		/// </summary>
		public void TextBoxLogUpdate(object sender, EventArgs e) {
			// sender is the message that PrintMessage or AppendMessage passed with Invoke.
			lock(this) {
				logMessage = (string)sender;
				if (textBoxLog.Text.Length + logMessage.Length >= textBoxLog.MaxLength)
					textBoxLog.Text = logMessage + textBoxLog.Text.Substring(0, textBoxLog.MaxLength - logMessage.Length * 2);
				else
					textBoxLog.Text = logMessage + textBoxLog.Text;
			}
			textBoxLog.Update();
		}

		/// <summary>
		/// Shows inputMessage, which the key handler clears before invoking this.
		/// </summary>
		public void TextBoxInputUpdate(object sender, EventArgs e) {
			lock(this) {
				textBoxInput.Text = inputMessage;
			}
			textBoxInput.Update();
		}

		/// <summary>
		/// Runs the form's message loop until Application.Exit is called from an exit button or
		/// menu item.
		/// </summary>
		static void Main() 
		{
			Application.Run(new MainForm());
		}
	}
}
