/*
 * Common XNL header: eight fields ordered 1 to 8, totalling 14 bytes, plus the send-tracking state
 * used by Xnl's retry loop.
 */
using Motorola;
using System;

namespace Mototrbo.Xnl.Messages
{
	public class XnlMessage
	{
		[StructField(Order = 1)]
		public UInt16 MsgLength { get { return _msgLength; } set { _msgLength = value; } }
		[StructField(Order = 2)]
		public UInt16 Opcode { get; set; }
		[StructField(Order = 3)]
		public byte ProtocolId { get; set; }
		[StructField(Order = 4)]
		public byte XnlFlag { get; set; }
		[StructField(Order = 5)]
		public UInt16 DestinationAddr { get; set; }
		[StructField(Order = 6)]
		public UInt16 SourceAddr { get; set; }
		[StructField(Order = 7)]
		public UInt16 TransactionId { get; set; }
		[StructField(Order = 8)]
		public UInt16 PayloadLength { get; set; }

		/// <summary>
		/// Each assignment counts one transmission: Send registers a message with SentCount 1 and
		/// then stamps the time, so the count is 2 after the first send.
		/// </summary>
		public Int64 TimeTickSent { get { return _timeTickSent; } set { _timeTickSent = value; _sentCount++; } }

		public object State { get; set; }

		internal UInt32 SentCount { get { return _sentCount; } set { _sentCount = value; } }
		internal MessageSendStatusDelegate Callback { get; set; }
		
		Int64 _timeTickSent;
		/// <summary>
		/// Counts the bytes after the 2-byte length field, so a header-only message is 12 and its
		/// packet is 14.
		/// </summary>
		UInt16 _msgLength = 12;
		UInt32 _sentCount = 0;

		/// <summary>
		/// Copies only the header fields, not timing, count, state or callback; ReadXnlMessage uses
		/// it to move the parsed header into the typed message.
		/// </summary>
		public virtual void Copy(XnlMessage message) {
			_msgLength = message.MsgLength;
			Opcode = message.Opcode;
			ProtocolId = message.ProtocolId;
			XnlFlag = message.XnlFlag;
			DestinationAddr = message.DestinationAddr;
			SourceAddr = message.SourceAddr;
			TransactionId = message.TransactionId;
			PayloadLength = message.PayloadLength;
		}
	}
}
