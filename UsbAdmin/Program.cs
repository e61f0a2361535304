/*
 * Passes the single command-line argument to a Datamax USB direct print and returns the outcome as
 * an exit code.
 */
namespace UsbAdmin
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                // A wrong argument count exits with 2, distinct from print failure (1) and success
                // (0).
                return 2;
            }

            GARMETEC.Drivers.Datamax.Usb.DatamaxUsbService svc = new GARMETEC.Drivers.Datamax.Usb.DatamaxUsbService();
            bool ok = svc.MakeDirectPrint(args[0]);
            return ok ? 0 : 1;
        }
    }
}
