/*
 * Finds the J2534 DLLs listed under the registry's PassThruSupport.04.04 key and wraps each in a
 * J2534Dll that opens, connects and closes it. Setting selectedDevice loads the DLL, which also
 * replaces the channel held on Device. So it must come before J2534Dll.Connect, which uses that
 * channel. Connect stores its Connection in the Connections slot at the DLL's index in Devices,
 * and DisconnectDevice undoes Open and Connect with the ids Connect kept.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using MelneVan;

// The J2534 DLLs installed on the machine, the one in use and its connections.
internal class Device
{
	public List<J2534Dll> Devices = new List<J2534Dll>();
	public Connection[] Connections;
	public J2534Channel channel;
	public string LogPrefix = "J2534: ";
	private J2534Dll selected;

	public Device()
	{
		// Each installed J2534 DLL has a key here (SAE J2534-1).
		using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PassThruSupport.04.04"))
		{
			if (key != null)
				foreach (string name in key.GetSubKeyNames())
					using (var dll = key.OpenSubKey(name))
						Devices.Add(new J2534Dll(this, (string)dll.GetValue("Name"), (string)dll.GetValue("FunctionLibrary")));
		}
		// One slot per listed DLL, empty until that DLL's Connect fills it; a missing registry key
		// leaves both Devices and Connections empty.
		Connections = new Connection[Devices.Count];
	}

	// Choosing a DLL loads it.
	public J2534Dll selectedDevice
	{
		get { return selected; }
		// InitializeLibrary replaces device.channel, so every J2534Dll of this Device then shares
		// the channel of the DLL loaded last.
		set { selected = value; selected.InitializeLibrary(); }
	}

	public bool isConnected { get { return selected != null && selected.IsConnected; } }

	public J2534Dll ChooseDevice(int index)
	{
		// Assigns the field, not selectedDevice, so the DLL is not loaded here.
		return selected = Devices[index];
	}

	public void DisconnectDevice()
	{
		selected.DisconnectDevice();
	}

	public void LogException(DeviceException2 ex)
	{
		Trace.WriteLine(LogPrefix + ex.ErrorDescription());
	}
}

// A J2534 DLL's path and what the loaded DLL tells of itself.
internal class FunctionLibrary
{
	public string Path;
	public string Harness;
	public string InterfaceVersion;
}

// One installed J2534 DLL.
public class J2534Dll
{
	private Device device;
	private J2534Library library;
	private uint deviceId;
	private uint channelId;

	public string Name { get; private set; }
	internal FunctionLibrary FunctionLibrary { get; private set; }
	public bool IsConnected { get; private set; }

	internal J2534Dll(Device device, string name, string path)
	{
		this.device = device;
		Name = name;
		FunctionLibrary = new FunctionLibrary { Path = path };
	}

	internal void InitializeLibrary()
	{
		library = new J2534Library(FunctionLibrary.Path);
		device.channel = new J2534Channel(library);
		uint deviceCount;
		library.ReadVersion(out FunctionLibrary.InterfaceVersion, out deviceCount, out FunctionLibrary.Harness);
	}

	internal void Connect(int protocolId, int baudRate, int flags)
	{
		var protocol = (ProtocolId)protocolId;
		device.channel.Open(out deviceId);
		device.channel.Connect(deviceId, protocol, (uint)flags, (uint)baudRate, out channelId);

		var connection = new Connection(device, channelId, protocol, (uint)flags, (uint)baudRate, Name);
		connection.Prompt = (ConnectFlag)flags;
		// Ids from 0x8000 up are the J2534-2 ones; for SW_CAN_PS at 33000 baud, BitRate becomes 33
		// and Port the J1962_PINS value that GET_CONFIG returned.
		if (protocolId >= 0x8000)
		{	// Pin-switched (J2534-2): the protocol, its bit rate and the pins it is on.
			connection.configList.configList.Add(new SConfig { parameter = ConfigParamId.J1962_PINS });
			connection.configList.numOfParams = 1;
			device.channel.Ioctl(channelId, IoctlId.GET_CONFIG, ref connection.configList);
			connection.SSPA = new SSPA { Protocol = protocol, BitRate = (uint)baudRate / 1000, Port = connection.configList.configList[0].value };
		}
		// IndexOf finds this J2534Dll in Devices; one not listed there gives -1 and the store
		// throws.
		device.Connections[device.Devices.IndexOf(this)] = connection;
		IsConnected = true;
	}

	// The messages are in PASSTHRU_MSG's layout.
	internal uint StartMsgFilter(Filter filter, IntPtr pMaskMsg, IntPtr pPatternMsg, IntPtr pFlowControlMsg, ref uint filterId)
	{
		PassThruMsg Read(IntPtr p) { var msg = new PassThruMsg(0); Marshal.PtrToStructure(p, msg); return msg; }

		device.channel.StartFilter(channelId, (FilterDef)filter, Read(pMaskMsg), Read(pPatternMsg), Read(pFlowControlMsg), out filterId);
		return filterId;
	}

	internal void DisconnectDevice()
	{
		// Channel first, then device, with the ids Connect kept.
		device.channel.Disconnect(channelId);
		device.channel.Close(deviceId);
		IsConnected = false;
	}

	internal void Dispose()
	{
		// Only unloads the library here; DisconnectDevice is not called.
		library.Unload();
		IsConnected = false;
	}
}
