/*
 * Reply to the auth key request: a temporary address and a two-word seed, following header fields
 * ordered 1 to 8.
 */
using Motorola;
using System;

namespace Mototrbo.Xnl.Messages
{
	internal sealed class XnlAuthKeyReply : XnlMessage
	{
		[StructField(Order = 9)]
		public UInt16 TemporaryXnlAddress { get; set; }
		[StructField(Order = 10)]
		public UInt32[] AuthenticationSeed { get { return _authSeed; } set { _authSeed = value; } }

		UInt32[] _authSeed = new UInt32[2];
	}
}
