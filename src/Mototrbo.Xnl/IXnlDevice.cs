/*
 * Contract for the raw transport beneath an XNL link. It covers connect and disconnect, exact-size
 * byte reads and writes, and the device type, index, key and delta values the link carries.
 */
namespace Mototrbo.Xnl
{
    public interface IXnlDevice
    {
        #region Properties

        byte DeviceType { get; set; }

        byte AuthenticationIndex { get; set; }

        XnlConnectionType ConnectionType { get; }

        string AuthenticationKey { get; }

        string Delta { get; }

        #endregion

        #region Methods

        void Connect();

        void Disconnect();

        byte[] Read(int size);

        void Read(byte[] buffer, int offset, int size);

        void Write(byte[] buffer, int offset, int size);

        #endregion
    }
}
