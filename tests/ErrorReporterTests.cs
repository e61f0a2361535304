/*
 * Checks that ErrorReporter.exe, given a program and its arguments but no message, runs that
 * program and then exits with code zero.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
	public class ErrorReporterTests
	{
		[Fact]
		public void WithoutMessageItOnlyStartsTheProgram()
		{
			string marker = Path.Combine(Path.GetTempPath(), "errorreporter-" + Path.GetRandomFileName());
			int exit = Run.Program("ErrorReporter.exe", "/run=/bin/touch", "/args=" + marker);
			Assert.Equal(0, exit);
			Assert.True(File.Exists(marker));
			File.Delete(marker);
		}
	}
}
