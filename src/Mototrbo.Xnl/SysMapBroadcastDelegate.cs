/*
 * Callback receiving the array of devices listed in a system-map broadcast.
 */
namespace Mototrbo.Xnl
{
    using global::Mototrbo.Xnl.Messages;

    public delegate void SysMapBroadcastDelegate(SysmapDevice[] connectedDevices);
}
