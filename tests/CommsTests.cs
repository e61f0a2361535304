/*
 * Tests the packet layer from both ends. A CLIPacketReader cuts a byte stream into packets at a
 * delimiter and builds each packet with a factory. A Processor sends one request over a connection
 * and waits for a reply of a given type. The nested classes fake the packets, the factory, the
 * link and the event sink, and the Factory picks the packet type from its text, so each test
 * steers the outcome by what it passes to Connection.Receive. xUnit builds a new instance for each
 * test, so every test starts with its own processor wired to its own fake connection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using GARMETEC.NGW.Driver.Utilities.Comms;
using GARMETEC.Service.Devices.Interfaces;
using Xunit;

namespace Tests
{
	public class CommsTests
	{
		class Packet : IPacket
		{
			public string Text;
			public bool OutOfBand { get; set; }
			public string DebugOutput { get { return Text; } }
			/// <summary>
			/// The "\r" appended here is the default reader's delimiter, so sending "STATUS"
			/// records "STATUS\r" in Connection.Sent.
			/// </summary>
			public byte[] ToBytes() { return Encoding.ASCII.GetBytes(Text + "\r"); }
		}
		class Reply : Packet { }
		class Other : Packet { }

		class Factory : IPacketFactory
		{
			public IPacket Create(byte[] data)
			{
				// "null" makes Create return null, which the reader test uses to check refusal.
				// Text starting with "OK" becomes a Reply, the type the tests wait for. Anything
				// else becomes an Other, marked out-of-band when it starts with "!".
				string text = Encoding.ASCII.GetString(data);
				if (text == "null")
					return null;
				if (text.StartsWith("OK"))
					return new Reply { Text = text };
				return new Other { Text = text, OutOfBand = text.StartsWith("!") };
			}
		}

		class Connection : IConnection
		{
			public readonly List<string> Sent = new List<string>();
			/// <summary>
			/// Setting Fail makes Send throw, so a test can reach the UnableToSend path.
			/// </summary>
			public bool Fail;
			public bool IsOpen { get { return true; } }
			public string URI { get { return "Test:1"; } }
			public IConnection Root { get { return this; } }
			public void Open() { }
			public void Close() { }
			/// <summary>
			/// These accept and drop handlers, since this connection reports itself always open and
			/// is never removed.
			/// </summary>
			public event EventHandler Opened { add { } remove { } }
			public event EventHandler Removed { add { } remove { } }
			public event EventHandler<BytesReceivedEventArgs> Bytes;
			public void Send(byte[] data)
			{
				if (Fail)
					throw new InvalidOperationException("line down");
				Sent.Add(Encoding.ASCII.GetString(data));
			}
			public void Receive(string text)
			{
				// Bytes is raised synchronously, so the processor has handled the packet by the
				// time Receive returns and a test can assert straight after. With no subscriber
				// this line would throw, so it relies on the processor having subscribed when the
				// connection was assigned.
				Bytes(this, new BytesReceivedEventArgs(Encoding.ASCII.GetBytes(text)));
			}
		}

		class Events : IFirePacketEvents
		{
			public readonly List<string> Log = new List<string>();
			public void FirePacketSent(string data) { Log.Add("sent " + data); }
			public void FirePacketReceived(string data) { Log.Add("received " + data); }
		}

		Connection _connection = new Connection();
		Events _events = new Events();
		Processor _processor;
		PacketEventArgs _reply;
		ErrorArgs _error;
		readonly List<IPacket> _outOfBand = new List<IPacket>();

		public CommsTests()
		{
			// The reader is built without a delimiter argument, so it splits at the single "\r"
			// that Packet.ToBytes appends.
			_processor = new Processor(_events, new CLIPacketReader(new Factory()));
			_processor.Connection = _connection;
			_processor.OutOfBandPacket += (s, a) => _outOfBand.Add(a.Packet);
		}

		void Send(string text, int timeoutMs = 5000)
		{
			// Every request expects a Reply. Both callbacks store their arguments in fields, and
			// "ctx" is expected back as the reply's Context. The default 5000 ms timeout is long
			// enough that the synchronous tests never reach it.
			_processor.Send(new Packet { Text = text }, typeof(Reply), (s, a) => _reply = a, (s, a) => _error = a, timeoutMs, "ctx");
		}

		[Fact]
		public void ReaderSplitsTheStreamAtTheDelimiterAcrossChunks()
		{
			var packets = new List<string>();
			var reader = new CLIPacketReader(new Factory());
			reader.PacketReceived += p => packets.Add(p.DebugOutput);
			reader.OnByte(Encoding.ASCII.GetBytes("OK 1\rST"));
			reader.OnByte(Encoding.ASCII.GetBytes("ATUS\rpart"));
			Assert.Equal(new[] { "OK 1", "STATUS" }, packets);
			reader.OnByte(Encoding.ASCII.GetBytes("\r\rnext\r"));
			Assert.Equal(new[] { "OK 1", "STATUS", "part", "", "next" }, packets);
			reader.Reset();
			reader.OnByte(Encoding.ASCII.GetBytes("ial\r"));
			Assert.Equal("ial", packets[5]);
		}

		[Fact]
		public void ReaderTakesAMultiByteDelimiterAndRefusesANullPacket()
		{
			var packets = new List<string>();
			var reader = new CLIPacketReader(new Factory(), new byte[] { 13, 10 });
			reader.PacketReceived += p => packets.Add(p.DebugOutput);
			reader.OnByte(Encoding.ASCII.GetBytes("a\rb\r\nc"));
			Assert.Equal(new[] { "a\rb" }, packets);
			Assert.Throws<ArgumentNullException>(() => reader.OnByte(Encoding.ASCII.GetBytes("\r\nnull\r\n")));
		}

		[Fact]
		public void ProcessorReportsTheExpectedReply()
		{
			Send("STATUS");
			Assert.Equal(new[] { "STATUS\r" }, _connection.Sent);
			_connection.Receive("OK ready\r");
			Assert.Equal("OK ready", _reply.Packet.DebugOutput);
			Assert.Equal("ctx", _reply.Context);
			Assert.Null(_error);
			Assert.Equal(new[] { "sent STATUS", "received OK ready" }, _events.Log);
		}

		[Fact]
		public void OutOfBandPacketsPassOnWhileTheRequestWaits()
		{
			// before any request too
			_connection.Receive("!ready\r");
			Assert.Equal("!ready", _outOfBand[0].DebugOutput);
			_outOfBand.Clear();
			Send("STATUS");
			_connection.Receive("!alarm\r");
			Assert.Equal("!alarm", _outOfBand[0].DebugOutput);
			Assert.Null(_reply);
			_connection.Receive("OK\r");
			Assert.NotNull(_reply);
		}

		[Fact]
		public void AnUnexpectedPacketEndsTheRequestWithAnError()
		{
			Send("STATUS");
			// "WHAT" is an Other rather than the awaited Reply, so the request ends with
			// UnexpectedPacket and the error carries that packet.
			_connection.Receive("WHAT\r");
			Assert.Equal(ErrorArgs.ReasonType.UnexpectedPacket, _error.Reason);
			Assert.Equal("WHAT", _error.Packet.DebugOutput);
			Assert.Null(_reply);
		}

		[Fact]
		public void NoReplyTimesOutAndTheNextRequestCanBeSent()
		{
			var done = new ManualResetEvent(false);
			// The 100 ms timeout fires later and its callback may run on another thread, so the
			// test waits on the event for up to 5 s. The second Send then goes out, which shows
			// the timed-out request no longer blocks the processor.
			_processor.Send(new Packet { Text = "STATUS" }, typeof(Reply), (s, a) => _reply = a, (s, a) => { _error = a; done.Set(); }, 100, "ctx");
			Assert.True(done.WaitOne(5000));
			Assert.Equal(ErrorArgs.ReasonType.NoPacket, _error.Reason);
			Send("AGAIN");
			Assert.Equal(2, _connection.Sent.Count);
		}

		[Fact]
		public void SendFailuresAreReported()
		{
			// Two UnableToSend cases are checked. When Send throws, the error carries that
			// exception. When there is no connection at all, the error's Exception is null.
			_connection.Fail = true;
			Send("STATUS");
			Assert.Equal(ErrorArgs.ReasonType.UnableToSend, _error.Reason);
			Assert.Equal("line down", _error.Exception.Message);
			_error = null;
			_processor.Connection = null;
			Send("STATUS");
			Assert.Equal(ErrorArgs.ReasonType.UnableToSend, _error.Reason);
			Assert.Null(_error.Exception);
		}
	}
}
