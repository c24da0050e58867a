// Stand-in for the outside J2534DotNet library (its V0404 types): only the members MelneVan calls.
using System.Runtime.InteropServices;

namespace J2534DotNet.V0404
{
	public enum ProtocolID : uint
	{
		SW_ISO15765_PS = 0x8007
	}

	public enum RxStatus : uint
	{
		ISO15765_FIRST_FRAME = 0x02
	}

	public enum TxFlag : uint
	{
		NONE = 0x00
	}

	// A J2534 message, in the layout the DLL reads (PASSTHRU_MSG).
	[StructLayout(LayoutKind.Sequential)]
	public class PassThruMsg
	{
		public ProtocolID ProtocolID;
		public RxStatus RxStatus;
		public TxFlag TxFlags;
		public uint Timestamp;
		public uint DataSize;
		public uint ExtraDataIndex;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4128)]
		public byte[] Data = new byte[4128];

		public PassThruMsg(uint timestamp, RxStatus rxStatus, TxFlag txFlags, ProtocolID protocolId, uint extraDataIndex)
		{
			Timestamp = timestamp;
			RxStatus = rxStatus;
			TxFlags = txFlags;
			ProtocolID = protocolId;
			ExtraDataIndex = extraDataIndex;
		}
	}
}
