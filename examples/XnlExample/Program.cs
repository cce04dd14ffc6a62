// XnlExample: connects to a radio with Mototrbo.Xnl, prints its system map, sends each payload to the master in a
// data message, prints its send status and each payload that comes back, then disconnects.
//   dotnet run --project examples/XnlExample -- tcp <host> <port> <key> <delta> <hex payload>...
//   dotnet run --project examples/XnlExample -- serial <port name> <key> <delta> <hex payload>...
using Mototrbo.Xnl;
using Mototrbo.Xnl.Exceptions;
using Mototrbo.Xnl.Messages;
using System;
using System.Linq;
using System.Threading;

namespace XnlExample
{
	static class Program
	{
		static int Main(string[] args)
		{
			// With "tcp" the arguments after it are host, port, key and delta; any other first
			// argument selects serial, with port name, key and delta.
			bool tcp = args[0] == "tcp";
			IXnlDevice device = tcp ? new XnlTcpDevice(args[1], int.Parse(args[2]), args[3], args[4])
				: new XnlSerialDevice(args[1], args[2], args[3]);
			// Payloads start after the fixed arguments: five for tcp (mode, host, port, key,
			// delta) and four for serial.
			string[] payloads = args.Skip(tcp ? 5 : 4).ToArray();

			var xnl = new Xnl(device);
			var answered = new ManualResetEventSlim();
			// With no payloads the count starts at zero, so the event is already set and the final
			// wait returns at once.
			var received = new CountdownEvent(payloads.Length);
			xnl.OnConnect += () => { Console.WriteLine("connected"); answered.Set(); };
			xnl.OnError += error => { Console.WriteLine("error: " + error); answered.Set(); };
			xnl.OnSysMapReceived += devices => Console.WriteLine("system map: " + string.Join(", ", devices.Select(d =>
				"logical id " + d.LogicalIdentifier + " at 0x" + d.XNLAddress.ToString("X4") + " (authentication index " + d.AutheticationIndex + ")")));
			xnl.OnMessageReceived += message =>
			{
				Console.WriteLine("received: " + Convert.ToHexString(((XnlDataMessage)message).Payload));
				// Signal on an event that is already set throws, so replies beyond the expected
				// count are only printed.
				if (!received.IsSet)
					received.Signal();
			};

			try
			{
				xnl.Connect();
			}
			catch (XnlConnectionException ex)
			{
				Console.WriteLine("connection failed: " + ex.InnerException?.Message);
				return 1;
			}
			// Either a connect or an error ends the wait. After 10 s without either, the Connected
			// check below decides.
			answered.Wait(10000);
			if (!xnl.Connected)
			{
				Console.WriteLine("not connected");
				xnl.Disconnect();
				return 1;
			}

			foreach (string payload in payloads)
			{
				var sent = new ManualResetEventSlim();
				xnl.Send(new XnlDataMessage { Payload = Convert.FromHexString(payload) }, (message, status) =>
				{
					Console.WriteLine("sent " + payload + ": " + status);
					sent.Set();
				});
				// Each payload waits up to 5 s for its status before the next is sent. A timeout
				// does not stop the loop.
				sent.Wait(5000);
			}
			received.Wait(5000);
			xnl.Disconnect();
			return 0;
		}
	}
}
