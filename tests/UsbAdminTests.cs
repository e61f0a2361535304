/*
 * Runs UsbAdmin.exe against a printer list written to a temporary file named in
 * PRINT_SPOOLER_PRINTERS, then checks its exit code and the file. Only a Datamax printer on a USB
 * port gets its direct flag set, with exit code 0. Other printers give 1 and a wrong argument
 * count gives 2, and in both cases the file is left unchanged.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
	/// <summary>UsbAdmin.exe over the print spooler stand-in, its printer list in a temp file.</summary>
	public class UsbAdminTests : IDisposable
	{
		const string List =
			"# name\tdriver\tport\tdirect\n" +
			"Label 1\tDatamax-O'Neil E-4205A\tUSB001\tno\n" +
			"Office\tHP LaserJet 4\tUSB002\tno\n" +
			"Label 2\tDatamax I-4208\tLPT1:\tno\n";

		readonly string _list = Path.Combine(Path.GetTempPath(), "printers-" + Path.GetRandomFileName());

		/// <summary>
		/// xUnit builds a new instance for each test, so every test starts from the same list.
		/// </summary>
		public UsbAdminTests()
		{
			File.WriteAllText(_list, List);
			Environment.SetEnvironmentVariable("PRINT_SPOOLER_PRINTERS", _list);
		}

		public void Dispose()
		{
			File.Delete(_list);
		}

		[Fact]
		public void DatamaxOnUsbPrintsDirectly()
		{
			Assert.Equal(0, Run.Program("UsbAdmin.exe", "Label 1"));
			Assert.Equal(List.Replace("USB001\tno", "USB001\tyes"), File.ReadAllText(_list));
		}

		[Theory]
		[InlineData("Unknown")]
		[InlineData("Office")]
		[InlineData("Label 2")]
		public void OtherPrintersAreRefusedAndLeftAsTheyAre(string printer)
		{
			Assert.Equal(1, Run.Program("UsbAdmin.exe", printer));
			Assert.Equal(List, File.ReadAllText(_list));
		}

		[Fact]
		public void NeedsExactlyOneArgument()
		{
			Assert.Equal(2, Run.Program("UsbAdmin.exe"));
			Assert.Equal(2, Run.Program("UsbAdmin.exe", "Label", "1"));
			Assert.Equal(List, File.ReadAllText(_list));
		}
	}
}
