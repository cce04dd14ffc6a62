/*
 * Reply to the connection request; Xnl checks ResultCode, then deciphers the 8-byte EncryptedSeed
 * and, on a match, adopts AssignedXnlAddress and TransactionIdBase.
 */
using Motorola;
using System;

namespace Mototrbo.Xnl.Messages
{
	internal sealed class XnlConnectionReply : XnlMessage
	{
		[StructField(Order = 9)]
		public byte ResultCode { get; set; }
		[StructField(Order = 10)]
		public byte TransactionIdBase { get; set; }
		[StructField(Order = 11)]
		public UInt16 AssignedXnlAddress { get; set; }
		[StructField(Order = 12)]
		public UInt16 LogicalAddress { get; set; }
		[StructField(Order = 13)]
		public byte[] EncryptedSeed { get { return _encryptedSeed; } set { _encryptedSeed = value; } }

		byte[] _encryptedSeed = new byte[8];
	}
}
