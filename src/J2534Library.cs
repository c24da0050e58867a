/*
 * Loads a J2534 pass-thru DLL at runtime and calls its exports through typed stdcall delegates.
 * The constructor loads the module and resolves each export by name; an export the DLL lacks
 * leaves its delegate null instead of failing. Every call into a pass-thru export is made while
 * holding one static mutex, so calls from all instances and threads are serialised. Most wrappers
 * then release the lock and, on a status other than STATUS_NOERROR, fetch the library's last-error
 * text and throw DeviceException2 with the code and text; ReadMessages lets ERR_TIMEOUT through.
 */
using System;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using MelneVan;

internal class J2534Library
{
	readonly string dllName;
	IntPtr dllHandle;
	/// <summary>
	/// Shared by all instances; held only for the duration of each native call.
	/// </summary>
	private static Mutex jmutex = new Mutex();
	/// <summary>
	/// Static flag: while true, ReadMessages returns a count of zero without touching the library
	/// or the lock.
	/// </summary>
	private static bool isClosing;

	/// <summary>
	/// One delegate per export, assigned in loadLibrary from the loaded module; any export the DLL
	/// does not provide stays null.
	/// </summary>
	private OpenDelegate passThruOpen;
	private CloseDelegate passThruClose;
	private ConnectDelegate passThruConnect;
	private DisconnectDelegate passThruDisconnect;
	private ReadMsgsDelegate passThruReadMsgs;
	private WriteMsgsDelegate passThruWriteMsgs;
	private StartPeriodicMsgDelegate passThruStartPeriodicMsg;
	private StopPeriodicMsgDelegate passThruStopPeriodicMsg;
	private StartFilterWithFlowControlDelegate passThruStartMsgFilterWithFlowControl;
	private StartFilterDelegate passThruStartMsgFilter;
	private StopFilterDelegate passThruStopMsgFilter;
	private SetProgrammingVoltageDelegate passThruSetProgrammingVoltage;
	private ReadVersionDelegate passThruReadVersion;
	private LastErrorDelegate passThruGetLastError;
	private IoctlDelegate passThruIoctl;
	private GetNextCarDAQDelegate passThruGetNextCarDAQ;
	private GetVersionDelegate passThruGetVersion;

	/// <summary>
	/// Win32 loader functions used to load the DLL, look up exports by name and release it.
	/// </summary>
	[DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
	private static extern IntPtr LoadLibrary(string lpFileName);

	[DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
	private static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool FreeLibrary(IntPtr hModule);

	/// <summary>
	/// Throws DllNotFoundException with the DLL name when LoadLibrary gives a null handle; a DLL
	/// that loads but lacks exports still constructs.
	/// </summary>
	public J2534Library(string _dllName)
	{
		dllName = _dllName;
		if (!loadLibrary(dllName))
			throw new DllNotFoundException(dllName);
	}

	/// <summary>
	/// Releases the module handle; delegates resolved from it must not be called after this.
	/// </summary>
	public void Unload()
	{
		FreeLibrary(dllHandle);
	}

	/// <summary>
	/// Returns null for a missing export rather than throwing, so loadLibrary can resolve every
	/// name in one pass regardless of what exists.
	/// </summary>
	private static Delegate GetDelegate(IntPtr handle, string functionName, Type delegateType)
	{
		IntPtr address = GetProcAddress(handle, functionName);
		if (address == IntPtr.Zero)
			return null;
		return Marshal.GetDelegateForFunctionPointer(address, delegateType);
	}

	private bool loadLibrary(string _dllName)
	{
		dllHandle = LoadLibrary(_dllName);
		if (dllHandle == IntPtr.Zero)
			return false;

		passThruOpen = (OpenDelegate)GetDelegate(dllHandle, "PassThruOpen", typeof(OpenDelegate));
		passThruClose = (CloseDelegate)GetDelegate(dllHandle, "PassThruClose", typeof(CloseDelegate));
		passThruConnect = (ConnectDelegate)GetDelegate(dllHandle, "PassThruConnect", typeof(ConnectDelegate));
		passThruDisconnect = (DisconnectDelegate)GetDelegate(dllHandle, "PassThruDisconnect", typeof(DisconnectDelegate));
		passThruReadMsgs = (ReadMsgsDelegate)GetDelegate(dllHandle, "PassThruReadMsgs", typeof(ReadMsgsDelegate));
		passThruWriteMsgs = (WriteMsgsDelegate)GetDelegate(dllHandle, "PassThruWriteMsgs", typeof(WriteMsgsDelegate));
		passThruStartPeriodicMsg = (StartPeriodicMsgDelegate)GetDelegate(dllHandle, "PassThruStartPeriodicMsg", typeof(StartPeriodicMsgDelegate));
		passThruStopPeriodicMsg = (StopPeriodicMsgDelegate)GetDelegate(dllHandle, "PassThruStopPeriodicMsg", typeof(StopPeriodicMsgDelegate));
		// Both filter delegates bind the same PassThruStartMsgFilter export; they differ only in
		// marshalling the flow-control argument as a message reference or as a raw pointer, which
		// lets StartFilter pass IntPtr.Zero when there is none.
		passThruStartMsgFilterWithFlowControl = (StartFilterWithFlowControlDelegate)GetDelegate(dllHandle, "PassThruStartMsgFilter", typeof(StartFilterWithFlowControlDelegate));
		passThruStartMsgFilter = (StartFilterDelegate)GetDelegate(dllHandle, "PassThruStartMsgFilter", typeof(StartFilterDelegate));
		passThruStopMsgFilter = (StopFilterDelegate)GetDelegate(dllHandle, "PassThruStopMsgFilter", typeof(StopFilterDelegate));
		passThruSetProgrammingVoltage = (SetProgrammingVoltageDelegate)GetDelegate(dllHandle, "PassThruSetProgrammingVoltage", typeof(SetProgrammingVoltageDelegate));
		passThruReadVersion = (ReadVersionDelegate)GetDelegate(dllHandle, "PassThruReadVersion", typeof(ReadVersionDelegate));
		passThruGetLastError = (LastErrorDelegate)GetDelegate(dllHandle, "PassThruGetLastError", typeof(LastErrorDelegate));
		passThruIoctl = (IoctlDelegate)GetDelegate(dllHandle, "PassThruIoctl", typeof(IoctlDelegate));
		passThruGetNextCarDAQ = (GetNextCarDAQDelegate)GetDelegate(dllHandle, "PassThruGetNextCarDAQ", typeof(GetNextCarDAQDelegate));
		passThruGetVersion = (GetVersionDelegate)GetDelegate(dllHandle, "PassThruGetVersion", typeof(GetVersionDelegate));

		return true;
	}

	public void OpenDevice(IntPtr buffer, out uint pDeviceID)
	{
		jmutex.WaitOne();
		// The lock covers only the native call; error handling runs after release, and
		// GetLastError takes the lock itself to read the description into a StringBuilder with
		// capacity 80.
		int err = passThruOpen(buffer, out pDeviceID);
		jmutex.ReleaseMutex();
		if (err != (int)J2534Err.STATUS_NOERROR)
		{
			var errMsg = new StringBuilder(80);
			GetLastError(errMsg);
			throw new DeviceException2((J2534Err)err, errMsg);
		}
	}

	public void CloseDevice(uint deviceID)
	{
		jmutex.WaitOne();
		int err = passThruClose(deviceID);
		jmutex.ReleaseMutex();
		if (err != (int)J2534Err.STATUS_NOERROR)
		{
			var errMsg = new StringBuilder(80);
			GetLastError(errMsg);
			throw new DeviceException2((J2534Err)err, errMsg);
		}
	}

	public void Connect(uint deviceID, ProtocolId protocolID, uint flags, uint baudRate, out uint pChannelID)
	{
		jmutex.WaitOne();
		int err = passThruConnect(deviceID, (uint)protocolID, flags, baudRate, out pChannelID);
		jmutex.ReleaseMutex();
		if (err != (int)J2534Err.STATUS_NOERROR)
		{
			var errMsg = new StringBuilder(80);
			GetLastError(errMsg);
			throw new DeviceException2((J2534Err)err, errMsg);
		}
	}

	public void Disconnect(uint channelID)
	{
		jmutex.WaitOne();
		int err = passThruDisconnect(channelID);
		jmutex.ReleaseMutex();
		if (err != (int)J2534Err.STATUS_NOERROR)
		{
			var errMsg = new StringBuilder(80);
			GetLastError(errMsg);
			throw new DeviceException2((J2534Err)err, errMsg);
		}
	}

	public void ReadMessages(uint channelID, PASSTHRU_MSG[] msgs, out uint numMsgs, uint timeout)
	{
		// Checked before the lock is taken, so a read during shutdown returns at once.
		if (isClosing == true)
		{
			numMsgs = 0;
			return;
		}
		jmutex.WaitOne();
		int err = passThruReadMsgs(channelID, msgs, out numMsgs, timeout);
		jmutex.ReleaseMutex();
		if (err != (int)J2534Err.STATUS_NOERROR)
		{
			if (err == (int)J2534Err.ERR_TIMEOUT)
				return; // fewer messages than asked for came in the timeout: numMsgs holds them.
			var errMsg = new StringBuilder(80);
			GetLastError(errMsg);
			throw new DeviceException2((J2534Err)err, errMsg);
		}
	}

	public void StartFilter(uint channelID, FilterDef filterType,
		PASSTHRU_MSG maskMsg, PASSTHRU_MSG patternMsg, PASSTHRU_MSG? flowControl, out uint filterID)
	{
		int err;
		// flowControl is a nullable struct: null picks the binding that passes a zero pointer;
		// otherwise its value is copied to a local so it can be passed by ref.
		if (flowControl == null)
		{
			jmutex.WaitOne();
			err = passThruStartMsgFilter(channelID, (uint)filterType, ref maskMsg, ref patternMsg, IntPtr.Zero, out filterID);
			jmutex.ReleaseMutex();
		}
		else
		{
			PASSTHRU_MSG fcMsg = flowControl.Value;
			jmutex.WaitOne();
			err = passThruStartMsgFilterWithFlowControl(channelID, (uint)filterType, ref maskMsg, ref patternMsg, ref fcMsg, out filterID);
			jmutex.ReleaseMutex();
		}
		if (err != (int)J2534Err.STATUS_NOERROR)
		{
			var errMsg = new StringBuilder(80);
			GetLastError(errMsg);
			throw new DeviceException2((J2534Err)err, errMsg);
		}
	}

	/// <summary>
	/// Fills the caller's buffer; the status the export returns is ignored.
	/// </summary>
	public void GetLastError(StringBuilder errorDescription)
	{
		jmutex.WaitOne();
		passThruGetLastError(errorDescription);
		jmutex.ReleaseMutex();
	}

	/// <summary>
	/// Passes both pointers through unchanged; the caller allocates, owns and frees the input and
	/// output blocks.
	/// </summary>
	public void Ioctl(uint handle, IoctlId id, IntPtr pInput, IntPtr pOutput)
	{
		jmutex.WaitOne();
		int err = passThruIoctl(handle, (uint)id, pInput, pOutput);
		jmutex.ReleaseMutex();
		if (err != (int)J2534Err.STATUS_NOERROR)
		{
			var errMsg = new StringBuilder(80);
			GetLastError(errMsg);
			throw new DeviceException2((J2534Err)err, errMsg);
		}
	}

	/// <summary>
	/// Does not use the ReadVersion delegate: it calls the export whose delegate takes two pointer
	/// slots and a device count, and reads two ANSI strings from them.
	/// </summary>
	public void ReadVersion(out string firmwareVersion, out uint deviceCount, out string pNameBuf)
	{
		int verBuf = 0;
		int pntBuf = 0;
		// Allocate memory
		IntPtr verPtr = Marshal.AllocHGlobal(Marshal.SizeOf(verBuf));
		// Each 4-byte block is zeroed and its address passed by ref; the native call may replace
		// either pointer, so the original addresses are kept here and in nameAlloc for freeing.
		IntPtr verAlloc = verPtr;
		Marshal.StructureToPtr(verBuf, verPtr, true);

		IntPtr pName = Marshal.AllocHGlobal(Marshal.SizeOf(pntBuf));
		IntPtr nameAlloc = pName;
		Marshal.StructureToPtr(pntBuf, pName, true);

		jmutex.WaitOne();
		int err = passThruGetNextCarDAQ(ref verPtr, out deviceCount, ref pName);
		jmutex.ReleaseMutex();
		// On failure both original blocks are freed before the error text is fetched and thrown.
		if (err != (int)J2534Err.STATUS_NOERROR)
		{
			Marshal.FreeHGlobal(verAlloc);
			Marshal.FreeHGlobal(nameAlloc);
			var errMsg = new StringBuilder(80);
			GetLastError(errMsg);
			throw new DeviceException2((J2534Err)err, errMsg);
		}
		// Strings are read from whatever addresses the call left in verPtr and pName, and only
		// then are the original blocks freed.
		firmwareVersion = Marshal.PtrToStringAnsi(verPtr);
		pNameBuf = Marshal.PtrToStringAnsi(pName);
		Marshal.FreeHGlobal(verAlloc);
		Marshal.FreeHGlobal(nameAlloc);
	}

	/// <summary>
	/// All exports are declared stdcall and return a status int, which the wrappers compare with
	/// STATUS_NOERROR.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate int OpenDelegate(IntPtr pvName, out uint pDeviceID);
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate int CloseDelegate(uint deviceID);
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate int ConnectDelegate(uint deviceID, uint protocolId, uint flags, uint baud, out uint pChannelID);
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate int DisconnectDelegate(uint channelID);
	/// <summary>
	/// [In, Out] makes the marshaller copy the array to native memory and back, so messages written
	/// by the library land in the caller's managed array.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate int ReadMsgsDelegate(uint channelId, [In, Out] PASSTHRU_MSG[] pMsg, out uint pNumMsgs, uint timeout);
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate int WriteMsgsDelegate(uint channelId, [In] PASSTHRU_MSG[] pMsg, ref uint pNumMsgs, uint timeout);
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate int StartPeriodicMsgDelegate(uint channelId, [In] ref PASSTHRU_MSG pMsg, out uint pMsgId, uint timeInterval);
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate int StopPeriodicMsgDelegate(uint channelId, uint msgId);
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate int StartFilterWithFlowControlDelegate(uint channelId,
		uint filterType,
		[In] ref PASSTHRU_MSG maskMsg,
		[In] ref PASSTHRU_MSG patternMsg,
		[In] ref PASSTHRU_MSG flowControl,
		out uint filterId
	);
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate int StartFilterDelegate(uint channelId,
		uint filterType,
		[In] ref PASSTHRU_MSG maskMsg,
		[In] ref PASSTHRU_MSG patternMsg,
		[In] IntPtr flowControl,
		out uint filterId
	);
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate int StopFilterDelegate(uint channelId, uint filterId);
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate int SetProgrammingVoltageDelegate(uint deviceID, uint pinNum, uint voltage);
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate int ReadVersionDelegate(uint deviceID, StringBuilder firmwareVersion, StringBuilder dllVersion, StringBuilder apiVersion);
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate int LastErrorDelegate(StringBuilder errorDescription);
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate int IoctlDelegate(uint handle,
		uint ioctlId, IntPtr input, IntPtr output);
	/// <summary>
	/// Both pointers are passed by ref so the native side can return different addresses in them.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate int GetNextCarDAQDelegate([In, Out] ref IntPtr buffer, out uint deviceCount, [In, Out] ref IntPtr pNameBuf);
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate int GetVersionDelegate(IntPtr firmwareVersion, IntPtr dllVersion, IntPtr apiVersion);
}
