/*
 * Tests the TIX conversion wrapper on a small 13 by 5 picture. It covers converting to TIX and
 * back, renaming the file inside TIX data, getting null back for null or foreign bytes, padding a
 * bitmap, and reading its raw pixel bytes. The picture has three dark pixels and one light gray
 * one, which shows which colours come back black.
 */
using System.Drawing;
using System.Linq;
using System.Text;
using GARMETEC.TixConversion;
using Xunit;

namespace Tests
{
	public class TixConversionTests
	{
		/// <summary>
		/// White, with black at (0,0) and (12,4), dark blue at (8,2) and light gray at (3,1).
		/// </summary>
		static Bitmap Picture()
		{
			Bitmap bmp = new Bitmap(13, 5);
			using (Graphics g = Graphics.FromImage(bmp))
			{
				g.Clear(Color.White);
			}
			bmp.SetPixel(0, 0, Color.Black);
			bmp.SetPixel(12, 4, Color.Black);
			bmp.SetPixel(8, 2, Color.FromArgb(20, 20, 90));
			bmp.SetPixel(3, 1, Color.LightGray);
			return bmp;
		}

		static bool IsBlack(Color c)
		{
			// Compares ARGB values, because Color equality also compares whether a colour is a
			// named one.
			return c.ToArgb() == Color.Black.ToArgb();
		}

		[Fact]
		public void TixAndBackKeepsBlackAndWhitePixels()
		{
			using (Bitmap source = Picture())
			using (Bitmap back = TixConvWrapper.ConvertTIXToBitmap(TixConvWrapper.ConvertBitmapToTIX(source)))
			{
				Assert.Equal(source.Size, back.Size);
				for (int y = 0; y < source.Height; y++)
				{
					for (int x = 0; x < source.Width; x++)
					{
						// The dark blue pixel is expected to come back black and the light gray
						// one white.
						bool dark = (x == 0 && y == 0) || (x == 12 && y == 4) || (x == 8 && y == 2);
						Assert.Equal(dark, IsBlack(back.GetPixel(x, y)));
					}
				}
			}
		}

		[Fact]
		public void SetTixFilenameChangesTheNameOnlyWhenItFits()
		{
			using (Bitmap source = Picture())
			{
				byte[] tix = TixConvWrapper.ConvertBitmapToTIX(source);
				Assert.True(TixConvWrapper.SetTIXFilename("first.tix", ref tix));
				Assert.Contains("first.tix", Encoding.ASCII.GetString(tix));
				// A shorter name replaces a longer one and leaves no part of the old name behind.
				Assert.True(TixConvWrapper.SetTIXFilename("b.tix", ref tix));
				string text = Encoding.ASCII.GetString(tix);
				Assert.Contains("b.tix", text);
				Assert.DoesNotContain("first", text);

				// A 200-character name does not fit, so the call returns false and the data stays
				// byte for byte the same and still decodes.
				byte[] before = (byte[])tix.Clone();
				Assert.False(TixConvWrapper.SetTIXFilename(new string('n', 200), ref tix));
				Assert.Equal(before, tix);
				using (Bitmap back = TixConvWrapper.ConvertTIXToBitmap(tix))
				{
					Assert.True(IsBlack(back.GetPixel(12, 4)));
				}
			}
		}

		[Fact]
		public void ConvertTixToBitmapGivesNullForNullOrForeignData()
		{
			Assert.Null(TixConvWrapper.ConvertTIXToBitmap(null));
			// Two hundred bytes of 7 are not TIX data, and null is returned instead of an
			// exception.
			Assert.Null(TixConvWrapper.ConvertTIXToBitmap(Enumerable.Repeat((byte)7, 200).ToArray()));
		}

		[Fact]
		public void PadBitmapPlacesTheSourceByThePaddings()
		{
			using (Bitmap source = Picture())
			using (Bitmap padded = TixConvWrapper.PadBitmap(source, 4, 6, 3))
			{
				Assert.Equal(new Size(13 + 4 + 6, 5 + 3), padded.Size);
				Assert.True(IsBlack(padded.GetPixel(4, 3)));
				Assert.True(IsBlack(padded.GetPixel(16, 7)));
				Assert.Equal(source.GetPixel(3, 1).ToArgb(), padded.GetPixel(7, 4).ToArgb());
				Assert.Equal(Color.White.ToArgb(), padded.GetPixel(3, 3).ToArgb());
				Assert.Equal(Color.White.ToArgb(), padded.GetPixel(4, 2).ToArgb());
				Assert.Equal(Color.White.ToArgb(), padded.GetPixel(17, 7).ToArgb());
			}
		}

		[Fact]
		public void GetBitmapDataGivesTheArgbPixels()
		{
			using (Bitmap source = Picture())
			{
				byte[] data = TixConvWrapper.GetBitmapData(source);
				Assert.Equal(13 * 5 * 4, data.Length);
				// Four bytes per pixel in rows of 13 pixels with no row padding, so pixel (8,2)
				// starts at (2*13+8)*4 = 136; read as a little-endian int it equals ToArgb.
				int at = (2 * 13 + 8) * 4;
				Assert.Equal(Color.FromArgb(20, 20, 90).ToArgb(), System.BitConverter.ToInt32(data, at));
				// Offset 4 is pixel (1,0), which is white.
				Assert.Equal(Color.White.ToArgb(), System.BitConverter.ToInt32(data, 4));
			}
		}
	}
}
