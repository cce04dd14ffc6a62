/*
 * Runs Xnl end to end against the XnlRadio process. Each test starts a Radio, whose constructor
 * takes the port from the process's first line of output. Each test then wraps an Xnl in a Client
 * that turns its events into blocking queues, and waits on those queues with Take, which fails the
 * test after five seconds. The tests cover connecting over TCP and over a socat serial pair, a
 * wrong key, acked and echoed data messages, sysmap requests and the radio going away.
 */
using Mototrbo.Xnl.Exceptions;
using Mototrbo.Xnl.Messages;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Mototrbo.Xnl.Tests
{
	/// <summary>
	/// The jobs of Xnl, against the radio stand-in of stubs/XnlRadio on a free port of 127.0.0.1.
	/// </summary>
	public class XnlTests
	{
		/// <summary>
		/// The radio process is started with the same key and delta and checks the client's answer
		/// by enciphering its own seed with them.
		/// </summary>
		const string Key = "0123456789ABCDEF0123456789ABCDEF";
		const string Delta = "9E3779B9";

		[Fact]
		public void ConnectsOverTcpAndGetsTheSystemMapOfEveryConnectedDevice()
		{
			// Port "0" makes the listener take a free port; Radio reads it back from the
			// "listening on" line.
			using var radio = new Radio(Key, Delta, "0");
			var first = new Client(new Xnl("127.0.0.1", radio.Port, Key, Delta));
			first.Connect();
			Assert.True(first.Xnl.Connected);
			// The only entry is this client, carrying the authentication index that the radio
			// copied from its connection request.
			Assert.Equal(1, Take(first.Sysmaps).Single().AutheticationIndex);

			var second = new Client(new Xnl(new XnlTcpDevice("127.0.0.1", radio.Port, Key, Delta)));
			second.Connect();
			// Each new connection makes the radio push a fresh map to every connected device, so
			// first gets one listing both addresses, 0x0101 and 0x0102.
			Assert.Equal(2, Take(first.Sysmaps).Select(d => d.XNLAddress).Distinct().Count());
			Assert.Equal(2, Take(second.Sysmaps).Length);

			first.Xnl.Disconnect();
			second.Xnl.Disconnect();
			first.Xnl.Join();
			Assert.Empty(first.Errors);
		}

		[Fact]
		public void ConnectFailsWithAWrongKeyOrWithNothingListening()
		{
			Assert.Throws<ArgumentException>(() => new Xnl("127.0.0.1", "", Delta));
			var radio = new Radio(Key, Delta, "0");
			// Changing the first hex digit of the key makes the radio's enciphered seed differ, so
			// it answers with a result byte of 0.
			var client = new Client(new Xnl("127.0.0.1", radio.Port, "F" + Key.Substring(1), Delta));
			client.Xnl.Connect();
			Assert.Equal(XnlError.ConnectionFailure, Take(client.Errors));
			Assert.False(client.Xnl.Connected);
			client.Xnl.Disconnect();

			// Once the process is killed nothing listens on the port, so Connect throws at once
			// instead of reporting through OnError.
			radio.Dispose();
			Assert.Throws<XnlConnectionException>(() => new Xnl("127.0.0.1", radio.Port, Key, Delta).Connect());
		}

		[Fact]
		public void DataMessagesToTheMasterAreAckedAndEchoedAndOneToNobodyFails()
		{
			using var radio = new Radio(Key, Delta, "0");
			var client = new Client(new Xnl("127.0.0.1", radio.Port, Key, Delta));
			client.Connect();
			// The radio acks each message to the master and then sends the same payload back as a
			// new data message.
			foreach (byte[] payload in new[] { new byte[] { 1, 2, 3 }, new byte[] { 4, 5 } })
			{
				Assert.Equal(SendStatus.Success, client.Send(new XnlDataMessage { Payload = payload }));
				Assert.Equal(payload, ((XnlDataMessage)Take(client.Received)).Payload);
			}

			var statuses = new BlockingCollection<SendStatus>();
			Parallel.For(0, 100, i => client.Xnl.Send(new XnlDataMessage { Payload = new byte[] { (byte)i } }, (sent, result) => statuses.Add(result)));
			Assert.All(Enumerable.Range(0, 100).Select(i => Take(statuses)), status => Assert.Equal(SendStatus.Success, status));
			// The echoes may come back in any order, so their first bytes are sorted before being
			// compared with 0 to 99.
			Assert.Equal(Enumerable.Range(0, 100), Enumerable.Range(0, 100).Select(i => (int)((XnlDataMessage)Take(client.Received)).Payload[0]).Order());

			// 0x7777 is not the master address, so the radio only logs the message and sends no
			// ack, which the client reports as Failed and NoReply.
			Assert.Equal(SendStatus.Failed, client.Send(new XnlDataMessage { Payload = new byte[] { 6 }, DestinationAddr = 0x7777 }));
			Assert.Equal(XnlError.NoReply, Take(client.Errors));
			client.Xnl.Disconnect();
		}

		[Fact]
		public void SysmapRequestIsAnsweredWithTheSystemMap()
		{
			using var radio = new Radio(Key, Delta, "0");
			var client = new Client(new Xnl("127.0.0.1", radio.Port, Key, Delta));
			client.Connect();
			// Drains the map pushed on connect, so the next Take sees the answer to the request.
			Take(client.Sysmaps);

			Assert.Equal(SendStatus.Success, client.Send(new XnlSysmapRequest()));
			Assert.Single(Take(client.Sysmaps));
			Assert.Empty(client.Errors);
			client.Xnl.Disconnect();
		}

		[Fact]
		public void TheRadioClosingTheLinkIsAConnectionFailure()
		{
			var radio = new Radio(Key, Delta, "0");
			var client = new Client(new Xnl("127.0.0.1", radio.Port, Key, Delta));
			client.Connect();

			radio.Dispose();
			Assert.Equal(XnlError.ConnectionFailure, Take(client.Errors));
			client.Xnl.Join(5000);
			Assert.False(client.Xnl.Connected);
		}

		[Fact]
		public void ConnectsOverASerialPortAndEchoesAPayload()
		{
			string directory = Directory.CreateTempSubdirectory("xnl").FullName;
			string radioEnd = Path.Combine(directory, "radio"), clientEnd = Path.Combine(directory, "client");
			// socat links two raw pseudo-terminals with echo off, so bytes pass unchanged between
			// the radio end and the client end.
			using var socat = Process.Start("socat", $"pty,raw,echo=0,link={radioEnd} pty,raw,echo=0,link={clientEnd}");
			try
			{
				// socat creates the links asynchronously, so the test waits up to five seconds for
				// both to exist.
				Assert.True(SpinWait.SpinUntil(() => File.Exists(radioEnd) && File.Exists(clientEnd), 5000), "no terminals");
				using var radio = new Radio(Key, Delta, "--serial", radioEnd);
				var client = new Client(new Xnl(new XnlSerialDevice(clientEnd, Key, Delta)));
				client.Connect();

				Assert.Equal(SendStatus.Success, client.Send(new XnlDataMessage { Payload = new byte[] { 7, 8 } }));
				Assert.Equal(new byte[] { 7, 8 }, ((XnlDataMessage)Take(client.Received)).Payload);
				client.Xnl.Disconnect();
			}
			finally
			{
				// Disposing the Process object does not stop socat, so it is killed here even when
				// an assert fails.
				socat.Kill();
			}
		}

		/// <summary>
		/// Records what an Xnl reports to its caller.
		/// </summary>
		sealed class Client
		{
			public readonly Xnl Xnl;
			public readonly BlockingCollection<XnlError> Errors = new BlockingCollection<XnlError>();
			public readonly BlockingCollection<SysmapDevice[]> Sysmaps = new BlockingCollection<SysmapDevice[]>();
			public readonly BlockingCollection<XnlMessage> Received = new BlockingCollection<XnlMessage>();
			/// <summary>
			/// Set by OnConnect; Connect waits on it so that later steps run only on a live link.
			/// </summary>
			readonly ManualResetEventSlim _connected = new ManualResetEventSlim();

			public Client(Xnl xnl)
			{
				Xnl = xnl;
				xnl.OnConnect += _connected.Set;
				xnl.OnError += Errors.Add;
				xnl.OnSysMapReceived += Sysmaps.Add;
				xnl.OnMessageReceived += Received.Add;
			}

			public void Connect()
			{
				Xnl.Connect();
				Assert.True(_connected.Wait(5000), "not connected");
			}

			public SendStatus Send(XnlMessage message)
			{
				// A collection per call, so each waiter gets the status of its own message.
				var status = new BlockingCollection<SendStatus>();
				Xnl.Send(message, (sent, result) => status.Add(result));
				return Take(status);
			}
		}

		static T Take<T>(BlockingCollection<T> items)
		{
			// A timeout turns a missing event into a failed assert rather than a hung test.
			Assert.True(items.TryTake(out T item, 5000), "nothing came");
			return item;
		}

		/// <summary>
		/// The stand-in radio in a process of its own, killed on Dispose.
		/// </summary>
		sealed class Radio : IDisposable
		{
			readonly Process _process;
			public readonly int Port;

			public Radio(params string[] args)
			{
				var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
				start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "XnlRadio.dll"));
				args.ToList().ForEach(start.ArgumentList.Add);
				_process = Process.Start(start);
				string ready = _process.StandardOutput.ReadLine();
				Port = ready.StartsWith("listening") ? int.Parse(ready.Split(':').Last()) : 0;
				// Drains the rest of the radio's log so its writes never block on a full pipe; as
				// a background thread, it does not keep the test host alive.
				new Thread(() => _process.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
			}

			public void Dispose()
			{
				_process.Kill();
				// Waiting for exit makes sure the port is closed before a test checks that nothing
				// listens.
				_process.WaitForExit();
			}
		}
	}
}
