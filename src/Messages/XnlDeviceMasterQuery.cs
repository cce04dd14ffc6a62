/*
 * Header-only query that Xnl sends repeatedly over non-TCP links while discovering the master.
 */
using System;

namespace Mototrbo.Xnl.Messages
{
	public sealed class XnlDeviceMasterQuery : XnlMessage
	{
		public XnlDeviceMasterQuery() : base()
		{
			Opcode = (UInt16)XnlOpcode.XnlDeviceMasterQuery;
		}
	}
}
