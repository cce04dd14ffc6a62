/*
 * Implements IXnlDevice over a local serial port. It reports a serial connection type, so Xnl
 * drops the 2-byte length field on both reads and writes and sends master queries while
 * discovering. Device type 11 and authentication index 1 are defaults that stay settable.
 */
using Mototrbo.Xnl.Exceptions;
using System.IO.Ports;

namespace Mototrbo.Xnl {
    public class XnlSerialDevice : IXnlDevice
    {
        public byte DeviceType { get; set; }
        public byte AuthenticationIndex { get; set; }

        private string _portName;
        private SerialPort _port;
        private string _authKey;
        private string _delta;

        /// <summary>
        /// For communication with a subscriber device connected locally to a computer, with no radio network involved
        /// </summary>
        /// <param name="port">The local serial port that the device is connected to</param>
        /// <param name="authKey">Encryption key</param>
        /// <param name="delta">Encryption delta</param>
        public XnlSerialDevice(string port, string authKey, string delta)
        {
            this.DeviceType = 11;
            this._portName = port;
            // The port is created here but opened only in Connect.
            this._port = new SerialPort(this._portName);
            this._authKey = authKey;
            this._delta = delta;
            this.AuthenticationIndex = 1;
        }

        #region IXnlDevice Members

        public XnlConnectionType ConnectionType
        {
            get { return XnlConnectionType.Serial; }
        }

        public string AuthenticationKey
        {
            get { return this._authKey; }
        }

        public string Delta
        {
            get { return this._delta; }
        }

        public void Connect()
        {
            this._port.Open();
        }

        public void Disconnect()
        {
            this._port.Close();
            this._port.Dispose();
        }

        /// <summary>
        /// Returns a new buffer filled with exactly size bytes.
        /// </summary>
        public byte[] Read(int size)
        {
            byte[] buffer = new byte[size];
            this.Read(buffer, 0, size);
            return buffer;
        }

        /// <summary>
        /// Loops because SerialPort.Read may return fewer bytes than asked; bytesRead is an
        /// absolute index, so with offset 2 and size 12 the loop reads until it reaches 14.
        /// </summary>
        public void Read(byte[] buffer, int offset, int size)
        {
            int bytesRead = offset;
            while (bytesRead < offset + size)
            {
                bytesRead += this._port.Read(buffer, bytesRead, offset + size - bytesRead);
            }
        }

        public void Write(byte[] buffer, int offset, int size)
        {
            this._port.Write(buffer, offset, size);
        }

        #endregion
    }
}
