/*
 * Header-only request whose constructor sets the sysmap request opcode.
 */
namespace Mototrbo.Xnl.Messages
{
	public class XnlSysmapRequest : XnlMessage
	{
		public XnlSysmapRequest() : base()
		{
			Opcode = (ushort)XnlOpcode.XnlDeviceSysmapRequest;
		}
	}
}
