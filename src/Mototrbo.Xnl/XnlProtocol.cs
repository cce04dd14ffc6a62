/*
 * Byte values for the protocol id: XnlNormal 0, Tms 1.
 */
namespace Mototrbo.Xnl
{
    public enum XnlProtocol : byte
    {
        XnlNormal = 0x00,
        Tms = 0x01
    }
}
