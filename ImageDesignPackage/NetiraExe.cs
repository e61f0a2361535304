/*
 * Starts the program on a single-threaded apartment thread by creating a MainApp and passing it
 * the command-line arguments.
 */
using System;

namespace ImageDesignPackage
{
    public  sealed class NetiraExe
    {
        /// <summary>
        /// Private, so the class cannot be instantiated.
        /// </summary>
        private NetiraExe()
        {
        }

        [STAThreadAttribute]
        static void Main(string[] args)
        {
            MainApp app = new MainApp();
            app.Run(args);
        }
    }
}
