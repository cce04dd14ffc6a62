namespace Mototrbo.Xnl
{
    /// <summary>
    /// Ordered stages of a connection; WaitConnect is the default value 0.
    /// </summary>
    enum XnlState
    {
        WaitConnect,            //not connected to device and ready to discover one
        DiscoverMaster,         //waiting for XnlMasterQuery reply
        Connecting,             //discovered the master, establishing connection
        Connected               //connection established
    }
}
