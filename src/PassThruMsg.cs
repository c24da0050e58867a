/*
 * Declares the J2534 message and configuration shapes in two forms. PASSTHRU_MSG and PassThruMsg
 * both hold six uint fields followed by a 4128-byte inline array, in sequential layout, so they
 * marshal to the same native PASSTHRU_MSG. The enums carry J2534's numeric ids, and
 * J2534Dll.Connect reads ids of 0x8000 and above as pin-switched. SConfigList is the list the
 * program fills for Ioctl, SCONFIG_LIST the pointer form a DLL reads, and SSPA records a
 * pin-switched connection's protocol, bit rate in kbps and port.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

// The J2534 message as the DLL reads and writes it (SAE J2534-1 PASSTHRU_MSG).
[StructLayout(LayoutKind.Sequential)]
internal struct PASSTHRU_MSG
{
	public uint ProtocolID;
	public uint RxStatus;
	public uint TxFlags;
	public uint Timestamp;
	public uint DataSize;
	public uint ExtraDataIndex;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4128)]
	public byte[] Data;

	/// <summary>
	/// The argument is ignored; calling this allocates Data, which a default PASSTHRU_MSG leaves
	/// null.
	/// </summary>
	public PASSTHRU_MSG(int unused) : this()
	{
		Data = new byte[4128];
	}
}

// The program's own message, in PASSTHRU_MSG's layout.
[StructLayout(LayoutKind.Sequential)]
internal class PassThruMsg
{
	public ProtocolId protocolId;
	public uint rxStatus;
	public uint txFlags;
	public uint timestamp;
	public uint dataSize;
	public uint extraDataIndex;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4128)]
	public byte[] data;

	public byte[] Data { get { return data; } }

	/// <summary>
	/// Gives data exactly size bytes, unlike the other constructor's 4128.
	/// </summary>
	public PassThruMsg(uint size)
	{
		data = new byte[size];
	}

	public PassThruMsg(ProtocolId protocolId, RxFlag rxStatus, uint txFlags)
	{
		this.protocolId = protocolId;
		this.rxStatus = (uint)rxStatus;
		this.txFlags = txFlags;
		data = new byte[4128];
	}
}

public enum ProtocolId : uint
{
	J1850VPW = 0x01,
	J1850PWM = 0x02,
	ISO9141 = 0x03,
	ISO14230 = 0x04,
	CAN = 0x05,
	ISO15765 = 0x06,
	// J2534-2 pin-switched protocols and channels.
	CAN_PS = 0x8004,
	ISO15765_PS = 0x8005,
	SW_ISO15765_PS = 0x8007,
	SW_CAN_PS = 0x8008,
	GM_UART_PS = 0x8009,
	SW_CAN = 0x9300,
	ANALOG_IN = 0xC000
}

/// <summary>
/// ErrorDescription prints these names; a code not listed here prints as its number.
/// </summary>
internal enum J2534Err
{
	STATUS_NOERROR = 0x00,
	ERR_TIMEOUT = 0x09,
	ERR_BUFFER_EMPTY = 0x10
}

internal enum ErrorCode
{
	BUFFER_EMPTY = 0x10
}

internal enum RxFlag : uint
{
	ISO15765_FIRST_FRAME = 0x02
}

internal enum ConnectFlag
{
	NONE = 0x00
}

internal enum Filter
{
	PASS_FILTER = 0x01
}

internal enum FilterDef
{
	PASS_FILTER = 0x01
}

internal enum IoctlId
{
	GET_CONFIG = 0x01
}

internal enum ConfigParamId
{
	J1962_PINS = 0x8001
}

// Ioctl's configuration list: SConfigList as the program keeps it, SCONFIG_LIST as the DLL reads it.
internal class SConfig
{
	public ConfigParamId parameter;
	public uint value;
}

internal class SConfigList
{
	public List<SConfig> configList = new List<SConfig>();
	/// <summary>
	/// Kept by hand: Connect sets it to 1 after adding its one entry.
	/// </summary>
	public uint numOfParams;
}

[StructLayout(LayoutKind.Sequential)]
internal struct SCONFIG
{
	public uint Parameter;
	public uint Value;
}

[StructLayout(LayoutKind.Sequential)]
internal struct SCONFIG_LIST
{
	public uint NumOfParams;
	public IntPtr ConfigPtr;
}

internal class SByteArray
{
	public byte[] bytes;

	public SByteArray(int size)
	{
		bytes = new byte[size];
	}
}

internal class PeriodicMessage
{
}

internal class MessageFilter
{
}

// A pin-switched connection's set-up (J2534-2).
internal struct SSPA
{
	public ProtocolId Protocol;
	public uint BitRate;
	public uint Port;
}
