/*
 * Numeric XNL opcodes covering master discovery, authentication keys, connection, system-map
 * exchange, and data messages with their acknowledgements.
 */
namespace Mototrbo.Xnl
{
    public enum XnlOpcode
    {
        XnlMasterStatusBroadcast = 0x0002,
        XnlDeviceMasterQuery = 0x0003,
        XnlDeviceAuthKeyRequest = 0x0004,
        XnlDeviceAuthKeyReply = 0x0005,
        XnlDeviceConnRequest = 0x0006,
        XnlDeviceConnReply = 0x0007,
        XnlDeviceSysmapRequest = 0x0008,
        XnlDeviceSysmapBrdcst = 0x0009,
        XnlDataMsg = 0x000b,
        XnlDataMsgAck = 0x000c
    }
}
