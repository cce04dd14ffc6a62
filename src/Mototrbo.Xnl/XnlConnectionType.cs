/*
 * Byte-valued kinds of transport link: TCP, USB or serial.
 */
namespace Mototrbo.Xnl
{
    public enum XnlConnectionType : byte
    {
        Tcp = 0x00,
        Usb = 0x01,
        Serial = 0x02
    }
}
