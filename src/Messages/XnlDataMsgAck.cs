/*
 * Header-only acknowledgement with no payload, which Xnl sends back for each data message it
 * receives.
 */
using System;

namespace Mototrbo.Xnl.Messages
{
	internal sealed class XnlDataMsgAck : XnlMessage
	{
		public XnlDataMsgAck() :
			base()
		{
			MsgLength = 12;
			Opcode = (UInt16)XnlOpcode.XnlDataMsgAck;
			ProtocolId = (byte)XnlProtocol.Tms;
			PayloadLength = 0;
		}
	}
}
