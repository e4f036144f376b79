using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SimpleLogger.Tests {
	/// <summary>
	/// A socat pseudo-terminal pair for one test class: COM1 names one end, the test writes to and
	/// reads from the other.
	/// </summary>
	public sealed class SerialPair : IDisposable {
		readonly string folder = Path.Combine(Path.GetTempPath(), "simplelogger-" + Guid.NewGuid().ToString("N"));
		readonly Process socat;
		readonly FileStream peerOut;
		readonly StringBuilder received = new StringBuilder();

		public string Port { get { return Path.Combine(folder, "com1"); } }

		public SerialPair() {
			Directory.CreateDirectory(folder);
			string peer = Path.Combine(folder, "com1-peer");
			socat = Process.Start("socat", string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", Port, peer));
			Until(() => File.Exists(Port) && File.Exists(peer), "the socat pair");
			Environment.SetEnvironmentVariable("COM1", Port);
			Environment.SetEnvironmentVariable("COM2", null);
			peerOut = new FileStream(peer, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
			FileStream peerIn = new FileStream(peer, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
			new Thread(() => {
				byte[] buffer = new byte[256];
				int count;
				try {
					while ((count = peerIn.Read(buffer, 0, buffer.Length)) > 0)
						lock (received) received.Append(Encoding.ASCII.GetString(buffer, 0, count));
				} catch (IOException) {
					// socat is gone: the pair's test class has ended.
				}
			}) { IsBackground = true }.Start();
		}

		/// <summary>What the program has written to its end so far.</summary>
		public string Received {
			get { lock (received) return received.ToString(); }
		}

		public void Send(string text) {
			byte[] bytes = Encoding.ASCII.GetBytes(text);
			peerOut.Write(bytes, 0, bytes.Length);
			peerOut.Flush();
		}

		/// <summary>The tty settings of the program's end, as stty prints them.</summary>
		public string Settings() {
			Process stty = Process.Start(new ProcessStartInfo("stty", "-F " + Port + " -a") {
				UseShellExecute = false, RedirectStandardOutput = true });
			string output = stty.StandardOutput.ReadToEnd();
			stty.WaitForExit();
			return output;
		}

		/// <summary>Pumps the form's messages until the condition holds, for up to five seconds.</summary>
		public static void Until(Func<bool> condition, string what) {
			DateTime deadline = DateTime.Now.AddSeconds(5);
			while (!condition()) {
				Assert.True(DateTime.Now < deadline, "timed out waiting for " + what);
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		public void Dispose() {
			socat.Kill();
			socat.WaitForExit();
			Directory.Delete(folder, true);
		}
	}
}
