/*
 * Callback reporting whether a particular sent message succeeded or failed.
 */
namespace Mototrbo.Xnl
{
    using global::Mototrbo.Xnl.Messages;

    public delegate void MessageSendStatusDelegate(XnlMessage message, SendStatus status);
}
