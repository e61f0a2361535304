/*
 * Tests PTExport.exe as a separate program against a Host started in process, on a port found free
 * just before. Each test works in a fresh folder that is both the current directory and the
 * settings folder, so relative file names land there. The Console helper runs host commands to
 * check the tables after an import. The exit codes asserted separate success, file errors,
 * connection or log-in errors, and bad arguments.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using ServiceHost;
using Xunit;

namespace Tests
{
	/// <summary>
	/// PTExport.exe run as a user runs it, against a service program host serving on a free port.
	/// File names are relative: PTExport reads an argument starting with '/' as an option.
	/// </summary>
	public class PTExportTests : IDisposable
	{
		readonly string _folder = Path.Combine(Path.GetTempPath(), "ptexport-tests-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Restored in Dispose, so the change of directory does not reach later tests.
		/// </summary>
		readonly string _previousFolder = Environment.CurrentDirectory;
		readonly int _port = FreePort();
		readonly Host _host;

		public PTExportTests()
		{
			Directory.CreateDirectory(_folder);
			Environment.CurrentDirectory = _folder;
			Environment.SetEnvironmentVariable("NGW_SETTINGS_PATH", _folder);
			// Both variables are set before the Host is constructed, so it serves on the chosen
			// port from the test folder.
			Environment.SetEnvironmentVariable("NGW_CONNECTIVITY_PORT", _port.ToString());
			_host = new Host();
			_host.Start();
		}

		public void Dispose()
		{
			_host.Stop();
			Environment.SetEnvironmentVariable("NGW_CONNECTIVITY_PORT", null);
			Environment.CurrentDirectory = _previousFolder;
			Directory.Delete(_folder, true);
		}

		static int FreePort()
		{
			// Port 0 lets the system pick a free port, which is released again before its number
			// is returned.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		int PTExport(out string output, params string[] args)
		{
			// /port comes first, so every call reaches this test's Host; the caller's options and
			// command follow it.
			return Run.Program(out output, "PTExport.exe", new[] { "/port=" + _port }.Concat(args).ToArray());
		}

		string Console(string command)
		{
			var output = new StringWriter();
			_host.Execute(command, output);
			return output.ToString();
		}

		[Fact]
		public void ExportWritesTheTablesToANewFileOnly()
		{
			string output;
			Assert.Equal(0, PTExport(out output, "export", "tables.txt"));
			string tables = File.ReadAllText("tables.txt");
			// Each table is written as a bracketed name, a line of column names and tab-separated
			// rows, followed by a blank line.
			Assert.Equal("[Products]\nJobID\tCode\tDescription\nP100\t4006381333931\tApple juice 1 l\nP200\t4006381333948\tOrange juice 1 l\n\n" +
			             "[Lines]\nJobID\tPrinter\tSpeed\nL1\tLine 1 printer\t120\n\n", tables);

			// A second export to the same file exits with 253 and says the file already exists.
			Assert.Equal(253, PTExport(out output, "export", "tables.txt"));
			Assert.Contains("already exists", output);
		}

		[Fact]
		public void ImportOfAnEditedExportChangesTheTables()
		{
			string output;
			PTExport(out output, "export", "tables.txt");
			// The appended [Lines] section has only JobID and Speed, so the new L2 gets an empty
			// Printer.
			File.WriteAllText("tables.txt", File.ReadAllText("tables.txt").Replace("Apple juice", "Pear juice") + "[Lines]\nJobID\tSpeed\nL2\t90\n");

			Assert.Equal(0, PTExport(out output, "import", "tables.txt"));
			Assert.Contains("Information: Table 'Products': 2 rows imported (Merge).", output);
			Assert.Contains("Information: Table 'Lines': 1 rows imported (Merge).", output);
			Assert.Contains("P100: Code=4006381333931 Description=Pear juice 1 l", Console("data Products"));
			Assert.Contains("L2: Printer= Speed=90", Console("data Lines"));
		}

		[Fact]
		public void MergeKeepsTheOtherRowsAndReplaceDropsThem()
		{
			string output;
			File.WriteAllText("one.txt", "[Products]\nJobID\tCode\tDescription\nP900\t1\tNew\n");

			// Merge adds P900 and keeps P100.
			Assert.Equal(0, PTExport(out output, "/mode=Merge", "import", "one.txt"));
			Assert.Contains("P100:", Console("data Products"));
			Assert.Contains("P900: Code=1 Description=New", Console("data Products"));

			// Replace leaves only P900 in Products, and Lines, which is not in the file, keeps L1.
			Assert.Equal(0, PTExport(out output, "/mode=Replace", "import", "one.txt"));
			Assert.Equal("items: Code, Description\nP900: Code=1 Description=New\n", Console("data Products").Replace("\r", ""));
			Assert.Contains("L1:", Console("data Lines"));
		}

		[Fact]
		public void DamagedFilesGiveErrorMessages()
		{
			string output;
			// Has an unknown column, a short row, an unknown table and a table with no header
			// line, and each gets its own message.
			File.WriteAllText("damaged.txt", "[Products]\nJobID\tCode\tColour\nP100\t7\tred\nP200\n[Nope]\nJobID\tX\n[Lines]\n");
			Assert.Equal(0, PTExport(out output, "import", "damaged.txt"));
			Assert.Contains("Error: Table 'Products': unknown column 'Colour' ignored.", output);
			Assert.Contains("Error: Table 'Products', line 4: 1 fields where the header has 3; the row is skipped.", output);
			Assert.Contains("Information: Table 'Products': 1 rows imported (Merge).", output);
			Assert.Contains("Error: Unknown table 'Nope': skipped.", output);
			Assert.Contains("Error: Table 'Lines': no line of column names; skipped.", output);
			// Only Code was read for P100; Description comes out empty.
			Assert.Contains("P100: Code=7 Description=\n", Console("data Products").Replace("\r", ""));

			// Non-text content and an empty file each give an error message, yet the exit code is
			// still 0.
			File.WriteAllBytes("binary.txt", new byte[] { 0x4d, 0x5a, 0x90, 0, 3, 0x0a, 0xff });
			Assert.Equal(0, PTExport(out output, "import", "binary.txt"));
			Assert.Contains("Error: Line 1: the file is not a production table export", output);
			File.WriteAllText("empty.txt", "");
			Assert.Equal(0, PTExport(out output, "import", "empty.txt"));
			Assert.Contains("Error: The file holds no production tables.", output);
		}

		[Fact]
		public void BadArgumentsConnectionLogInAndFileErrors()
		{
			string output;
			// Missing or bad arguments give 255 and the usage text.
			Assert.Equal(255, PTExport(out output, "export"));
			Assert.Contains("Usage: PTExport.exe [options] <import|export> filename", output);
			Assert.Equal(255, PTExport(out output, "/mode=Sideways", "import", "tables.txt"));
			Assert.Equal(255, PTExport(out output, "copy", "tables.txt"));

			// A second free port has no listener, so the connection fails with 254, as does a
			// wrong password.
			Assert.Equal(254, Run.Program(out output, "PTExport.exe", "/port=" + FreePort(), "export", "tables.txt"));
			Assert.Contains("Unable to connect", output);
			Assert.Equal(254, PTExport(out output, "/pass=wrong", "export", "tables.txt"));
			Assert.Contains("Unable to log in", output);
			// A missing input file gives 253, and none of the failed runs created tables.txt.
			Assert.Equal(253, PTExport(out output, "import", "missing.txt"));
			Assert.False(File.Exists("tables.txt"));
		}
	}
}
