/*
 * Wraps the native TixConv library so that managed Bitmap objects and TIX byte arrays can be
 * converted into each other, padded, or reduced to raw bitmap data. Each public method either
 * turns a Bitmap into a GDI bitmap handle or copies a byte array into unmanaged memory. It then
 * calls the matching native function, copies any native output back into managed memory, and
 * releases GDI handles through the gdi32 DeleteObject import. Exceptions are caught and written to
 * the shared static log4net logger, and the method then returns null or false instead of throwing.
 */
using System;
using System.Runtime.InteropServices; // For: DllImport

using System.Drawing;
using System.Drawing.Drawing2D;

using GARMETEC.NGW;


using log4net;

namespace GARMETEC.TixConversion
{
    /// <summary>
    /// Static class for wrapping TixConv and Gdi32 calls
    /// </summary>
    public class TixConvWrapper
    {
        // log4net log
        private static readonly ILog _log = LogManager.GetLogger(typeof(TixConvWrapper));

        /******** TIXCONV.DLL IMPORTS ********/

        [DllImport("TixConv.dll",
            CharSet = CharSet.Auto,
            CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr PadBitmap(IntPtr pHBitmap, int leftPadding, int rightPadding, int topPadding);

        /// <summary>
        /// The native side returns a buffer pointer and its length through the ref parameters. The
        /// wrapper copies byteCount bytes from that pointer and then releases it with
        /// FreeCoTaskMem.
        /// </summary>
        [DllImport("TixConv.dll",
			CharSet = CharSet.Auto,
            CallingConvention = CallingConvention.Cdecl)]
        static extern void ConvertBitmapToTIX (IntPtr hBitmap, ref IntPtr ppBuffer, ref int byteCount);

        [DllImport("TixConv.dll", 
			CharSet = CharSet.Auto,
            CallingConvention = CallingConvention.Cdecl)]
        static extern void ConvertTIXToBitmap(IntPtr pTixBytes, int tixSize, ref IntPtr pHBitmap);

        /// <summary>
        /// A nonzero return is treated as success, and only then does the wrapper copy the bytes at
        /// pTixData back into the managed array. The filename is marshalled as ANSI.
        /// </summary>
        [DllImport("TixConv.dll",
			CharSet = CharSet.Ansi,
            CallingConvention = CallingConvention.Cdecl)]
        static extern int SetTIXFilename(string filename, IntPtr pTixData);

        [DllImport("TixConv.dll",
			CharSet = CharSet.Auto,
            CallingConvention = CallingConvention.Cdecl)]
        static extern void GetBitmapData(IntPtr hBitmap, ref IntPtr ppBuffer, ref int byteCount);

        /******** GDI32.DLL IMPORTS ********/

        [DllImport("gdi32.dll", CallingConvention = CallingConvention.StdCall )]
        static extern bool DeleteObject(IntPtr o);  // From WinGdi.h


        /// <summary>
        /// The constructor is private, so the class is used only through its static methods.
        /// </summary>
        private TixConvWrapper()
        {
        }

        public static byte[] ConvertBitmapToTIX( Bitmap bmp )
        {
            byte[] result = null;
            int byteCnt = 0;
            IntPtr hBitmap = IntPtr.Zero;

            try
            {
                // GetHbitmap creates a new GDI handle that this method owns, which is why the
                // finally block deletes it with DeleteObject.
                hBitmap = bmp.GetHbitmap();
                IntPtr buffer = IntPtr.Zero;

                ConvertBitmapToTIX(hBitmap, ref buffer, ref byteCnt);
                // A zero byte count leaves result null. Callers therefore receive null both when
                // there is no output and when an exception was logged.
                if (byteCnt > 0)
                {
                    result = new byte[byteCnt];
                    System.Runtime.InteropServices.Marshal.Copy(buffer, result, 0, byteCnt);
                    System.Runtime.InteropServices.Marshal.FreeCoTaskMem(buffer);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to convert bitmap to TIX", ex);
            }
            finally
            {
                DeleteObject(hBitmap);
            }

            return result;
        }

        public static Bitmap ConvertTIXToBitmap(byte[] tixData)
        {
            Bitmap result = null;
            IntPtr bitmap = IntPtr.Zero;

            try
            {
                // The TIX bytes are copied into unmanaged memory because the native function takes
                // a raw pointer and a length.
                IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(tixData.Length);
                System.Runtime.InteropServices.Marshal.Copy(tixData, 0, buffer, tixData.Length);

                bitmap = IntPtr.Zero;
                ConvertTIXToBitmap(buffer, tixData.Length, ref bitmap);
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(buffer);

                // FromHbitmap builds a managed Bitmap from the handle. The native handle can then
                // be deleted in finally while the returned Bitmap stays usable.
                result = Image.FromHbitmap(bitmap);
            }
            catch (Exception ex)
            {
                _log.Error("Failed to convert TIX data to bitmap", ex);
            }
            finally
            {
                DeleteObject(bitmap);
            }

            return result;
        }

        /// <summary>
        /// The native call edits a copy of the TIX data held in unmanaged memory. That copy is
        /// written back into the same array only when the call reports success, so on failure
        /// tixData keeps its contents. The copy back uses tixData.Length, so the bytes can change
        /// but the array's size cannot.
        /// </summary>
        public static bool SetTIXFilename(String filename, ref byte[] tixData)
        {
            bool result = false;

            try
            {
                IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(tixData.Length);
                System.Runtime.InteropServices.Marshal.Copy(tixData, 0, buffer, tixData.Length);

                bool success = SetTIXFilename(filename, buffer) != 0;
                if (success)
                {
                    System.Runtime.InteropServices.Marshal.Copy(buffer, tixData, 0, tixData.Length);
                }
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(buffer);

                result = success;
            }
            catch (Exception ex)
            {
                _log.Error(
                    String.Format("Failed to set TIX filename using '{0}'", filename), 
                    ex
                );
            }

            return result;
        }

        /// <summary>
        /// Both the source handle and the padded handle are deleted in finally, which runs after
        /// the return value has been built. The caller therefore owns only the managed Bitmap, and
        /// gets null when padding fails.
        /// </summary>
        public static Bitmap PadBitmap(Bitmap bmp, int leftPadding, int rightPadding, int topPadding)
        {
            IntPtr hBitmap = IntPtr.Zero;
            IntPtr result = IntPtr.Zero;

            try
            {
                hBitmap = bmp.GetHbitmap();
                result = PadBitmap(hBitmap, leftPadding, rightPadding, topPadding);

                return Image.FromHbitmap(result);
            }
            catch (Exception ex)
            {
                _log.Error(
                    String.Format("Failed to pad bitmap: left={0}, right={1}, top={2}", 
                          leftPadding, rightPadding, topPadding),
                    ex
                );
            }
            finally
            {
                DeleteObject(hBitmap);
                DeleteObject(result);
            }

            return null;
        }

        /// <summary>
        /// Follows the same steps as ConvertBitmapToTIX, but returns whatever bytes the native
        /// GetBitmapData call produces.
        /// </summary>
        public static byte[] GetBitmapData(Bitmap bmp)
        {
            byte[] result = null;
            int byteCnt = 0;
            IntPtr hBitmap = IntPtr.Zero;

            try
            {
                hBitmap = bmp.GetHbitmap();
                IntPtr buffer = IntPtr.Zero;

                GetBitmapData(hBitmap, ref buffer, ref byteCnt);
                if (byteCnt > 0)
                {
                    result = new byte[byteCnt];
                    System.Runtime.InteropServices.Marshal.Copy(buffer, result, 0, byteCnt);
                    System.Runtime.InteropServices.Marshal.FreeCoTaskMem(buffer);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to get bitmap data", ex);
            }
            finally
            {
                DeleteObject(hBitmap);
            }

            return result;
        }
    }

    /// <summary>
    /// Used when converting an Image to a TIX bitmap.
    /// See tixdefs.h
    /// </summary>
    public enum DitherMethod
    {
        /// <summary>
        /// Each method's index is shifted left by 16 bits, so it lies above the low 16 bits. For
        /// example, ditherStucki is 2 &lt;&lt; 16 = 131072 (0x20000).
        /// </summary>
        ditherNone = (0 << 16),
        ditherFloydSteinberg = (1 << 16),
        ditherStucki = (2 << 16),
        ditherBurkes = (3 << 16),
        ditherSierra = (4 << 16),
        ditherStevensonArce = (5 << 16),
        ditherJarvis = (6 << 16),
        ditherOrdered = (7 << 16),
        ditherClustered = (8 << 16),
    };
}
