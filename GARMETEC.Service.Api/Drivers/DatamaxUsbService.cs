using System;
using System.Runtime.InteropServices;

using log4net;

namespace GARMETEC.Drivers.Datamax.Usb
{
	/// <summary>
	/// Administers Datamax printers installed on a USB port through the print spooler.
	/// </summary>
	public class DatamaxUsbService
	{
		private static readonly ILog _log = LogManager.GetLogger(typeof(DatamaxUsbService));

		#region Spooler imports (winspool.drv)

		const int PRINTER_ALL_ACCESS = 0x000F000C;
		const int PRINTER_ATTRIBUTE_DIRECT = 0x00000002;

		[StructLayout(LayoutKind.Sequential)]
		struct PRINTER_DEFAULTS
		{
			public IntPtr pDatatype;
			public IntPtr pDevMode;
			public int DesiredAccess;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		struct PRINTER_INFO_2
		{
			public string pServerName;
			public string pPrinterName;
			public string pShareName;
			public string pPortName;
			public string pDriverName;
			public string pComment;
			public string pLocation;
			public IntPtr pDevMode;
			public string pSepFile;
			public string pPrintProcessor;
			public string pDatatype;
			public string pParameters;
			public IntPtr pSecurityDescriptor;
			public int Attributes;
			public int Priority;
			public int DefaultPriority;
			public int StartTime;
			public int UntilTime;
			public int Status;
			public int cJobs;
			public int AveragePPM;
		}

		[DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
		static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

		[DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
		static extern bool GetPrinter(IntPtr hPrinter, int level, IntPtr pPrinter, int cbBuf, out int pcbNeeded);

		[DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
		static extern bool SetPrinter(IntPtr hPrinter, int level, IntPtr pPrinter, int command);

		[DllImport("winspool.drv", SetLastError = true)]
		static extern bool ClosePrinter(IntPtr hPrinter);

		#endregion

		/// <summary>
		/// Makes the named printer print directly to the device, bypassing the print queue.
		/// </summary>
		/// <returns>false if the printer does not exist, is not a Datamax on a USB port, or cannot be changed</returns>
		public bool MakeDirectPrint(string deviceName)
		{
			PRINTER_DEFAULTS defaults = new PRINTER_DEFAULTS();
			defaults.DesiredAccess = PRINTER_ALL_ACCESS;
			IntPtr hPrinter;
			if (!OpenPrinter(deviceName, out hPrinter, ref defaults))
			{
				_log.WarnFormat("Cannot open printer '{0}' (error {1})", deviceName, Marshal.GetLastWin32Error());
				return false;
			}

			IntPtr buffer = IntPtr.Zero;
			try
			{
				// The first call only asks for the size of the buffer.
				int needed;
				GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out needed);
				buffer = Marshal.AllocHGlobal(needed);
				if (!GetPrinter(hPrinter, 2, buffer, needed, out needed))
				{
					_log.WarnFormat("Cannot read printer '{0}' (error {1})", deviceName, Marshal.GetLastWin32Error());
					return false;
				}

				PRINTER_INFO_2 info = (PRINTER_INFO_2)Marshal.PtrToStructure(buffer, typeof(PRINTER_INFO_2));
				if (!IsDatamaxUsb(info.pDriverName, info.pPortName))
				{
					_log.WarnFormat("Printer '{0}' (driver '{1}', port '{2}') is not a Datamax USB printer", deviceName, info.pDriverName, info.pPortName);
					return false;
				}

				// Only the attributes change; the rest goes back as GetPrinter filled it in.
				Marshal.WriteInt32(buffer, (int)Marshal.OffsetOf(typeof(PRINTER_INFO_2), "Attributes"), info.Attributes | PRINTER_ATTRIBUTE_DIRECT);
				if (!SetPrinter(hPrinter, 2, buffer, 0))
				{
					_log.WarnFormat("Cannot change printer '{0}' (error {1})", deviceName, Marshal.GetLastWin32Error());
					return false;
				}
				return true;
			}
			finally
			{
				if (buffer != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(buffer);
				}
				ClosePrinter(hPrinter);
			}
		}

		/// <summary>
		/// A Datamax printer has a Datamax driver; a USB port is named USB001, USB002, ...
		/// </summary>
		static bool IsDatamaxUsb(string driverName, string portName)
		{
			return driverName != null && driverName.IndexOf("Datamax", StringComparison.OrdinalIgnoreCase) >= 0
				&& portName != null && portName.StartsWith("USB", StringComparison.OrdinalIgnoreCase);
		}
	}
}
