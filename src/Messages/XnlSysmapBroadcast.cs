/*
 * Sysmap broadcast listing devices as 5-byte entries (two 16-bit values and one byte) after a
 * 16-bit count.
 */
using Motorola;
using System;

namespace Mototrbo.Xnl.Messages
{
	public class SysmapDevice
	{
		[StructField(Order = 0)]
		public UInt16 LogicalIdentifier { get; set; }
		[StructField(Order = 1)]
		public UInt16 XNLAddress { get; set; }
		[StructField(Order = 2)]
		public byte AutheticationIndex { get; set; }
	}
	// type = XnlSysmapBroadcast
	internal sealed class XnlSysmapBroadcast : XnlMessage
	{
		[StructField(Order = 9)]
		public UInt16 SizeOfSysmapArray
		{
			get
			{
				return _sizeOfSysmapArray;
			}
			set
			{
				_sizeOfSysmapArray = value;
				// Setting the count replaces the array with that many blank entries, so the count
				// at Order 9 sizes the array at Order 10; assigning SysmapArray directly leaves
				// the count unchanged.
				_sysmapArray = new SysmapDevice[value];
                for (int x = 0; x < _sysmapArray.Length; x++)
                {
                    _sysmapArray[x] = new SysmapDevice();
                }
			}
		}

		[StructField(Order = 10)]
		public SysmapDevice[] SysmapArray { get { return _sysmapArray; } set { _sysmapArray = value; } }

		UInt16 _sizeOfSysmapArray;
		SysmapDevice[] _sysmapArray;
	}
}
