/*
 * Data message whose Payload setter keeps both header lengths in step with the payload bytes.
 */
using Motorola;
using System;

namespace Mototrbo.Xnl.Messages
{
	public sealed class XnlDataMessage : XnlMessage
	{
		[StructField(Order = 9)]
		public byte[] Payload { get { return _payload; }
								set {
									_payload = value;
									// A 5-byte payload gives MsgLength 17 and PayloadLength 5; a
									// null value cannot be set, since its Length is read.
									MsgLength = (UInt16)(12 + value.Length);
									PayloadLength = (UInt16)(value.Length); }
		}

		byte[] _payload;

		public XnlDataMessage() : base()
		{
			Opcode = (UInt16)XnlOpcode.XnlDataMsg;
			ProtocolId = (byte)XnlProtocol.Tms;
			XnlFlag = 0;
			TransactionId = 0;
		}
	}
}
