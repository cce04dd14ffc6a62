/*
 * Connection result values stored as single bytes: one means success and zero means failure.
 */
namespace Mototrbo.Xnl
{
    enum ConnectionResultCode : byte
    {
        Success = 1,
        Failure = 0
    }
}
