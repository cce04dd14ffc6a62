/*
 * Parameterless callback signature used for the connect event.
 */
namespace Mototrbo.Xnl
{
    public delegate void OnConnectDelegate();
}
