/*
 * Connection request sent after the auth key reply, carrying the preferred address, device type,
 * authentication index and the enciphered two-word seed.
 */
using Motorola;
using System;

namespace Mototrbo.Xnl.Messages
{
	internal sealed class XnlConnectionRequest : XnlMessage
	{
		[StructField(Order = 9)]
		public UInt16 PreferredXnlAddress { get; set; }
		[StructField(Order = 10)]
		public byte DeviceType { get; set; }
		[StructField(Order = 11)]
		public byte AuthenticationIndex { get; set; }
		[StructField(Order = 12)]
		public UInt32[] AuthenticationKey { get { return _authenticationKey; } set { _authenticationKey = value; } }

		/// <summary>
		/// Default constructor with defaults set for device type 10 and AuthenticationIndex 1.
		/// </summary>
		public XnlConnectionRequest() : this(10, 1) { }

		public XnlConnectionRequest(byte deviceType, byte authenticationIndex) : base()
        {
            // The 12 payload bytes are the 2-byte address, the two 1-byte fields and the 8-byte
            // key, so MsgLength grows from 12 to 24.
            MsgLength += 12;
            Opcode = (UInt16)XnlOpcode.XnlDeviceConnRequest;
            ProtocolId = (byte)XnlProtocol.XnlNormal;
            PayloadLength = 12;
            DeviceType = deviceType;
            AuthenticationIndex = authenticationIndex;
		}

		UInt32[] _authenticationKey = new UInt32[2];
	}
}
