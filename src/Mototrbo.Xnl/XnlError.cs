/*
 * Error kinds passed to error handlers: no reply, connection failure, already connected.
 */
namespace Mototrbo.Xnl
{
    public enum XnlError
    {
        NoReply,
        ConnectionFailure,
        AlreadyConnected
    }
}
