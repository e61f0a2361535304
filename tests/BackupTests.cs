/*
 * Tests the backup server through the service program itself: each test instance starts
 * bin/ServiceHost.exe under mono with its own temporary settings folder, and Dispose stops it and
 * deletes the folder. Console output is collected on the process's output thread and consumed by
 * WaitFor, which both startup and Console use. Console sends a host command followed by "end" and
 * waits for the host to reject "end", which marks the end of that command's output. Send opens a
 * TLS connection to the backup port, writes one command line and an optional body, and reads until
 * the server closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The backup server (GARMETEC.Service.Core.BackupAndRestore) as the service program runs it: bin/ServiceHost.exe in its own process
	/// (the server keeps its port until the process ends), driven on its console and over TLS.
	/// </summary>
	public class BackupTests : IDisposable
	{
		/// <summary>
		/// The folder name is unique per test instance, so no test sees another's settings or
		/// certificate.
		/// </summary>
		readonly string _settings = Path.Combine(Path.GetTempPath(), "backup-tests-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Filled by the output event handler and read by WaitFor; both lock it, and the handler
		/// pulses it so a waiting WaitFor re-checks.
		/// </summary>
		readonly StringBuilder _console = new StringBuilder();
		Process _host;

		public BackupTests()
		{
			Directory.CreateDirectory(_settings);
			StartHost();
		}

		void StartHost()
		{
			var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Run.BinFolder, "ServiceHost.exe") + "\"")
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			// EachInstallationMakesItsOwnServerCertificate looks for the server's certificate file
			// in this folder.
			psi.EnvironmentVariables["NGW_SETTINGS_PATH"] = _settings;
			psi.EnvironmentVariables["NGW_CONNECTIVITY_PORT"] = "0";
			_host = Process.Start(psi);
			_host.OutputDataReceived += (s, e) => { lock (_console) { _console.AppendLine(e.Data); Monitor.PulseAll(_console); } };
			_host.BeginOutputReadLine();
			// Standard error has no handler, but reading it asynchronously drains the pipe so the
			// child cannot block on a full buffer.
			_host.BeginErrorReadLine();
			// The constructor does not return until the host reports it has started; after 30 s
			// WaitFor fails the test instead.
			WaitFor("Service host started");
		}

		public void Dispose()
		{
			StopHost();
			Directory.Delete(_settings, true);
		}

		void StopHost()
		{
			// If the host has not exited 30 s after "quit", it is killed so that Dispose can still
			// delete the folder.
			_host.StandardInput.WriteLine("quit");
			if (!_host.WaitForExit(30000))
				_host.Kill();
		}

		/// <summary>
		/// Runs a console command until what it prints holds the text (events are recorded on another
		/// thread), at most 20 times; the last output.
		/// </summary>
		string Console(string command, string expected)
		{
			// Attempts run from 0 through 20, so the command can be sent up to 21 times, with 250
			// ms between tries.
			for (int attempt = 0; ; attempt++)
			{
				_host.StandardInput.WriteLine(command);
				// The host answers commands in order, so its complaint about "end" can only appear
				// after the real command's output.
				_host.StandardInput.WriteLine("end");
				string output = WaitFor("unknown command 'end'");
				// On the last attempt the output is returned even without the expected text, so
				// the caller's assertions report what was actually printed.
				if (output.Contains(expected) || attempt == 20)
					return output;
				Thread.Sleep(250);
			}
		}

		string WaitFor(string expected)
		{
			lock (_console)
			{
				// The deadline is fixed once on entry, so 30 s is the total wait however many
				// lines arrive in between.
				DateTime end = DateTime.Now.AddSeconds(30);
				while (!_console.ToString().Contains(expected))
					Assert.True(Monitor.Wait(_console, end - DateTime.Now), "no '" + expected + "' in:\n" + _console);
				string text = _console.ToString();
				// Clearing the buffer means the next WaitFor or Console call matches only output
				// printed after this point.
				_console.Clear();
				return text;
			}
		}

		/// <summary>
		/// One command line (and the bytes after it) to the backup server; its whole answer. A server that does
		/// not end the connection within 20 s fails the test.
		/// </summary>
		static byte[] Send(string line, byte[] body = null, string newLine = "\n")
		{
			using (var client = new TcpClient("localhost", 51913) { ReceiveTimeout = 20000 })
			using (var ssl = new SslStream(client.GetStream(), false, delegate { return true; }))
			{
				// The client offers only TLS 1.2, sends no client certificate and skips revocation
				// checking.
				ssl.AuthenticateAsClient("localhost", null, SslProtocols.Tls12, false);
				// RefusalsAndMalformedCommands passes an empty newLine to send a line that never
				// ends.
				byte[] command = Encoding.ASCII.GetBytes(line + newLine);
				ssl.Write(command, 0, command.Length);
				if (body != null)
					ssl.Write(body, 0, body.Length);
				ssl.Flush();
				var answer = new MemoryStream();
				var buffer = new byte[8192];
				try
				{
					int count;
					// The answer is everything the server sends until it closes the connection or
					// a read fails.
					while ((count = ssl.Read(buffer, 0, buffer.Length)) > 0)
						answer.Write(buffer, 0, count);
				}
				catch (IOException)
				{
					// the server closes without a TLS close_notify
				}
				return answer.ToArray();
			}
		}

		static string Text(byte[] bytes)
		{
			return Encoding.UTF8.GetString(bytes);
		}

		/// <summary>The act number and the backup after it.</summary>
		static byte[] Get(string profile, out string act)
		{
			// The quoted empty string is Administrator's password, which is empty in the default
			// user list.
			byte[] answer = Send("get Administrator \"\" " + profile);
			// The first CRLF ends the act number. For example, "17\r\n<Backup>…" gives eol 2, act
			// "17", and a backup of the remaining length − 4 bytes.
			int eol = Text(answer).IndexOf("\r\n", StringComparison.Ordinal);
			// An empty answer, or one that begins with CRLF, fails here instead of producing an
			// empty act.
			Assert.True(eol > 0, Text(answer));
			act = Text(answer).Substring(0, eol);
			byte[] backup = new byte[answer.Length - eol - 2];
			Array.Copy(answer, eol + 2, backup, 0, backup.Length);
			return backup;
		}

		[Fact]
		public void GetBacksUpTheDataSourcesAndWithFullTheLogBooks_LengthGivesItsSize()
		{
			string act;
			string basic = Text(Get("Basic", out act));
			Assert.Contains("<Step typeId=\"RemoteDataSourceStep.V1\"><BackupRemoteDataSources><RemoteDataSource><Name>Job Data</Name>", basic);
			Assert.Contains("<Name>Products</Name>", basic);
			Assert.DoesNotContain("SystemLogBooksStep.V1", basic);

			// Setting a property adds a "Speed = 200" entry to the System log book, which the Full
			// backup must then contain.
			Console("property Speed 200", "Speed = 200");
			byte[] full = Get("Full", out act);
			Assert.Contains("<Step typeId=\"SystemLogBooksStep.V1\"><BackupSystemLogBooks><SystemLogBook><Name>System</Name>", Text(full));
			Assert.Contains("<Description>Speed = 200</Description>", Text(full));
			// The length command gives the byte count of the backup made under that act number,
			// followed by CRLF.
			Assert.Equal(full.Length + "\r\n", Text(Send("length " + act + " Administrator \"\"")));
		}

		[Fact]
		public void PutRestoresAnEarlierBackupAndRecordsTheRestore()
		{
			string act;
			// The backup is taken before the three changes, so a successful restore must undo all
			// of them.
			byte[] backup = Get("Full", out act);
			Console("data-set Products P100 Code=999", "P100 set");
			Console("data-set Products P300 Code=1", "P300 set");
			Console("property Speed 300", "Speed = 300");

			// The put line gives the body's byte count, user and password; the server replies
			// "Connect OK" after the log-on and "OK" after the restore.
			Assert.Equal("Connect OK\r\nOK\r\n", Text(Send("put " + backup.Length + " Administrator \"\"", backup)));

			// Console retries until the listing reaches P200, so P300's absence is checked against
			// a complete listing.
			string products = Console("data Products", "P200:");
			Assert.Contains("P100: Code=4006381333931 Description=Apple juice 1 l", products);
			Assert.DoesNotContain("P300", products);
			string log = Console("logbook System", "restored the system");
			Assert.Contains("ErrorOrWarning System Restore: Administrator restored the system", log);
			// The log book is also restored, so the Speed = 300 entry is gone and only the restore
			// entry is new.
			Assert.DoesNotContain("Speed = 300", log);
		}

		[Fact]
		public void PutHandsEachPartToTheStepOfItsTypeIdAndSkipsUnknownOnes()
		{
			string act;
			// An unknown "Later.V9" step is inserted before every step, and the restore of P100
			// must still succeed.
			string backup = Text(Get("Basic", out act)).Replace("<Step typeId=", "<Step typeId=\"Later.V9\"><Other>x</Other></Step><Step typeId=");
			Console("data-set Products P100 Code=999", "P100 set");
			byte[] bytes = Encoding.UTF8.GetBytes(backup);

			Assert.Equal("Connect OK\r\nOK\r\n", Text(Send("put " + bytes.Length + " Administrator \"\"", bytes)));
			Assert.Contains("P100: Code=4006381333931", Console("data Products", "P200:"));
		}

		[Fact]
		public void EachInstallationMakesItsOwnServerCertificate()
		{
			string file = Path.Combine(_settings, "garmetec-galvarix-colos.pfx");
			// Any request triggers a TLS handshake, which needs the server certificate. This cheap
			// command returns an argument error, but by then the certificate file exists.
			Assert.Equal("ERROR: missing Args\r\n", Text(Send("length 1")));
			var first = new X509Certificate2(file);
			Assert.True(first.HasPrivateKey);

			// As on a new installation: no certificate in the settings folder yet.
			StopHost();
			File.Delete(file);
			StartHost();
			Assert.Equal("ERROR: missing Args\r\n", Text(Send("length 1")));
			Assert.NotEqual(first.Thumbprint, new X509Certificate2(file).Thumbprint);
		}

		[Fact]
		public void RefusalsAndMalformedCommands()
		{
			// A refused log-on ends the connection without a backup.
			Assert.Empty(Send("get Administrator wrong Full"));
			// Operator's password is correct, yet its rights are Read on two named rights only, so
			// it is refused like a wrong password.
			Assert.Empty(Send("get Operator operator Full"));
			byte[] damaged = Encoding.ASCII.GetBytes("<Backup><Step typeId=\"RemoteDataSourceStep.V1\">");
			// A refused put answers with an exception text and without "Connect OK", unlike the
			// accepted one at the end of this group.
			Assert.StartsWith("ERROR: Exception caught - ", Text(Send("put " + damaged.Length + " Operator operator", damaged)));
			Assert.StartsWith("ERROR: Exception caught - ", Text(Send("put " + damaged.Length + " Administrator wrong", damaged)));

			Assert.Equal("ERROR: missing args\r\n", Text(Send("get Administrator")));
			Assert.Equal("ERROR: missing args - 'length'\r\n", Text(Send("put 10")));
			Assert.Equal("ERROR: invalid argument - could not be parsed\r\n", Text(Send("put ten Administrator \"\"")));
			Assert.Equal("ERROR: invalid argument - 'act' out of range\r\n", Text(Send("length -1 Administrator \"\"")));
			// The messages differ in case ("missing args" versus "missing Args"), so the exact
			// strings are compared.
			Assert.Equal("ERROR: missing Args\r\n", Text(Send("length 1")));
			Assert.StartsWith("Connect OK\r\nERROR: Exception caught - ", Text(Send("put " + damaged.Length + " Administrator \"\"", damaged)));

			// A line longer than any command, without its end, ends the connection at once.
			Stopwatch watch = Stopwatch.StartNew();
			// Without a line end, the 2,000 characters must end the connection within 10 s, well
			// before the 20 s read timeout.
			Assert.Empty(Send(new string('x', 2000), null, ""));
			Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "the connection was not ended");
			// A normal command afterwards shows the server still accepts new connections.
			Assert.Equal("ERROR: missing args\r\n", Text(Send("get Administrator")));
		}
	}
}
