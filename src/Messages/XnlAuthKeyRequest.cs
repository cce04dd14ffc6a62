/*
 * Header-only request; its constructor sets only the auth key request opcode.
 */
using System;

namespace Mototrbo.Xnl.Messages
{
	internal sealed class XnlAuthKeyRequest : XnlMessage
	{
		public XnlAuthKeyRequest()
			: base()
		{
			Opcode = (UInt16)XnlOpcode.XnlDeviceAuthKeyRequest;
		}
	}
}
