/*
 * Two-value outcome passed to message send-status callbacks.
 */
namespace Mototrbo.Xnl
{
    public enum SendStatus
    {
        Success,
        Failed
    }
}
