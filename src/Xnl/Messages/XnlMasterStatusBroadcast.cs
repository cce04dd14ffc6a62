using System;

namespace Mototrbo.Xnl.Messages
{
	// type = MasterStatusBroadcast
	internal sealed class XnlMasterStatusBroadcast : XnlMessage
	{
		/// <summary>
		/// None of these fields carries a StructField order. Receiving this broadcast before
		/// Connecting starts authentication toward its source address.
		/// </summary>
		UInt32 _xnlVersion;
		/// <summary>
		/// XNL Version of the Master
		/// </summary>
		public UInt32 XnlVersion { get { return _xnlVersion; } set { _xnlVersion = value; } }


		UInt16 _masterLogicalId;
		/// <summary>
		/// Should be ignored by the clients
		/// </summary>
		public UInt16 MasterLogicalId { get { return _masterLogicalId; } set { _masterLogicalId = value; } }


		bool _isDataMsgSent;
		/// <summary>
		/// True implies that the master has received a radio data message from a previously “unknown” peer.
		/// </summary>
		public bool IsDataMsgSent { get { return _isDataMsgSent; } set { _isDataMsgSent = value; } }
	}
}
