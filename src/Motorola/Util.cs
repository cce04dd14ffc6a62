using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Motorola
{
	public static class Util
	{
		/// <summary>
		/// Writes the [StructField] properties of obj, in ascending Order, into buffer from offset.
		/// </summary>
		/// <param name="inherit">Whether the properties that base classes declare are written too</param>
		/// <returns>The offset after the last byte written</returns>
		public static int Write(object obj, byte[] buffer, int offset, ByteOrder order, bool inherit)
		{
			// With inherit false only the runtime type's own properties count. The tests use this
			// to read an XnlMessage header and then an XnlDataMessage payload separately.
			foreach (PropertyInfo property in Fields(obj, inherit))
			{
				offset = WriteValue(property.GetValue(obj), buffer, offset, order, inherit);
			}
			return offset;
		}

		/// <summary>
		/// Reads the [StructField] properties of obj, in ascending Order, from buffer at offset.
		/// Each property is set before the next is read; an array is filled at the length it already has.
		/// </summary>
		/// <returns>The offset after the last byte read</returns>
		public static int Read(object obj, byte[] buffer, int offset, ByteOrder order, bool inherit)
		{
			foreach (PropertyInfo property in Fields(obj, inherit))
			{
				// The current value is passed in because arrays and nested objects are filled in
				// place. They must already exist, and an array's length sets how many elements are
				// read.
				property.SetValue(obj, ReadValue(property.GetValue(obj), property.PropertyType, buffer, ref offset, order, inherit));
			}
			return offset;
		}

		/// <summary>
		/// Returns the count bytes at offset, stored in order, in this machine's order.
		/// </summary>
		public static byte[] ExtractBytes(byte[] data, int offset, ByteOrder order, int count)
		{
			byte[] bytes = new byte[count];
			Array.Copy(data, offset, bytes, 0, count);
			// For example, big-endian 00 0F on a little-endian machine becomes 0F 00, which
			// BitConverter reads as 15.
			return Ordered(bytes, order);
		}

		/// <summary>
		/// Tiny Encryption Algorithm, 32 rounds, on the two words of input.
		/// </summary>
		/// <param name="key">32 hex digits: the four key words, most significant first</param>
		/// <param name="delta">8 hex digits: the step added to the sum each round</param>
		public static void Encipher(UInt32[] input, ref UInt32[] output, string key, string delta)
		{
			UInt32[] k = Key(key);
			// All sums and shifts wrap modulo 2^32 in the default unchecked context.
			UInt32 step = Convert.ToUInt32(delta, 16), sum = 0, v0 = input[0], v1 = input[1];
			for (int i = 0; i < 32; i++)
			{
				sum += step;
				v0 += ((v1 << 4) + k[0]) ^ (v1 + sum) ^ ((v1 >> 5) + k[1]);
				v1 += ((v0 << 4) + k[2]) ^ (v0 + sum) ^ ((v0 >> 5) + k[3]);
			}
			output = new UInt32[] { v0, v1 };
		}

		public static void Decipher(UInt32[] input, ref UInt32[] output, string key, string delta)
		{
			UInt32[] k = Key(key);
			// The sum starts where Encipher's 32 additions of step leave it, wrapped, and the
			// rounds undo Encipher's in reverse order.
			UInt32 step = Convert.ToUInt32(delta, 16), sum = step * 32, v0 = input[0], v1 = input[1];
			for (int i = 0; i < 32; i++)
			{
				v1 -= ((v0 << 4) + k[2]) ^ (v0 + sum) ^ ((v0 >> 5) + k[3]);
				v0 -= ((v1 << 4) + k[0]) ^ (v1 + sum) ^ ((v1 >> 5) + k[1]);
				sum -= step;
			}
			output = new UInt32[] { v0, v1 };
		}

		static UInt32[] Key(string key)
		{
			// Each group of 8 hex digits gives one word; "01234567..." gives k[0] = 0x01234567.
			// Characters past 32 are ignored, and fewer than 32 make Substring throw.
			return Enumerable.Range(0, 4).Select(i => Convert.ToUInt32(key.Substring(i * 8, 8), 16)).ToArray();
		}

		static IEnumerable<PropertyInfo> Fields(object obj, bool inherit)
		{
			BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | (inherit ? 0 : BindingFlags.DeclaredOnly);
			return obj.GetType().GetProperties(flags)
				.Where(p => p.IsDefined(typeof(StructFieldAttribute)))
				.OrderBy(p => p.GetCustomAttribute<StructFieldAttribute>().Order);
		}

		static byte[] Ordered(byte[] bytes, ByteOrder order)
		{
			// Bytes are reversed only when the requested order differs from this machine's.
			if ((order == ByteOrder.LittleEndian) != BitConverter.IsLittleEndian)
			{
				Array.Reverse(bytes);
			}
			return bytes;
		}

		static int WriteValue(object value, byte[] buffer, int offset, ByteOrder order, bool inherit)
		{
			switch (value)
			{
				case byte b:
					buffer[offset] = b;
					return offset + 1;
				case UInt16 u16:
					Ordered(BitConverter.GetBytes(u16), order).CopyTo(buffer, offset);
					return offset + 2;
				case UInt32 u32:
					Ordered(BitConverter.GetBytes(u32), order).CopyTo(buffer, offset);
					return offset + 4;
				case Array array:
					foreach (object element in array)
					{
						offset = WriteValue(element, buffer, offset, order, inherit);
					}
					return offset;
				// Any other value, such as an int, is treated as a nested object, so one with no
				// [StructField] properties writes nothing.
				default:
					return Write(value, buffer, offset, order, inherit);
			}
		}

		static object ReadValue(object current, Type type, byte[] buffer, ref int offset, ByteOrder order, bool inherit)
		{
			object value = current;
			if (type == typeof(byte))
			{
				value = buffer[offset++];
			}
			else if (type == typeof(UInt16))
			{
				value = BitConverter.ToUInt16(ExtractBytes(buffer, offset, order, 2), 0);
				offset += 2;
			}
			else if (type == typeof(UInt32))
			{
				value = BitConverter.ToUInt32(ExtractBytes(buffer, offset, order, 4), 0);
				offset += 4;
			}
			else if (current is Array array)
			{
				for (int i = 0; i < array.Length; i++)
				{
					// The element type comes from the declared array type, so a byte[] reads one
					// byte per element.
					array.SetValue(ReadValue(array.GetValue(i), type.GetElementType(), buffer, ref offset, order, inherit), i);
				}
			}
			else
			{
				// The nested object is filled in place, and the same reference is returned to be
				// set back.
				offset = Read(current, buffer, offset, order, inherit);
			}
			return value;
		}
	}
}
