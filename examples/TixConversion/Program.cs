/*
 * Converts the input image to TIX bytes with TixConvWrapper, names and writes them, then reads the
 * written file back into a bitmap and saves it as PNG. It also pads the source bitmap and saves
 * that as a PNG. The exit code is 2 for a wrong argument count, 1 when conversion or naming fails,
 * and 0 otherwise.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

using GARMETEC.TixConversion;

namespace TixConversionExample
{
	/// <summary>
	/// Usage: TixConversionExample.exe input.png outputFolder
	/// Writes input.tix (with its file name set), input.roundtrip.png (the TIX converted back)
	/// and input.padded.png (20 pixels added on the left, 40 on the right, 10 on top).
	/// </summary>
	static class Program
	{
		static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("Usage: TixConversionExample.exe input.png outputFolder");
				return 2;
			}
			log4net.Config.BasicConfigurator.Configure();
			string name = Path.GetFileNameWithoutExtension(args[0]);
			// Each output path is the folder joined with the input's name without its extension;
			// photo.png and out give out\photo, which becomes out\photo.tix.
			string output = Path.Combine(args[1], name);
			Directory.CreateDirectory(args[1]);

			using (Bitmap source = new Bitmap(args[0]))
			{
				byte[] tix = TixConvWrapper.ConvertBitmapToTIX(source);
				// SetTIXFilename takes tix by ref, so the bytes written below are whatever array
				// it leaves in tix.
				if (tix == null || !TixConvWrapper.SetTIXFilename(name + ".tix", ref tix))
				{
					return 1;
				}
				File.WriteAllBytes(output + ".tix", tix);
				Console.WriteLine("{0}.tix: {1} bytes", output, tix.Length);

				// The file is read back from disk instead of reusing tix, so the round trip starts
				// from the bytes actually written.
				using (Bitmap back = TixConvWrapper.ConvertTIXToBitmap(File.ReadAllBytes(output + ".tix")))
				{
					back.Save(output + ".roundtrip.png", ImageFormat.Png);
					Console.WriteLine("{0}.roundtrip.png: {1}x{2}", output, back.Width, back.Height);
				}
				using (Bitmap padded = TixConvWrapper.PadBitmap(source, 20, 40, 10))
				{
					padded.Save(output + ".padded.png", ImageFormat.Png);
					Console.WriteLine("{0}.padded.png: {1}x{2}, {3} bytes of bitmap data",
						output, padded.Width, padded.Height, TixConvWrapper.GetBitmapData(padded).Length);
				}
			}
			return 0;
		}
	}
}
