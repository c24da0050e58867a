/*
 * Adapts a loaded J2534 pass-thru library to managed types: it opens and closes devices, connects
 * channels, reads messages, starts filters and runs configuration ioctls. Two private helpers copy
 * messages between managed PassThruMsg objects and the native PASSTHRU_MSG layout, and Ioctl packs
 * an SConfigList into unmanaged memory by hand and copies the results back. Every call forwards to
 * J2534Library, whose failures arrive as DeviceException2.
 */
using System;
using System.Runtime.InteropServices;
using MelneVan;

// =========================================================================
// J2534 interface
// =========================================================================
internal class J2534Channel
{
	J2534Library jDll;
	// =========================== Private attributes ==========================
	private PASSTHRU_MSG[] passThruMsg;
	public J2534Channel(J2534Library jDll)
	{
		this.jDll = jDll;
		passThruMsg = new PASSTHRU_MSG[5];
		for (int i = 0; i < 5; i++)
			passThruMsg[i] = new PASSTHRU_MSG(-1);
	}
	public void Open(out uint pDeviceID)
	{
		jDll.OpenDevice(IntPtr.Zero, out pDeviceID);
	}

	public void OpenNamed(string pvName, out uint pDeviceID)
	{
		// The name is copied into unmanaged ANSI memory so the native open receives a char
		// pointer; finally frees it even if OpenDevice throws.
		var pNameBuffer = Marshal.StringToHGlobalAnsi(pvName);
		try
		{
			jDll.OpenDevice(pNameBuffer, out pDeviceID);
		}
		finally
		{
			Marshal.FreeHGlobal(pNameBuffer);
		}
	}

	public void Close(uint deviceID)
	{
		jDll.CloseDevice(deviceID);
	}

	public void Connect(uint deviceID, ProtocolId protocolID,
		uint flags, uint baudRate, out uint pChannelID)
	{
		jDll.Connect(deviceID, protocolID, flags, baudRate, out pChannelID);
	}

	public void Disconnect(uint channelID)
	{
		jDll.Disconnect(channelID);
	}

	public void ReadMessages(uint channelID, out PassThruMsg[] msgs,
		ref uint numMsgs, uint timeout)
	{
		PASSTHRU_MSG[] pMsg;
		// numMsgs is the number asked for on entry and the number received on return; the native
		// buffer is sized to the request, so a request of 0 gives an empty result.
		var readList = new PASSTHRU_MSG[numMsgs];
		for (int i = 0; i < numMsgs; i++)
			readList[i] = new PASSTHRU_MSG(-1);
		pMsg = readList;
		try
		{
			jDll.ReadMessages(channelID, pMsg, out numMsgs, timeout);
			return;
		}
		catch (DeviceException2 ex)
		{
			// An empty receive buffer is not an error here; the method returns with whatever count
			// the library reported.
			if (ex.err != J2534Err.ERR_BUFFER_EMPTY)
				throw;
			return;
		}
		finally
		{
			// Runs on success and on the buffer-empty path, converting only the first numMsgs
			// entries into new PassThruMsg objects; a request for 5 that receives 2 returns a
			// 2-element array.
			var outArray = new PassThruMsg[numMsgs];
			msgs = outArray;
			for (int i = 0; i < numMsgs; i++)
				ConvPASSTHRU_MSG(ref outArray[i], pMsg[i]);
		}
	}

	public void StartFilter(uint channelID, FilterDef filterType,
		PassThruMsg maskMsg, PassThruMsg patternMsg, PassThruMsg flowControl, out uint filterID)
	{
		var maskPASSTHRU = new PASSTHRU_MSG(-1);
		ConvPassThruMsg(ref maskPASSTHRU, maskMsg);
		var patternPASSTHRU = new PASSTHRU_MSG(-1);
		ConvPassThruMsg(ref patternPASSTHRU, patternMsg);
		if (flowControl == null)
		{
			jDll.StartFilter(channelID, filterType, maskPASSTHRU,
				patternPASSTHRU, null, out filterID);
			return;
		}
		var flowControlPASSTHRU = new PASSTHRU_MSG(-1);
		ConvPassThruMsg(ref flowControlPASSTHRU, flowControl);
		jDll.StartFilter(channelID, filterType, maskPASSTHRU,
			patternPASSTHRU, flowControlPASSTHRU, out filterID);
	}

	public void Ioctl(uint handle, IoctlId id, ref SConfigList configList)
	{
		long numOfParams = (long)configList.configList.Count;
		ulong configListNumOfParams = (ulong)configList.numOfParams;

		// The count field and the list length must agree, since the native array is sized from the
		// count while the fill loop walks the list.
		if (numOfParams != (long)configListNumOfParams)
		{
			throw new Exception("Invalid SConfigList");
		}
		SCONFIG[] sConfigArray = new SCONFIG[(int)configList.numOfParams];
		SCONFIG_LIST sConfigList = new SCONFIG_LIST();
		sConfigList.NumOfParams = configList.numOfParams;
		SCONFIG[] sConfigArray2 = sConfigArray;
		int num = 0;
		foreach (SConfig config in configList.configList)
		{
			sConfigArray2[num].Parameter = (uint)config.parameter;
			sConfigArray2[num].Value = config.value;
			num += 1;
		}
		// Each entry is written as two 32-bit ints, parameter then value, so entry i starts at
		// byte 8*i; entry 2's value sits at offset 20.
		IntPtr intPtr = Marshal.AllocHGlobal(Marshal.SizeOf(sConfigArray2[0]) * sConfigArray2.Length);

		for (int i = 0; i < sConfigArray2.Length; i++)
		{
			Marshal.WriteInt32(intPtr, sizeof(int) * 2 * i, (int)sConfigArray2[i].Parameter);
			Marshal.WriteInt32(intPtr, sizeof(int) * (2 * i + 1), (int)sConfigArray2[i].Value);
		}
		sConfigList.ConfigPtr = intPtr;
		IntPtr intPtr2 = Marshal.AllocHGlobal(Marshal.SizeOf(sConfigList));
		Marshal.StructureToPtr(sConfigList, intPtr2, true);
		try
		{
			jDll.Ioctl(handle, id, intPtr2, IntPtr.Zero);
			// The header and array are read back and copied into the existing SConfig objects in
			// list order, so values written by the library reach the caller through the ref list.
			sConfigList = (SCONFIG_LIST)Marshal.PtrToStructure(intPtr2, typeof(SCONFIG_LIST));
			for (int j = 0; j < sConfigList.NumOfParams; j++)
			{
				sConfigArray2[j].Parameter = (uint)Marshal.ReadInt32(sConfigList.ConfigPtr, sizeof(int) * 2 * j);
				sConfigArray2[j].Value = (uint)Marshal.ReadInt32(sConfigList.ConfigPtr, sizeof(int) * (2 * j + 1));
			}
			configList.numOfParams = sConfigList.NumOfParams;
			int num5 = 0;
			foreach (SConfig config2 in configList.configList)
			{
				config2.parameter = (ConfigParamId)sConfigArray2[num5].Parameter;
				config2.value = sConfigArray2[num5].Value;
				num5 += 1;
			}
		}
		finally
		{
			Marshal.DestroyStructure(intPtr2, sConfigList.GetType());
			Marshal.DestroyStructure(intPtr, typeof(SCONFIG));
			Marshal.FreeHGlobal(intPtr2);
			Marshal.FreeHGlobal(intPtr);
		}
	}

	private void ConvPassThruMsg(ref PASSTHRU_MSG p_passThurMsg, PassThruMsg passThruMsg)
	{
		p_passThurMsg.ProtocolID = (uint)passThruMsg.protocolId;
		p_passThurMsg.RxStatus = passThruMsg.rxStatus;
		p_passThurMsg.TxFlags = passThruMsg.txFlags;
		p_passThurMsg.Timestamp = passThruMsg.timestamp;

		p_passThurMsg.DataSize = passThruMsg.dataSize;
		p_passThurMsg.ExtraDataIndex = passThruMsg.extraDataIndex;

		Buffer.BlockCopy(passThruMsg.data, 0, p_passThurMsg.Data, 0, (int)passThruMsg.dataSize);
	}

	/// <summary>
	/// Replaces the target slot with a new PassThruMsg sized from DataSize, then copies the header
	/// fields and that many data bytes.
	/// </summary>
	private void ConvPASSTHRU_MSG(ref PassThruMsg passThruMsg, PASSTHRU_MSG p_passThurMsg)
	{
		// Allocate memory
		passThruMsg = new PassThruMsg(p_passThurMsg.DataSize);

		passThruMsg.protocolId = (ProtocolId)p_passThurMsg.ProtocolID;
		passThruMsg.rxStatus = p_passThurMsg.RxStatus;
		passThruMsg.txFlags = p_passThurMsg.TxFlags;
		passThruMsg.timestamp = p_passThurMsg.Timestamp;

		passThruMsg.dataSize = p_passThurMsg.DataSize;
		passThruMsg.extraDataIndex = p_passThurMsg.ExtraDataIndex;

		// Copy data
		Buffer.BlockCopy(p_passThurMsg.Data, 0, passThruMsg.data, 0, (int)p_passThurMsg.DataSize);
	}
}
