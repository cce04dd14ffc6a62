/*
 * Declares the contract for an XNL connection. Callers Connect, then Send messages with a
 * per-message status callback, and may Join with or without a timeout. Outcomes are reported
 * through the error, connect, system-map and message events, and the Connected and ConnectionType
 * properties.
 */
namespace Mototrbo.Xnl
{
    #region Using Directives

    using global::Mototrbo.Xnl.Messages;

    #endregion

    public delegate void ErrorDelegate(XnlError error);

    public interface IXnl
    {
        #region Events

        event ErrorDelegate OnError;

        event OnConnectDelegate OnConnect;

        event SysMapBroadcastDelegate OnSysMapReceived;

        event MessageReceivedDelegate OnMessageReceived;

        #endregion

        #region Properties

        bool Connected { get; }

        XnlConnectionType ConnectionType { get; }

        #endregion

        #region Methods

        void Connect();

        void Disconnect();

        void Send(XnlMessage message, MessageSendStatusDelegate callback);

        void Join();

        void Join(int timeout);

        #endregion
    }
}
