/*
 * Names the two byte orders that Util reads and writes values in.
 */
namespace Motorola
{
	public enum ByteOrder
	{
		BigEndian,
		LittleEndian
	}
}
