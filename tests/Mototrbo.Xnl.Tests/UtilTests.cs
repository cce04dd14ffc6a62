/*
 * Checks Util alone: that Encipher gives a fixed result and that Decipher undoes it, and that
 * Write and Read move an XnlDataMessage to and from big-endian bytes, reading the header and the
 * payload in separate passes.
 */
using Motorola;
using Mototrbo.Xnl.Messages;
using System;
using Xunit;

namespace Mototrbo.Xnl.Tests
{
	public class UtilTests
	{
		[Fact]
		public void TeaEnciphersTheKnownVectorAndDeciphersItBack()
		{
			UInt32[] enciphered = null, deciphered = null;
			Util.Encipher(new UInt32[] { 0, 0 }, ref enciphered, new string('0', 32), "9E3779B9");
			Assert.Equal(new UInt32[] { 0x41EA3A0A, 0x94BAA940 }, enciphered);

			string key = "0123456789ABCDEF00112233445566FF";
			Util.Encipher(new UInt32[] { 0xDEADBEEF, 0x12345678 }, ref enciphered, key, "9E3779B9");
			// Decipher starts its sum at step times 32, where Encipher's sum ends, and runs the
			// rounds backward, so the pair gives back the input for any key.
			Util.Decipher(enciphered, ref deciphered, key, "9E3779B9");
			Assert.Equal(new UInt32[] { 0xDEADBEEF, 0x12345678 }, deciphered);
		}

		[Fact]
		public void DataMessageIsWrittenBigEndianAndReadBackAsHeaderThenPayload()
		{
			var message = new XnlDataMessage { Payload = new byte[] { 0xAA, 0xBB, 0xCC }, XnlFlag = 7,
				DestinationAddr = 0x0102, SourceAddr = 0x0304, TransactionId = 0x0506 };
			// MsgLength counts the 12 header bytes after the length field plus the payload, 12 + 3
			// = 15, so the packet needs two bytes more, 17 in all.
			byte[] packet = new byte[message.MsgLength + 2];

			Assert.Equal(17, Util.Write(message, packet, 0, ByteOrder.BigEndian, true));
			Assert.Equal(new byte[] { 0x00, 0x0F, 0x00, 0x0B, 0x01, 0x07, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x00, 0x03,
				0xAA, 0xBB, 0xCC }, packet);

			var header = new XnlMessage();
			Assert.Equal(14, Util.Read(header, packet, 0, ByteOrder.BigEndian, false));
			Assert.Equal(new object[] { (UInt16)15, (UInt16)0x0B, (byte)1, (byte)7, (UInt16)0x0102, (UInt16)0x0304, (UInt16)0x0506, (UInt16)3 },
				new object[] { header.MsgLength, header.Opcode, header.ProtocolId, header.XnlFlag, header.DestinationAddr, header.SourceAddr, header.TransactionId, header.PayloadLength });

			// Read fills an array at its current length, so the payload is sized from the header
			// first; inherit false skips the header fields, so reading starts at the payload.
			var read = new XnlDataMessage { Payload = new byte[header.PayloadLength] };
			Assert.Equal(17, Util.Read(read, packet, 14, ByteOrder.BigEndian, false));
			Assert.Equal(message.Payload, read.Payload);
		}
	}
}
