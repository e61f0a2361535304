/*
 * Runs a program from the bin folder under mono with each argument wrapped in double quotes,
 * collects its standard output followed by its standard error as one string, and returns its exit
 * code. A program still running after a minute is killed and reported with a TimeoutException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Tests
{
	/// <summary>Starts one of the product's programs from the shared output folder under Mono.</summary>
	static class Run
	{
		/// <summary>
		/// Two folder levels up from the test assembly's base directory, then into bin.
		/// </summary>
		public static readonly string BinFolder = Path.GetFullPath(Path.Combine(
			AppDomain.CurrentDomain.BaseDirectory, "..", "..", "bin"));

		public static int Program(string exe, params string[] args)
		{
			string output;
			return Program(out output, exe, args);
		}

		public static int Program(out string output, string exe, params string[] args)
		{
			var psi = new ProcessStartInfo("mono")
			{
				Arguments = "\"" + Path.Combine(BinFolder, exe) + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")),
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			using (Process p = System.Diagnostics.Process.Start(psi))
			{
				output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
				if (!p.WaitForExit(60000))
				{
					p.Kill();
					throw new TimeoutException(exe + " did not exit");
				}
				return p.ExitCode;
			}
		}
	}
}
