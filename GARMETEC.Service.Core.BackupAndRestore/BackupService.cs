/*
 * Runs a TLS TCP server through which a remote client backs up or restores the system, with one
 * command line per connection. Start opens the listener once. Each accepted connection is wrapped
 * in an SslStream using a self-signed certificate made on first use, and its first line is split
 * by ArgumentParser; the first word then selects get, put or length. get streams a backup to the
 * client and records its byte count under a new act number, and length returns that count for a
 * given act. put receives a file of a declared length and restores from it. Initialize must have
 * supplied the connectivity, logon and publisher services before any command runs.
 */
using System;
using System.ComponentModel.Design;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using log4net;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Api.Utilities;
using GARMETEC.Service.Core.Interfaces;
using GARMETEC.Service.Core.Utilities;

namespace GARMETEC.Service.Core.BackupAndRestore
{
    public class BackupService : MarshalByRefObject, ISystemServiceController, ISystemService, ISystemServiceInit, IPublisher
    {
        private ICoreConnectivityManagement _mgr;
        private ICoreLogOn _coreLogOn;
        private TcpListener _listener;
        private IEventPublisher _publisher;
        /// <summary>
        /// Ring of backup sizes indexed by act number modulo MAX_ACTS; get writes it and length
        /// reads it. Acts 7 and 107 share slot 7, so the later one overwrites the earlier, and a
        /// slot never written reads as 0.
        /// </summary>
        private readonly long[] _actLengths = new long[MAX_ACTS];
        /// <summary>
        /// The counter is static, so act numbers keep rising across instances. The first act issued
        /// is 1, because Interlocked.Increment returns the incremented value.
        /// </summary>
        private static int _nextACT;

        public BackupService()
        {
        }

        #region ISystemServiceController Members

        public string Name { get { return "BackupManager"; } }

        public int Priority { get { return Int32.MaxValue; } }

        public void Start()
        {
            // A second Start call returns here instead of binding the port again.
            if (_listener != null)
            {
                // The service has already started
                return;
            }

            _listener = new TcpListener(IPAddress.Any, _port);
            _listener.Start();
            // Only one accept is pending at a time; OnAcceptSocket arms the next one after it has
            // finished with the current connection.
            _listener.BeginAcceptSocket(OnAcceptSocket, null);
        }

        #endregion

        #region Socket Delegate

        private void OnAcceptSocket(IAsyncResult result)
        {
            try
            {
                using (TcpClient client = _listener.EndAcceptTcpClient(result))
                using (PositionStream ns = new PositionStream(GetSslConnection(client)))
                {
                    string commandLine = ReadCommand(ns);
                    string[] parts = ArgumentParser.Parse(commandLine);
                    // parts always holds at least one element, so parts[0] cannot go out of range.
                    // An unknown first word gets no reply, and the connection is simply closed.
                    if (parts[0] == "get")
                    {
                        ExecuteGetCommand(ns, parts);
                    }
                    else if (parts[0] == "put")
                    {
                        ExecutePutCommand(ns, parts);
                    }
                    else if (parts[0] == "length")
                    {
                        ExecuteLengthCommand(ns, parts);
                    }

                    ns.Flush();
                    ns.Close();
                }
            }
            catch (IOException)
            {
                // Broken pipe or similar? Just keep going.
            }
            catch (SocketException)
            {
                // Broken pipe or similar? Just keep going.
            }
            catch (Exception e)
            {
                // Errors other than I/O or socket errors are logged here, for example the
                // FormatException for unbalanced quotes or a failed logon during get. An over-long
                // command line raises IOException and is dropped without logging.
                _log.Fatal("Error executing backup & restore operation", e);
            }

            // Re-arming after the try keeps the server accepting after a failed connection, and
            // connections are served one after another.
            _listener.BeginAcceptSocket(OnAcceptSocket, null);
        }

        #endregion

        #region ISystemServiceController Members

        public void Stop()
        {
            // We are intentionally leaving the SslServer running. Of the two ways to stop the server - stopping
            // the application or unloading the library - we cannot support the later due to the inability to
            // make synchronous remoting calls to the library since it is no longer loaded.
        }

        #endregion

        #region ISystemService Members

        public void Initialize(IServiceContainer serviceContainer)
        {
            _mgr = (ICoreConnectivityManagement) serviceContainer.GetService(typeof (ICoreConnectivityManagement));
            _coreLogOn = (ICoreLogOn) serviceContainer.GetService(typeof (ICoreLogOn));
            _publisher = (IEventPublisher)serviceContainer.GetService(typeof(IEventPublisher));
        }

        #endregion

        #region ISystemService Members

        public string GetName(CultureInfo ci)
        {
            return "BackupService";
        }

        #endregion

        private static string ReadCommand(Stream s)
        {
            StringBuilder sb = new StringBuilder();
            int b;

            // Read everything up to the first new line
            while ((b = s.ReadByte()) != -1)
            {
                // Each byte is taken as one character. Control characters, such as the carriage
                // return of a CRLF, are dropped rather than stored.
                char c = (char) b;
                if (c == '\n')
                {
                    break;
                }

                if (!Char.IsControl(c))
                {
                    // The check comes before appending, so at most 1024 printable characters are
                    // accepted and the 1025th raises IOException.
                    if (sb.Length == MAX_COMMAND_LENGTH)
                    {
                        throw new IOException("The command line is longer than " + MAX_COMMAND_LENGTH + " characters.");
                    }

                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        private static void WriteLine(Stream s, string value)
        {
            string data = value + "\r\n";
            byte[] b = Encoding.ASCII.GetBytes(data);
            s.Write(b, 0, b.Length);
            // Flushing after every line lets the client read a reply before any bulk data follows.
            s.Flush();
        }

        private void ExecuteGetCommand(PositionStream ns, string[] command)
        {
            // get needs user, password and profile after the command word, four parts in all.
            if (command.Length < 4)
            {
                WriteLine(ns, "ERROR: missing args");
                return;
            }

            using (LogOnUser.ILogonSession session = LogOnUser.CreateSession(_coreLogOn, command[1], command[2]))
            {
                // The Assert runs inside the logon session and demands write access to
                // SystemsMaintenance before any act number or backup data is sent.
                SecurityHelper.Assert("SystemsMaintenance", AccessLevel.WRITE);

                long act = Interlocked.Increment(ref _nextACT);
                // The act number goes out first as its own line, and the backup bytes follow
                // directly on the same stream.
                WriteLine(ns, act.ToString());
                long start = ns.BytesWritten;
                BackupManager.Backup(_mgr, ns, command[3]);
                ns.Flush();
                // start is taken after the act line is written, so the stored length counts only
                // the backup bytes. For example, act 105 stores its size in slot 5.
                _actLengths[act % _actLengths.Length] = ns.BytesWritten - start;
            }
        }

        private void ExecutePutCommand(Stream ns, string[] command)
        {
            // put takes the byte length, the user and the password, in that order.
            if (command.Length < 4)
            {
                WriteLine(ns, "ERROR: missing args - 'length'");
                return;
            }

            long length;
            if (!long.TryParse(command[1], out length))
            {
                WriteLine(ns, "ERROR: invalid argument - could not be parsed");
                return;
            }

            // The upload is staged in a temporary file, so the restore starts only once the whole
            // file has arrived and its length has been checked. The finally block removes the file
            // on every path.
            string tempFilePath =  Path.GetTempFileName();
            LogOnUser.ILogonSession session = null;
            try
            {
                session = LogOnUser.CreateSession(_coreLogOn, command[2], command[3]);
                SecurityHelper.Assert("SystemsMaintenance", AccessLevel.WRITE);
                // Connect OK is sent only after the logon and the permission check succeed, which
                // tells the client to start sending the file.
                WriteLine(ns, "Connect OK");
                using (FileStream fs = new FileStream(tempFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    // Write the restoration file.
                    byte[] buf = new byte[8192];
                    long total = 0;
                    // Reading stops when exactly length bytes have arrived, when the peer closes,
                    // or when the stream fails. Any shortfall is caught by the position check
                    // below.
                    while (total != length)
                    {
                        try
                        {
                            if (!ns.CanRead)
                            {
                                // Stop reading if the stream can't be read
                                break;
                            }

                            int count = ns.Read(buf, 0, buf.Length);
                            if (count == 0)
                            {
                                break; // No more data, so stop reading
                            }

                            total += count;
                            fs.Write(buf, 0, count);
                        }
                        catch (IOException)
                        {
                            // Stop reading if we cannot read any more data
                            break;
                        }
                    }

                    // fs.Position equals the number of bytes written. A short upload, such as 900
                    // bytes against a declared 1000, is therefore rejected before
                    // BackupManager.Restore is called.
                    if (fs.Position != length)
                    {
                        // The file length did not match what was passed on the command line. Assuming corrupt file - don't restore.
                        WriteLine(ns, "ERROR: file length incorrect - cannot restore.");
                        return;
                    }

                    // Rewinds so the restore reads the file from its first byte.
                    fs.Seek(0, SeekOrigin.Begin);
                    BackupManager.Restore(_mgr, fs);
                    WriteLine(ns, "OK");

                    // Log the restore event
                    WriteToSystemLog(String.Format("{0} restored the system", command[2]));
                }
            }
            catch (Exception ex)
            {
                // Failures in the logon, the permission check or the restore itself are sent to
                // the client as one error line and never reach OnAcceptSocket.
                WriteLine(ns, "ERROR: Exception caught - " + ex.Message);
            }
            finally
            {
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }

                if (session != null)
                {
                    session.Dispose();
                }
            }
        }

        private void ExecuteLengthCommand(Stream ns, string[] command)
        {
            if (command.Length < 2)
            {
                WriteLine(ns, "ERROR: missing Args - 'act'");
                return;
            }

            long act;
            if (!long.TryParse(command[1], out act))
            {
                WriteLine(ns, "ERROR: invalid argument - could not be parsed");
                return;
            }

            // A negative act would give a negative remainder, and so an out-of-range index into
            // _actLengths, so it is refused here.
            if (act < 0)
            {
                WriteLine(ns, "ERROR: invalid argument - 'act' out of range");
                return;
            }

            // length takes the act, the user and the password; the act is checked before the
            // credentials are.
            if (command.Length < 4)
            {
                WriteLine(ns, "ERROR: missing Args");
                return;
            }

            using (LogOnUser.CreateSession(_coreLogOn, command[2], command[3]))
            {
                SecurityHelper.Assert("SystemsMaintenance", AccessLevel.WRITE);
                WriteLine(ns, _actLengths[act % _actLengths.Length].ToString());
            }
        }

        private static Stream GetSslConnection(TcpClient client)
        {
            NetworkStream s = client.GetStream();
            SslStream ssl = new SslStream(s, false, RemoteCertificateValidationHandler);
            // Only TLS 1.2 is offered, and no client certificate is requested.
            ssl.AuthenticateAsServer(ServerCertificate, false, System.Security.Authentication.SslProtocols.Tls12, false);
            return ssl;
        }

        private static bool RemoteCertificateValidationHandler(
            object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // do nothing with the certificate - no validations
            return true;
        }

        private void WriteToSystemLog(string msg)
        {
            // Publishes the message as an informational event under the source name System
            // Restore.
            _publisher.Publish(new LocalErrorOrWarningEvent(CmdMsg.Info(msg), null, "System Restore", this));
        }

        private static readonly ILog _log = LogManager.GetLogger(typeof (BackupService));
        private static X509Certificate2 _serverCertificate;
        private static ushort _port = 51913;

        //Capped at this value to mitigate situation where acts are requested and never collected.
        private const int MAX_ACTS = 100;

        // Longer than any command line ("get USER PASSWORD PROFILE" and the like).
        private const int MAX_COMMAND_LENGTH = 1024;

        /// <summary>
        /// The certificate is loaded once and cached in a static field. If the file in the settings
        /// directory is missing, a new certificate is created and saved there first, so later
        /// starts reuse the same key.
        /// </summary>
        private static X509Certificate2 ServerCertificate
        {
            get
            {
                if (_serverCertificate == null)
                {
                    // The certificate is made for this installation on first use, so it is not in a Windows
                    // certificate store. We need to explicitly save it somewhere. We may as well put in the settings
                    // directory so it will be easy for the admin to update in the future.
                    string filename = Path.Combine(NGWEnvironment.SettingsPath, "garmetec-galvarix-colos.pfx");
                    if (!File.Exists(filename))
                    {
                        CreateServerCertificate(filename);
                    }

                    _serverCertificate = new X509Certificate2(filename);
                }

                return _serverCertificate;
            }
        }

        /// <summary>
        /// Writes a self-signed certificate with a new private key to a password-less PKCS#12 file.
        /// </summary>
        private static void CreateServerCertificate(string filename)
        {
            SecureRandom random = new SecureRandom();
            RsaKeyPairGenerator keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(random, 2048));
            AsymmetricCipherKeyPair keys = keyGenerator.GenerateKeyPair();
            X509Name name = new X509Name("CN=BackupService");
            Org.BouncyCastle.X509.X509V3CertificateGenerator generator = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
            // BigInteger(64, random) lies between 0 and 2^64 - 1, so adding one keeps the serial
            // number positive and never zero.
            generator.SetSerialNumber(new BigInteger(64, random).Add(BigInteger.One));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            // Backdating by a day keeps the certificate valid for a peer whose clock runs slightly
            // behind. The certificate expires twenty years after it is created.
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(20));
            generator.SetPublicKey(keys.Public);
            Org.BouncyCastle.X509.X509Certificate certificate =
                generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private, random));
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("BackupService", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
            // CreateNew throws if the file already exists, so an existing certificate file is
            // never overwritten.
            using (FileStream fs = new FileStream(filename, FileMode.CreateNew, FileAccess.Write))
            {
                // The empty password array matches the X509Certificate2 constructor in
                // ServerCertificate, which loads the file without a password.
                store.Save(fs, new char[0], random);
            }
        }
    }
}
