/*
 * Runs an XNL session over an IXnlDevice. Connect opens the device and starts a reader thread and
 * a cleanup thread, both of which run until the state returns to WaitConnect. The reader parses
 * each message and drives the handshake: a master status broadcast triggers an auth key request,
 * its reply triggers a connection request carrying the enciphered seed, and the connection reply
 * is verified before the state becomes Connected. Send stamps addresses and transaction ids and
 * registers messages awaiting replies in _sentMessages, which the cleanup thread resends after 500
 * ms and fails after repeated tries.
 */
using Mototrbo.Xnl.Exceptions;
using Mototrbo.Xnl.Messages;
using Motorola;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Mototrbo.Xnl
{
    public sealed class Xnl : IXnl
    {
        IXnlDevice _device;
        Thread _messageThread;
        Thread _cleanupThread;

		/// <summary>
		/// High byte of each transaction id, taken from the connection reply; _transactionId
		/// supplies the low byte.
		/// </summary>
		byte _transactionIdBase;
		byte _transactionId;
		/// <summary>
		/// Last flag stamped into an outgoing data message that had none set.
		/// </summary>
		byte _xnlFlags;

		ErrorDelegate _onError;
		#region Event - OnError
		public event ErrorDelegate OnError
		{
			add
			{
				// Lock-free add: combine with the current delegate and publish with
				// CompareExchange, retrying if another thread changed the field in between so no
				// concurrent subscription is lost; the remove accessor and the other three events
				// use the same pattern.
				ErrorDelegate handler = _onError;
				ErrorDelegate newHandler, comp;
				do
				{
					comp = handler;
					newHandler = (ErrorDelegate)Delegate.Combine(comp, value);
					handler = Interlocked.CompareExchange(ref _onError, newHandler, comp);
				} while (handler != comp);
			}
			remove
			{
				ErrorDelegate handler = _onError;
				ErrorDelegate newHandler, comp;
				do
				{
					comp = handler;
					newHandler = (ErrorDelegate)Delegate.Remove(comp, value);
					handler = Interlocked.CompareExchange(ref _onError, newHandler, comp);
				} while (handler != comp);
			}
		}
		#endregion

		OnConnectDelegate _onConnect;
		#region Event - OnConnect
		public event OnConnectDelegate OnConnect
		{
			add
			{
				OnConnectDelegate handler = _onConnect;
				OnConnectDelegate newHandler, comp;
				do
				{
					comp = handler;
					newHandler = (OnConnectDelegate)Delegate.Combine(comp, value);
					handler = Interlocked.CompareExchange(ref _onConnect, newHandler, comp);
				} while (handler != comp);
			}
			remove
			{
				OnConnectDelegate handler = _onConnect;
				OnConnectDelegate newHandler, comp;
				do
				{
					comp = handler;
					newHandler = (OnConnectDelegate)Delegate.Remove(comp, value);
					handler = Interlocked.CompareExchange(ref _onConnect, newHandler, comp);
				} while (handler != comp);
			}
		}
		#endregion

		SysMapBroadcastDelegate _onSysMapReceived;
		#region Event - OnSysMapReceived
		public event SysMapBroadcastDelegate OnSysMapReceived
		{
			add
			{
				SysMapBroadcastDelegate handler = _onSysMapReceived;
				SysMapBroadcastDelegate newHandler, comp;
				do
				{
					comp = handler;
					newHandler = (SysMapBroadcastDelegate)Delegate.Combine(comp, value);
					handler = Interlocked.CompareExchange(ref _onSysMapReceived, newHandler, comp);
				} while (handler != comp);
			}
			remove
			{
				SysMapBroadcastDelegate handler = _onSysMapReceived;
				SysMapBroadcastDelegate newHandler, comp;
				do
				{
					comp = handler;
					newHandler = (SysMapBroadcastDelegate)Delegate.Remove(comp, value);
					handler = Interlocked.CompareExchange(ref _onSysMapReceived, newHandler, comp);
				} while (handler != comp);
			}
		}
		#endregion

		MessageReceivedDelegate _onMessageReceived;
		#region Event - OnMessageReceived
		public event MessageReceivedDelegate OnMessageReceived
		{
			add
			{
				MessageReceivedDelegate handler = _onMessageReceived;
				MessageReceivedDelegate newHandler, comp;
				do
				{
					comp = handler;
					newHandler = (MessageReceivedDelegate)Delegate.Combine(comp, value);
					handler = Interlocked.CompareExchange(ref _onMessageReceived, newHandler, comp);
				} while (handler != comp);
			}
			remove
			{
				MessageReceivedDelegate handler = _onMessageReceived;
				MessageReceivedDelegate newHandler, comp;
				do
				{
					comp = handler;
					newHandler = (MessageReceivedDelegate)Delegate.Remove(comp, value);
					handler = Interlocked.CompareExchange(ref _onMessageReceived, newHandler, comp);
				} while (handler != comp);
			}
		}
		#endregion

		/// <summary>
		/// Connects to the radio over TCP on port 8002
		/// </summary>
		/// <param name="ip">IP address of the radio</param>
		/// <param name="authKey">Encryption key</param>
		/// <param name="delta">Encryption delta</param>
		public Xnl(string ip, string authKey, string delta) : this(ip, 8002, authKey, delta) {}

		public Xnl(string ip, int port, string authKey, string delta) {
			// A null or empty address, key or delta is rejected before a TCP device is built.
			if (string.IsNullOrEmpty(ip) || string.IsNullOrEmpty(authKey) || string.IsNullOrEmpty(delta))
			{
				throw new ArgumentException();
			}
			_device = new XnlTcpDevice(ip, port, authKey, delta);
			Init();
		}
		public Xnl(IXnlDevice device) {
			if (device == null)
			{
				throw new ArgumentException();
			}
			_device = device;
			Init();
		}

		/// <summary>
		/// Messages awaiting a reply or ack, keyed by transaction id; at most one message per id is
		/// tracked.
		/// </summary>
		ConcurrentDictionary<ushort, XnlMessage> _sentMessages = new ConcurrentDictionary<ushort, XnlMessage>();
		/// <summary>
		/// Serializes Send so that id assignment, registration and the device write of one message
		/// do not interleave with another's.
		/// </summary>
		readonly object _sendLock = new object();
		
        public bool Connected { get { return _state == XnlState.Connected; } }
        /// <summary>
        /// Volatile because the reader and cleanup threads poll it to decide when to stop.
        /// </summary>
        volatile XnlState _state = XnlState.WaitConnect;

        /// <summary>
        /// Zero until a master status broadcast names the master; Send uses it for messages that
        /// have no destination.
        /// </summary>
        ushort _master = 0;
        ushort _xnlAddress = 0;
        /// <summary>
        /// Seed enciphered for the connection request, kept so that the connection reply can be
        /// checked against it.
        /// </summary>
        UInt32[] _encryptedSeed = new UInt32[2];

        public void Connect()
        {
			try
			{
				_device.Connect();

				// Must leave WaitConnect before the threads start; both loop only while the state
				// differs from WaitConnect and would otherwise exit at once.
				_state = XnlState.DiscoverMaster;

				_messageThread = new Thread(MessageReaderThread);
				_messageThread.Name = "Message Reader";
				_messageThread.Start();

				_cleanupThread = new Thread(CleanupThread);
				_cleanupThread.Name = "Cleanup";
				_cleanupThread.Start();
			}
			catch (XnlConnectionException)
			{
				throw;
			}
			catch (Exception ex)
			{
				// Any other failure, including one from the device, is wrapped with its cause.
				throw new XnlConnectionException("Connection failed", ex);
			}
        }

		public void Disconnect() {
			// The state goes to WaitConnect before the device closes, so the reader's catch sees
			// an intended stop and raises no error; the guard also turns a second call, such as
			// the one from that catch, into a no-op.
			if (_state != XnlState.WaitConnect)
			{
				_state = XnlState.WaitConnect;
				_device.Disconnect();
			}
		}

		public void Send(XnlMessage message, MessageSendStatusDelegate callback)
		{
			lock (_sendLock)
			{
				// Before the auth key reply _xnlAddress is 0; after it, the temporary and then the
				// assigned address.
				message.SourceAddr = _xnlAddress;
				if (message.DestinationAddr == 0)
					message.DestinationAddr = _master;
				// New ids are drawn only once Connected and only for messages without one, so
				// handshake messages go out with id 0 and acks and master queries keep their own
				// ids.
				if (message.TransactionId == 0 && !_sentMessages.ContainsKey(message.TransactionId) && _state == XnlState.Connected &&
					!(message is XnlDataMsgAck) && !(message is XnlDeviceMasterQuery))
				{
					message.TransactionId = NextTransactionId();
					if (message is XnlDataMessage && message.XnlFlag == 0)
					{
						message.XnlFlag = NextXnlFlags();
					}
				}

				// Registration happens once per id: a resend from the cleanup thread finds its own
				// entry and keeps its count and callback, while acks and master queries are not
				// tracked.
				if (!_sentMessages.ContainsKey(message.TransactionId) && !(message is XnlDataMsgAck) && !(message is XnlDeviceMasterQuery))
				{
					message.SentCount = 1;
					// Handle_MessageSendStatus is chained so that a final failure raises NoReply
					// even when the caller passed no callback.
					message.Callback = callback + Handle_MessageSendStatus;
					_sentMessages.TryAdd(message.TransactionId, message);
				}

				// MsgLength excludes the 2-byte length field, so the packet is two bytes longer; a
				// header-only message gives 14 bytes.
				byte[] packet = new byte[message.MsgLength + 2];
				Util.Write(message, packet, 0, ByteOrder.BigEndian, true); 

				if (_device.ConnectionType == XnlConnectionType.Tcp)
				{
					_device.Write(packet, 0, packet.Length);
				}
				else
				{
					// Non-TCP links omit the length field, so the write starts at byte 2.
					_device.Write(packet, 2, packet.Length - 2);
				}
				// Stamped after the write; this also increments SentCount, which the cleanup loop
				// uses for retries and timeouts.
				message.TimeTickSent = Environment.TickCount;
			}
		}

		/// <summary>
		/// Both Join overloads need Connect to have run, since the reader thread is created there.
		/// </summary>
		public void Join() {
			_messageThread.Join();
		}

		public void Join(int timeout) {
			_messageThread.Join(timeout);
		}

        private void Init()
        {
            _state = XnlState.WaitConnect;
        }

		private void MessageReaderThread()
		{
			try {
				while (_state != XnlState.WaitConnect)
				{
					// While discovering on a non-TCP link, a master query goes out before each
					// blocking read, so one per message received until a master status broadcast
					// arrives.
					if (_state == XnlState.DiscoverMaster && _device.ConnectionType != XnlConnectionType.Tcp)
					{
						SendDeviceMasterQuery();
					}
					// An unknown opcode yields null, which ProcessMessage ignores because none of
					// its type tests match.
					XnlMessage message = ReadXnlMessage();
					ProcessMessage(message);
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				Console.WriteLine(ex.StackTrace);
				// Errors after an intended Disconnect are not reported; otherwise OnError gets
				// ConnectionFailure and the session is closed.
				if (_state != XnlState.WaitConnect)
				{
					if (_onError != null)
					{
						_onError(XnlError.ConnectionFailure);
					}

					Disconnect();
				}
			}
		}

		private void CleanupThread()
		{
			while (_state != XnlState.WaitConnect)
			{
				// InvalidOperationException and IOException raised during a pass, for example by a
				// resend, are swallowed so the loop keeps running until the state returns to
				// WaitConnect.
				try {
					foreach (ushort transactionId in _sentMessages.Keys)
					{
						XnlMessage message;
						if (!_sentMessages.TryGetValue(transactionId, out message))
						{
							// An id removed since the key snapshot ends this pass; the remaining
							// ids are checked on the next pass 100 ms later.
							break;
						}
						// Trace: the first send leaves SentCount at 2 and each resend adds one, so
						// after three resends the count is 5 and the next pass fails the message,
						// fires its callback and ends that pass.
						if (message.SentCount == 5)
						{
							RemoveSentMessage(message.TransactionId, SendStatus.Failed);
							break;
						}
						// A stamped message older than 500 ms is resent through Send, which keeps
						// its id and existing registration.
						if (message.TimeTickSent != 0 && Environment.TickCount - message.TimeTickSent > 500)
						{
							Send(message, message.Callback);
						}
					}
				}
				catch (InvalidOperationException) { }
				catch (System.IO.IOException) { }

				Thread.Sleep(100);
			}
		}

		private void ProcessMessage(XnlMessage message)
		{
			// An ack completes the tracked message that has the same id.
			if (message is XnlDataMsgAck)
			{
				RemoveSentMessage(message.TransactionId, SendStatus.Success);
			}
			else if (message is XnlDataMessage)
			{
				// Each data message is acknowledged with its own id and flag, addressed back to
				// its sender, before subscribers see it.
				XnlDataMsgAck ack = new XnlDataMsgAck();
				ack.TransactionId = message.TransactionId;
				ack.XnlFlag = message.XnlFlag;
				ack.DestinationAddr = message.SourceAddr;
				Send(ack, null);

				if (_onMessageReceived != null)
				{
					_onMessageReceived(message);
				}
			}
			else if (message is XnlAuthKeyReply)
			{
				RemoveSentMessage(message.TransactionId, SendStatus.Success);
				XnlAuthKeyReply reply = (XnlAuthKeyReply)message;
				// The temporary address becomes both the source and the preferred address of the
				// connection request that follows.
				_xnlAddress = reply.TemporaryXnlAddress;
				SendConnectionRequest(reply.AuthenticationSeed);
			}
			else if (message is XnlConnectionReply)
			{
				RemoveSentMessage(message.TransactionId, SendStatus.Success);
				XnlConnectionReply reply = (XnlConnectionReply)message;
				if (reply.ResultCode == (byte)ConnectionResultCode.Failure)
				{
					RaiseError(XnlError.ConnectionFailure);
				}
				else
				{
					UInt32[] channelKey = new UInt32[2];
					UInt32[] encryptedSeed = new UInt32[2];
					// The 8 reply bytes are read as two big-endian 32-bit words and deciphered
					// with the device key and delta; the result must equal the seed this side
					// enciphered, which shows both ends share the key.
					encryptedSeed[0] = BitConverter.ToUInt32(Util.ExtractBytes(reply.EncryptedSeed, 0, ByteOrder.BigEndian, 4), 0);
					encryptedSeed[1] = BitConverter.ToUInt32(Util.ExtractBytes(reply.EncryptedSeed, 4, ByteOrder.BigEndian, 4), 0);
					Util.Decipher(encryptedSeed, ref channelKey, _device.AuthenticationKey, _device.Delta);

					if (_encryptedSeed[0] != channelKey[0] || _encryptedSeed[1] != channelKey[1])
					{
						RaiseError(XnlError.ConnectionFailure);
					}
					else
					{
						// Only a verified reply sets the assigned address and id base; ids drawn
						// from now on carry that base in their high byte.
						_xnlAddress = reply.AssignedXnlAddress;
						_transactionIdBase = reply.TransactionIdBase;
						_state = XnlState.Connected;
						if (_onConnect != null)
						{
							_onConnect();
						}
					}
				}
			}
			else if (message is XnlMasterStatusBroadcast)
			{
				// Only a broadcast that arrives before connecting starts the handshake; later ones
				// are ignored while Connecting or Connected.
				if (_state != XnlState.Connecting && _state != XnlState.Connected)
				{
					XnlMasterStatusBroadcast broadcast = (XnlMasterStatusBroadcast)message;
					_master = broadcast.SourceAddr;

					SendAuthKeyRequest();

					_state = XnlState.Connecting;
				}
			}
			else if (message is XnlSysmapBroadcast)
			{
				RemoveSentMessage(message.TransactionId, SendStatus.Success);
				XnlSysmapBroadcast sysmapBroadcast = (XnlSysmapBroadcast)message;
				if (_onSysMapReceived != null)
				{
					_onSysMapReceived(sysmapBroadcast.SysmapArray);
				}
			}
		}

		/// <summary>
		/// TryRemove decides which caller wins, so when the reader and cleanup threads race on one
		/// id the callback fires once.
		/// </summary>
		void RemoveSentMessage(UInt16 transactionId, SendStatus status)
		{
			XnlMessage oldMessage;
			if (_sentMessages.TryGetValue(transactionId, out oldMessage))
			{
				if (oldMessage != null && _sentMessages.TryRemove(transactionId, out oldMessage) && oldMessage.Callback != null)
				{
					oldMessage.Callback(oldMessage, status);
				}
			}
		}

		private XnlMessage ReadXnlMessage()
		{
			// A bare header object sizes the first read at 14 bytes; TCP fills all of them, while
			// other links fill bytes 2 to 13 and leave the length bytes zero.
			XnlMessage message = new XnlMessage();
            var messageData = new byte[message.MsgLength + 2];

			if (_device.ConnectionType == XnlConnectionType.Tcp)
			{
				_device.Read(messageData, 0, messageData.Length);
			}
			else
			{
				_device.Read(messageData, 2, messageData.Length - 2);
			}
			Util.Read(message, messageData, 0, ByteOrder.BigEndian, false);

			XnlMessage specificMessage = null;

			switch ((XnlOpcode)message.Opcode)
			{
				case XnlOpcode.XnlDataMsg:
					specificMessage = new XnlDataMessage();
					((XnlDataMessage)specificMessage).Payload = new byte[message.PayloadLength];
					break;
				case XnlOpcode.XnlDataMsgAck:
					specificMessage = new XnlDataMsgAck();
					break;
				case XnlOpcode.XnlDeviceAuthKeyReply:
					specificMessage = new XnlAuthKeyReply();
					break;
				case XnlOpcode.XnlDeviceConnReply:
					specificMessage = new XnlConnectionReply();
					break;
                case XnlOpcode.XnlDeviceSysmapBrdcst:
                    specificMessage = new XnlSysmapBroadcast();
                    break;
				case XnlOpcode.XnlMasterStatusBroadcast:
					specificMessage = new XnlMasterStatusBroadcast();
					break;
			}

			if (specificMessage != null)
			{
				// The header parsed above overwrites the constructor defaults; the payload is then
				// read separately and parsed into the typed message.
				specificMessage.Copy(message);
				if (message.PayloadLength != 0)
				{
					messageData = _device.Read(message.PayloadLength);
					Util.Read(specificMessage, messageData, 0, ByteOrder.BigEndian, false);
				}
			}
			else if (message.PayloadLength != 0)
			{
				// The payload of an unknown opcode is still read and dropped, so the next header
				// starts at the right byte.
				_device.Read(message.PayloadLength);
			}

			return specificMessage;
		}

		private void SendConnectionRequest(UInt32[] authSeed)
        {
            XnlConnectionRequest message = new XnlConnectionRequest(_device.DeviceType, _device.AuthenticationIndex);
			message.PreferredXnlAddress = _xnlAddress;
			message.DestinationAddr = _master;

            // The result is kept in _encryptedSeed so the connection reply can be verified.
            Util.Encipher(authSeed, ref _encryptedSeed, _device.AuthenticationKey, _device.Delta);

			message.AuthenticationKey = _encryptedSeed;

			Send(message, null);
        }

		private void SendAuthKeyRequest() {
			XnlMessage message = new XnlAuthKeyRequest();
			message.DestinationAddr = _master;
			Send(message, null);
		}

		private void SendDeviceMasterQuery()
		{
			XnlMessage message = new XnlDeviceMasterQuery();
			Send(message, null);
		}

		private void Handle_MessageSendStatus(XnlMessage message, SendStatus status)
		{
			// Only final failures, which the cleanup loop reports after its retries, become a
			// NoReply error.
			if (status == SendStatus.Failed)
			{
				RaiseError(XnlError.NoReply);
			}
		}

		void RaiseError(XnlError error) {
			if (_onError != null)
			{
				_onError(error);
			}
		}

		/// <summary>
		/// The low byte cycles 1 to 255 and then 0; with base 0x12, the id after low byte 255 is
		/// 0x1200, and the first id drawn is 0x1201.
		/// </summary>
		ushort NextTransactionId() {
			if (_transactionId < 255)
			{
				++_transactionId;
			}
			else
			{
				_transactionId = 0;
			}
			return (ushort)(_transactionIdBase << 8 | _transactionId);
		}

		/// <summary>
		/// Returns 1 through 7 and then 0, repeating the cycle.
		/// </summary>
		byte NextXnlFlags() {
			if (_xnlFlags < 7)
			{
				++_xnlFlags;
			}
			else
			{
				_xnlFlags = 0;
			}
			return _xnlFlags;
		}

		public XnlConnectionType ConnectionType {
			get { return _device.ConnectionType; }
		}
    }
}
