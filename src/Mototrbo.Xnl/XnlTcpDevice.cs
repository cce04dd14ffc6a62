/*
 * Carries XNL traffic over TCP. Connect opens a socket to the stored host and port within five
 * seconds and keeps its stream, which Read and Write use directly, so Connect must come first.
 * Read blocks until the exact byte count has arrived.
 */
namespace Mototrbo.Xnl
{
    #region Using Directives

    using Exceptions;
    using System;
    using System.Net.Sockets;

    #endregion

    public class XnlTcpDevice : IXnlDevice
    {
        #region Fields

        private readonly string _ip;
        private readonly int _port;
        private TcpClient _client;
        private NetworkStream _stream;
        private Byte deviceType;
        private Byte authenticationIndex;
        private readonly string _authKey;
        private readonly string _delta;

        #endregion

        #region Constructors

        /// <summary>
        /// Defaults the port to 8002.
        /// </summary>
        public XnlTcpDevice(string ip, string authKey, string delta) : this(ip, 8002, authKey, delta)
        {
        }

        public XnlTcpDevice(string ip, int port, string authKey, string delta)
        {
            // Only the host is validated; a null or empty host throws.
            if (String.IsNullOrEmpty(ip))
                throw new ArgumentException();

            AuthenticationIndex = 1;
            DeviceType = 10;
            _ip = ip;
            _port = port;
            _authKey = authKey;
            _delta = delta;
        }

        #endregion

        #region Public Properties

        public Byte DeviceType
        {
            get { return deviceType; }
            set { deviceType = value; }
        }

        public Byte AuthenticationIndex
        {
            get { return authenticationIndex; }
            set { authenticationIndex = value; }
        }

        public XnlConnectionType ConnectionType
        {
            get { return XnlConnectionType.Tcp; }
        }

        public string AuthenticationKey
        {
            get { return _authKey; }
        }

        public string Delta
        {
            get { return _delta; }
        }

        #endregion

        #region Public Methods

        public void Connect()
        {
            // Closing any earlier client first lets Connect be repeated on the same instance.
            Disconnect();

            _client = new TcpClient();
            var connect = _client.BeginConnect(_ip, _port, null, null);
            // Waits up to 5000 ms; on timeout it closes the client and throws
            // XnlConnectionException.
            var result = connect.AsyncWaitHandle.WaitOne(5000, true);

            if (!result)
            {
                _client.Close();
                throw new XnlConnectionException();
            }

            // EndConnect rethrows a refused or failed attempt as an exception.
            _client.EndConnect(connect);

            _stream = _client.GetStream();
        }

        public void Disconnect()
        {
            if (_client != null)
            {
                _client.Close();
                _client = null;
            }
        }

        /// <summary>
        /// Allocates a fresh buffer of size bytes and fills it completely.
        /// </summary>
        public byte[] Read(int size)
        {
            var buffer = new byte[size];
            Read(buffer, 0, size);
            return buffer;
        }

        /// <summary>
        /// Loops because a single stream read may return fewer bytes than requested. Example: with
        /// offset 4 and size 10, a first read of 6 makes total 10, the next call asks for 4, and
        /// the loop ends at 14. A read of zero bytes means the peer closed the connection, so
        /// XnlConnectionException is thrown.
        /// </summary>
        public void Read(byte[] buffer, int offset, int size)
        {
            var total = offset;

            while (total < (offset + size))
            {
                var read = _stream.Read(buffer, total, (offset + size) - total);
                if (read == 0)
                    throw new XnlConnectionException();
                total += read;
            }
        }

        public void Write(byte[] buffer, int offset, int size)
        {
            _stream.Write(buffer, offset, size);
        }

        #endregion
    }
}
