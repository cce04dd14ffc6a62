// XnlRadio: a stand-in for a MOTOTRBO radio, the XNL master, so that Mototrbo.Xnl can be tried and tested
// without one. It is not a radio: it plays the radio's side of XNL as src/Xnl/Xnl.cs and the message classes
// expect it (master status, authentication, connection, system map, data messages and their acks), over TCP on
// 127.0.0.1, or with --serial on a terminal such as one end of a socat pair.
//   dotnet run --project stubs/XnlRadio -- <key> <delta> [port]
//   dotnet run --project stubs/XnlRadio -- <key> <delta> --serial <path>
using Motorola;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace XnlRadio
{
	sealed class Device
	{
		public int Id;
		public Stream Stream;
		public bool Tcp;
		public UInt32[] Seed;
		public byte AuthenticationIndex;
		public bool Connected;
		public UInt16 Address { get { return (UInt16)(0x0100 + Id); } }
	}

	static class Program
	{
		const UInt16 MasterAddress = 0x0001;

		static string _key;
		static string _delta;
		static readonly List<Device> _devices = new List<Device>();
		static int _lastId;
		static UInt16 _lastTransactionId;
		static byte _lastFlag;

		static void Main(string[] args)
		{
			_key = args[0];
			_delta = args[1];
			if (args.Length > 3 && args[2] == "--serial")
			{
				var terminal = new FileStream(args[3], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
				Console.WriteLine("serial on " + args[3]);
				Serve(terminal, false);
				return;
			}
			// Unlike a radio, which is reached through its network interface, this stub binds the
			// loopback address only, so a client must run on the same machine.
			var listener = new TcpListener(IPAddress.Loopback, args.Length > 2 ? int.Parse(args[2]) : 8002);
			listener.Start();
			Console.WriteLine("listening on " + listener.LocalEndpoint);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => Serve(client.GetStream(), true)).Start();
			}
		}

		static void Serve(Stream stream, bool tcp)
		{
			var device = new Device { Id = Interlocked.Increment(ref _lastId), Stream = stream, Tcp = tcp };
			lock (_devices) _devices.Add(device);
			Log(device, "opened");
			if (tcp)
				SendMasterStatus(device);
			try
			{
				while (true)
				{
					if (tcp)
						stream.ReadExactly(new byte[2]);
					byte[] header = new byte[12];
					stream.ReadExactly(header);
					byte[] payload = new byte[header[10] << 8 | header[11]];
					stream.ReadExactly(payload);
					Process(device, header, payload);
				}
			}
			catch (IOException) { }
			lock (_devices) _devices.Remove(device);
			Log(device, "closed");
		}

		static void Process(Device device, byte[] header, byte[] payload)
		{
			UInt16 opcode = Word(header, 0), destination = Word(header, 4), source = Word(header, 6), transactionId = Word(header, 8);
			switch (opcode)
			{
				case 0x0003:
					Log(device, "device master query");
					SendMasterStatus(device);
					break;
				case 0x0004:
					byte[] seed = RandomNumberGenerator.GetBytes(8);
					device.Seed = new UInt32[] { Long(seed, 0), Long(seed, 4) };
					Log(device, "auth key request: seed " + Convert.ToHexString(seed));
					Send(device, 0x0005, 0, 0, source, transactionId, Pack((UInt16)(0x8000 + device.Id), seed));
					break;
				case 0x0006:
					UInt32[] key = { Long(payload, 4), Long(payload, 8) }, expected = null, encrypted = null;
					Util.Encipher(device.Seed, ref expected, _key, _delta);
					Util.Encipher(key, ref encrypted, _key, _delta);
					device.AuthenticationIndex = payload[3];
					device.Connected = expected.SequenceEqual(key);
					Log(device, "connection request: " + (device.Connected ? "accepted as 0x" + device.Address.ToString("X4") : "wrong key"));
					Send(device, 0x0007, 0, 0, source, transactionId, Pack((byte)(device.Connected ? 1 : 0), (byte)device.Id,
						device.Address, (UInt16)device.Id, encrypted[0], encrypted[1]));
					if (device.Connected)
						ConnectedDevices().ToList().ForEach(to => SendSysmap(to, 0));
					break;
				case 0x0008:
					Log(device, "sysmap request");
					SendSysmap(device, transactionId);
					break;
				case 0x000b:
					Log(device, "data message to 0x" + destination.ToString("X4") + ": " + Convert.ToHexString(payload));
					if (destination != MasterAddress)
						break;
					// Unlike a radio, which acts on the payload of a data message and answers with
					// a reply of its own, this stub acks the message and then sends the same
					// payload straight back to the sender under a new transaction id.
					Send(device, 0x000c, 1, header[3], source, transactionId, new byte[0]);
					lock (_devices)
					{
						_lastFlag = (byte)((_lastFlag + 1) % 8);
						Send(device, 0x000b, 1, _lastFlag, source, ++_lastTransactionId, payload);
					}
					break;
				default:
					Log(device, "opcode 0x" + opcode.ToString("X4"));
					break;
			}
		}

		static void SendMasterStatus(Device device)
		{
			// XNL version, master logical id, data message sent
			Send(device, 0x0002, 0, 0, 0, 0, Pack((UInt32)1, (UInt16)0, (byte)0));
		}

		static void SendSysmap(Device device, UInt16 transactionId)
		{
			Device[] connected = ConnectedDevices();
			Log(device, "sysmap of " + connected.Length + " devices");
			Send(device, 0x0009, 0, 0, device.Address, transactionId, Pack(new object[] { (UInt16)connected.Length }
				.Concat(connected.SelectMany(d => new object[] { (UInt16)d.Id, d.Address, d.AuthenticationIndex })).ToArray()));
		}

		static Device[] ConnectedDevices()
		{
			lock (_devices) return _devices.Where(d => d.Connected).ToArray();
		}

		static void Send(Device device, UInt16 opcode, byte protocol, byte flag, UInt16 destination, UInt16 transactionId, byte[] payload)
		{
			byte[] message = Pack((UInt16)(12 + payload.Length), opcode, protocol, flag, destination, MasterAddress, transactionId,
				(UInt16)payload.Length, payload);
			try
			{
				// The serial framing has no length before the header.
				lock (device) device.Stream.Write(message, device.Tcp ? 0 : 2, device.Tcp ? message.Length : message.Length - 2);
			}
			catch (IOException) { Log(device, "gone"); }
		}

		/// <summary>
		/// The big-endian bytes of each value, each in the size of its type.
		/// </summary>
		static byte[] Pack(params object[] values)
		{
			return values.SelectMany(value => value switch
			{
				byte b => new[] { b },
				UInt16 u => new[] { (byte)(u >> 8), (byte)u },
				UInt32 u => new[] { (byte)(u >> 24), (byte)(u >> 16), (byte)(u >> 8), (byte)u },
				_ => (byte[])value
			}).ToArray();
		}

		static UInt16 Word(byte[] data, int offset)
		{
			return (UInt16)(data[offset] << 8 | data[offset + 1]);
		}

		static UInt32 Long(byte[] data, int offset)
		{
			return (UInt32)Word(data, offset) << 16 | Word(data, offset + 2);
		}

		static void Log(Device device, string text)
		{
			Console.WriteLine("device " + device.Id + ": " + text);
		}
	}
}
