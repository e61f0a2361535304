/*
 * Runs a console tool that reads its settings through CommandLine, opens a connection and logs in
 * with ConnectivityClient, then either sends a file's bytes to the service's "ImportDatabase"
 * service or writes that service's exported schema to a new file. The connection is static state
 * held by ConnectivityClient, so Connect and LogIn must succeed before Import or Export fetch the
 * service from ConnectivityClient.Service. Each stage reports its failure on standard error and
 * maps it to a negative exit code returned from Main.
 */
namespace ObdeRa.ProductionTableExport
{
    using System;
    using System.IO;

    using GARMETEC.Service.Api;
    using GARMETEC.Service.Api.Data.ProductionTables;
    using GARMETEC.Service.Api.Interceptors;
    using GARMETEC.Service.Api.Utilities;

    /// <summary>
    /// A basic tool for migrating production tables data from 1 printer to another
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Exit codes returned by Main: zero on success and a distinct negative value per failure
        /// stage, except that a failed connection and a failed login both return ERR_LOGIN.
        /// </summary>
        private const int OK = 0;

        private const int ERR_ARGUMENTS = -1;

        private const int ERR_LOGIN = -2;

        private const int ERR_FILE = -3;

        private const int ERR_UNEXPECTED_ERROR = -4;

        private static int Main(string[] args)
        {
            var settings = new CommandLine(args);

            // A valid CommandLine holds exactly two positional arguments, so Operation and
            // FilePath are both set past this check.
            if (!settings.IsValid)
            {
                PrintUsage();
                return ERR_ARGUMENTS;
            }

            if (!Connect(settings.HostName, settings.Port))
            {
                return ERR_LOGIN;
            }

            if (!LogIn(settings.UserName, settings.Password))
            {
                return ERR_LOGIN;
            }

            // The comparison is exact and case-sensitive, so "Import" or "EXPORT" fall through to
            // the usage text and ERR_ARGUMENTS even after a successful login.
            if (settings.Operation == "import")
            {
                return Import(settings.FilePath, settings.CommitMode);
            }

            if (settings.Operation == "export")
            {
                return Export(settings.FilePath);
            }

            PrintUsage();
            return ERR_ARGUMENTS;
        }

        private static int Import(string filePath, CommitMode mode)
        {
            // Import needs an existing file, while Export below refuses to run if the file already
            // exists.
            if (!File.Exists(filePath))
            {
                Console.Error.WriteLine("ERROR: Unable to open file '{0}'", filePath);
                return ERR_FILE;
            }

            try
            {
                // A failed cast of the service object or of the returned proxy throws, and the
                // catch below turns it into ERR_UNEXPECTED_ERROR.
                var importProxy = (IImportDatabaseService)((SystemServiceInterceptorManager)ConnectivityClient.Service).GetService("ImportDatabase");

                using (var inputStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The buffer is sized from the length at open time, and the loop keeps reading
                    // because Read may return fewer bytes than asked; for a 1000-byte file read as
                    // 600 then 400, count ends at 1000 and the loop stops on the full buffer.
                    var buffer = new byte[inputStream.Length];
                    int count = 0, read;
                    while (count < buffer.Length && (read = inputStream.Read(buffer, count, buffer.Length - count)) > 0)
                    {
                        count += read;
                    }

                    // A file that shrank while it was read is sent as far as it was read.
                    Array.Resize(ref buffer, count);

                    // The call returns OK whatever types the returned messages carry; only an
                    // exception changes the exit code.
                    var report = importProxy.Import(buffer, mode);
                    WriteLogMessages(report);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return ERR_UNEXPECTED_ERROR;
            }

            return OK;
        }

        private static int Export(string filePath)
        {
            if (File.Exists(filePath))
            {
                Console.Error.WriteLine("ERROR: The file '{0}' already exists", filePath);
                return ERR_FILE;
            }

            try
            {
                var importProxy = (IImportDatabaseService)((SystemServiceInterceptorManager)ConnectivityClient.Service).GetService("ImportDatabase");
                // File.WriteAllBytes creates the file and writes the whole exported schema in one
                // call.
                File.WriteAllBytes(filePath, importProxy.ExportSchema());
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return ERR_UNEXPECTED_ERROR;
            }

            return OK;
        }

        private static bool Connect(string hostname, int port)
        {
            try
            {
                ConnectivityClient.Connect(hostname, port);
                return true;
            }
            catch (ConnectivityClientException ex)
            {
                Console.Error.WriteLine("ERROR: Unable to connect to the connectivity service:");
                Console.Error.WriteLine(ex.Message);
                return false;
            }
        }

        private static bool LogIn(string username, string password)
        {
            try
            {
                // A false result and a thrown exception both yield false; only the thrown case
                // prints the exception message after the error line.
                if (!ConnectivityClient.LogIn(username, password, "Product Table Export"))
                {
                    Console.Error.WriteLine("ERROR: Unable to log in to the service using the supplied credentials");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("ERROR: Unable to log in to the service using the supplied credentials:");
                Console.Error.WriteLine(ex.Message);
                return false;
            }

            return true;
        }

        private static void WriteLogMessages(ICmdMsg[] log)
        {
            // The header appears only when there is at least one message, so an empty report
            // prints nothing.
            if (log.Length > 0)
            {
                Console.Out.WriteLine("The following messages were generated during the import:");
            }

            foreach (var entry in log)
            {
                Console.Out.WriteLine("{0}: {1}", entry.Type, entry.Message);
            }
        }

        private static void PrintUsage()
        {
            // Usage goes to standard output, unlike the error messages, which go to standard
            // error.
            Console.WriteLine("PTExport.exe - Imports and Exports production table data from CoLOS\r\n" +
                "\r\n" +
                "Usage: PTExport.exe [options] <import|export> filename\r\n" +
                "\r\n" +
                "Options:\r\n" +
                "\t/host=<hostname> - The hostname of the service\r\n" +
                "\t/port=<port> - The port number of the service\r\n" +
                "\t/user=<user> - The username to log in as\r\n" +
                "\t/pass=<password> - The password to log in with\r\n" +
                "\t/mode=<commitmode> - The mode to use to import\r\n");
        }
    }
}
