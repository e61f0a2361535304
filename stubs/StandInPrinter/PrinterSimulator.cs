// Stand-in for a real coding printer, which cannot be had here: a printer simulator that listens
// on a TCP port and answers CR-terminated text commands, one reply line per command:
//   STATUS        -> "OK <status>"        (status: Ready unless set otherwise)
//   JOB           -> "OK <current job>"   (empty when none is selected)
//   SELECT <job>  -> "OK <job>"           (the job becomes the current job; several jobs: a|b)
//   REQUEST <job> [user] -> "OK ..."      (the operator asks for a job, as the console's `request` does)
//   TRIGGER       -> "OK [<job> [user]]"  (the job asked for since the last TRIGGER, if any)
//   PROMPT <name>=<value> -> "OK <value>" (a prompt, answered with its current value)
//   RESULT <results>      -> "OK"         (the per-device results of a group selection)
//   anything else -> "ERR <reason>"
// Started as `StandInPrinter.exe <port> [address]` (address defaults to loopback); its console takes
// `status <text>` (what STATUS reports from then on),
// `request <job> [user]` and `quit`; without a console it serves until killed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandInPrinter
{
	public class PrinterSimulator : IDisposable
	{
		readonly TcpListener _listener;
		readonly List<TcpClient> _clients = new List<TcpClient>();
		string _status = "Ready";
		string _currentJob = string.Empty;
		string _request = string.Empty;
		string _selectionResult = string.Empty;

		public PrinterSimulator(IPAddress address, int port)
		{
			_listener = new TcpListener(address, port);
			_listener.Start();
			new Thread(Accept) { IsBackground = true, Name = "Printer simulator" }.Start();
		}

		/// <summary>The port listened on (the one the system chose when started with port 0).</summary>
		public int Port
		{
			get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
		}

		public string Status
		{
			get { lock (this) return _status; }
			set { lock (this) _status = value; }
		}

		public string CurrentJob
		{
			get { lock (this) return _currentJob; }
		}

		/// <summary>The per-device results of the last group selection reported to the printer.</summary>
		public string SelectionResult
		{
			get { lock (this) return _selectionResult; }
		}

		/// <summary>The operator asks for a job (and names a user); the driver sees it on its next poll.</summary>
		public void RequestJob(string jobAndUser)
		{
			lock (this)
				_request = jobAndUser.Trim();
		}

		/// <summary>Each command received, as text, for the console.</summary>
		public event Action<string> CommandReceived;

		public void Dispose()
		{
			_listener.Stop();
			lock (_clients)
				foreach (TcpClient client in _clients)
					client.Close();
		}

		void Accept()
		{
			try
			{
				while (true)
				{
					TcpClient client = _listener.AcceptTcpClient();
					lock (_clients)
						_clients.Add(client);
					new Thread(Serve) { IsBackground = true }.Start(client);
				}
			}
			catch (Exception)
			{
				// the listener was stopped
			}
		}

		void Serve(object state)
		{
			TcpClient client = (TcpClient)state;
			try
			{
				NetworkStream stream = client.GetStream();
				StringBuilder line = new StringBuilder();
				byte[] buffer = new byte[1024];
				int count;
				while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
				{
					foreach (char c in Encoding.UTF8.GetString(buffer, 0, count))
					{
						if (c != '\r')
						{
							line.Append(c);
							continue;
						}
						byte[] reply = Encoding.UTF8.GetBytes(Answer(line.ToString().Trim('\n')) + "\r");
						stream.Write(reply, 0, reply.Length);
						line.Length = 0;
					}
				}
			}
			catch (Exception)
			{
				// the client went away
			}
			lock (_clients)
				_clients.Remove(client);
			client.Close();
		}

		string Answer(string command)
		{
			Action<string> received = CommandReceived;
			if (received != null)
				received(command);
			string[] words = command.Split(new[] { ' ' }, 2);
			string argument = words.Length > 1 ? words[1].Trim() : string.Empty;
			switch (words[0].ToUpperInvariant())
			{
				case "STATUS":
					return "OK " + Status;
				case "JOB":
					return "OK " + CurrentJob;
				case "SELECT":
					if (argument.Length == 0)
						return "ERR No job named";
					lock (this)
						_currentJob = argument;
					return "OK " + argument;
				case "REQUEST":
					RequestJob(argument);
					return "OK " + argument;
				case "TRIGGER":
					lock (this)
					{
						string request = _request;
						_request = string.Empty;
						return "OK " + request;
					}
				case "PROMPT":
					return "OK " + argument.Substring(argument.IndexOf('=') + 1);
				case "RESULT":
					lock (this)
						_selectionResult = argument;
					return "OK";
				default:
					return "ERR Unknown command " + words[0];
			}
		}

		static int Main(string[] args)
		{
			int port;
			if (args.Length < 1 || !int.TryParse(args[0], out port))
			{
				Console.Error.WriteLine("usage: StandInPrinter.exe <port> [address]");
				return 2;
			}
			IPAddress address = args.Length > 1 ? IPAddress.Parse(args[1]) : IPAddress.Loopback;
			using (PrinterSimulator printer = new PrinterSimulator(address, port))
			{
				printer.CommandReceived += delegate(string command) { Console.WriteLine("< " + command); };
				Console.WriteLine("Printer simulator listening on {0}:{1}; type status <text>, request <job> [user] or quit.", address, printer.Port);
				string line;
				while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
				{
					if (line.StartsWith("status "))
						printer.Status = line.Substring(7).Trim();
					if (line.StartsWith("request "))
						printer.RequestJob(line.Substring(8));
					Console.WriteLine("status {0}, job {1}", printer.Status, printer.CurrentJob);
				}
				if (line == null)
					Thread.Sleep(Timeout.Infinite); // no console: serve until stopped
			}
			return 0;
		}
	}
}
