/*
 * Callback signature for handing one received XNL message to listeners.
 */
namespace Mototrbo.Xnl
{
    using global::Mototrbo.Xnl.Messages;

    public delegate void MessageReceivedDelegate(XnlMessage message);
}
