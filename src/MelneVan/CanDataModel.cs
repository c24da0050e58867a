using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Runtime.InteropServices;

namespace MelneVan
{
    /// <summary>
    /// CAN Data Logger Model.
    /// </summary>

    public class CanDataModel : INotifyPropertyChanged
    {
        internal Device device = new Device();
        internal CancellationTokenSource cancelSource;
        internal int channelIndex; // Device Number of active device.

        // Log Entry data structure.
        public class LogEntry
        {
            private int time; public int Time { get { return time; } set { time = value; } }
            private string data; public string Data { get { return data; } set { data = value; } }
        }
        private List<CanDataModel.LogEntry> statusLog = new List<CanDataModel.LogEntry>();
        private List<PassThruMsgTxt> canMessages = new List<PassThruMsgTxt>();

        private bool readingEnabled; // Read CAN bus Enabled.

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string p = "") { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(p)); }

        // The on/off button text.
        public bool ReadingEnabled { get { return readingEnabled; } private set { readingEnabled = value; OnPropertyChanged(); } }
        public string ReadingButtonText { get { if (readingEnabled == false) return Lang.BeginRead; else return Lang.EndRead; } }
        public string ConnectButtonText { get { if (isConnected) return Lang.doDisconnect; else return Lang.doConnect; } }

        // Upload trace.
        // Layer for the host application's upload function.
        public bool UploadTrace(string type, string brand, string model, string coment)
        {
            // use reflection to access function from the host.
            var BRADETO = Globals.hh;
            Type MyType = ((Type)Globals.hh).UnderlyingSystemType;
            var UploadTrace = MyType.GetMethod("MelneVan_Upload");

            object[] parameters = new object[] { type, brand, model, coment, CanMsgList, isConnected, this.device.selectedDevice.Name }; //prepare upload params.
            var result = UploadTrace.Invoke(BRADETO, parameters);
            return (bool)result;
        }

        public List<CanDataModel.LogEntry> Status { get { lock (statusLog) return new List<CanDataModel.LogEntry>(statusLog); } }

        public void ClearCanMsgList()
        {
            lock (canMessages) canMessages.Clear();
            OnPropertyChanged("CanMsgCount");
        }

        // Used for upload trace.
        public List<PassThruMsgTxt> CanMsgList { get { lock (canMessages) return new List<PassThruMsgTxt>(canMessages); } }
        public uint CanMsgCount { get { return (uint)canMessages.Count; } }

        // For dlls.
        public bool isConnected { get { if (device == null || device.selectedDevice == null) return false; else return device.selectedDevice.IsConnected; } }
       
        // Add a message to Receieve Monitor list.
        private void AddCanMessage(PassThruMsg p)
        {
            lock (canMessages) canMessages.Add(new PassThruMsgTxt(p));
            OnPropertyChanged("CanMsgCount");
        } 

        // Add a message to Status Monitor list.
        private void AddStatus(string p) { lock (statusLog) statusLog.Add(new CanDataModel.LogEntry() { Time = GetTickStamp(), Data = p }); OnPropertyChanged("Status"); }

        // Receive loop.
        private async Task ReadLoopAsync(CancellationToken p)
        {
            AddStatus(device.LogPrefix + Lang.ReceiveThreadOpen);

            while (!p.IsCancellationRequested)
            {
                try
                {
                    if (device == null) return; // close when closing window.

                    if (device.isConnected)
                    {
                        var connection = device.Connections[channelIndex];
                        uint NumMsgs = 5;
                        var list = connection.ReadMessages(ref NumMsgs, 8);

                        for (int u = 0; u < NumMsgs; u++) // NumMsgs will be set to actual number read.
                        {
                            AddCanMessage(list[u]);
                        }
                    }
                    else
                    {
                        return; // stop if device closed in firmware.
                    }
                }
                catch (DeviceException2 ex)
                {
                    if ((ErrorCode)ex.ErrorCode != ErrorCode.BUFFER_EMPTY)
                    {   // Other errors such as “FAILED” or “DEVICE_NOT_CONNECTED”. or NOT_SUPPORTED (bandwith monitor)
                        AddStatus(device.LogPrefix + Lang.ReceiveMessageError + " - " + ex.ErrorDescription());
                        break; // break so as not to flood log.
                    }
                }
                catch (Exception ex)
                {
                    AddStatus(device.LogPrefix + Lang.ReceiveMessageError + " - " + ex.Message);
                    break; // break so as not to flood log.
                }
            }
            AddStatus(device.LogPrefix + Lang.ReceiveThreadClosed);
        }

        // Start the CAN message Read loop. Manual start.
        public void BeginRead()
        {
            if (readingEnabled == false)
            {
                if (cancelSource == null)
                {
                    cancelSource = new CancellationTokenSource();
                    var token = cancelSource.Token;
                    Task.Factory.StartNew(() => ReadLoopAsync(token));
                }
                ReadingEnabled = true;
                OnPropertyChanged("ReadingButtonText");
            }

        }

        // Stop the CAN message Read loop. called from window close, model dispose, and disconnect button.
        public void StopRead()
        {
            if (readingEnabled == true)
            {
                if (cancelSource != null) { cancelSource.Cancel(); cancelSource = null; }
                ReadingEnabled = false;
                OnPropertyChanged("ReadingButtonText");
            }
        }

        // Auto Start the CAN message Read loop. Called by any change to options.
        public void ReadCanMsg() { if (readingEnabled == false) { if (device.isConnected) { BeginRead(); } } }

        // Format timestamp for Log.
        private int GetTickStamp() => Environment.TickCount & Int32.MaxValue;

        public string TimeStamp()
        {
            lock (canMessages) return canMessages[canMessages.Count - 1].Timestamp.ToString();
        }

        public string DateNow()
        {
            return System.DateTime.Now.ToString("yyyy/MM/dd");
        }

        // Save the trace as CSV, a line a message. The path may hold folders.
        public void SaveCanTrace(string path)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)));
            System.IO.File.WriteAllLines(path, CanMsgList.Select(m => m.Timestamp + "," + m.Data));
        }

        public List<J2534Dll> Dlls => device.Devices; // List of dlls. 

        // use the Dll.
        internal void AddDll(J2534Dll p) { channelIndex = Dlls.IndexOf(p); device.selectedDevice = p; } //set which dll will be used. called from DataGrid.

        // Connect to the firmware with the selected dll.
        public int Connect()
        {
            try
            {
                int flags = 0;
                int baud = (int)GetBitRate(Globals.an.gv.jp.Protocol);

                // Using J2534-2 or -3.
                if (device.selectedDevice.FunctionLibrary.Harness == "MongoosePro_II")
                {
                    flags = (int)device.Connections[channelIndex].Prompt;

                    if (Globals.an.gv.jp.Protocol == ProtocolId.CAN)
                    {   // OEM LAN.
                        flags = (int)ConnectFlag.NONE;
                    }
                    if (Globals.an.gv.jp.Protocol == ProtocolId.CAN_PS)
                    {   //Pass-Mode LAN.
                        flags = (int)ConnectFlag.NONE;
                    }
                    if (Globals.an.gv.jp.Protocol == ProtocolId.SW_CAN_PS)
                    {   //Pass-Mode MS.
                        flags = (int)ConnectFlag.NONE;
                    }
                }

                device.selectedDevice.Connect((int)Globals.an.gv.jp.Protocol, baud, flags);

                //Setup filters if there is any. As an example CAN id 7E8.
                uint filterId = default(uint);
                IntPtr pMaskMsg;
                IntPtr pPatternMsg;
                IntPtr pFlowControlMsg;

                bool v3_0 = device.selectedDevice.FunctionLibrary.InterfaceVersion.StartsWith("0304");

                pMaskMsg = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PassThruMsg))); // Marshal Mallocs don't keep track of what memory they point to, so just create and leak 3 to weave through other function calls.

                if (v3_0)
                {
                    J2534DotNet.V0404.PassThruMsg pPatternMsg_v4;
                    J2534DotNet.V0404.PassThruMsg pFlowControlMsg_v4;
                    pPatternMsg_v4 = new J2534DotNet.V0404.PassThruMsg(0, J2534DotNet.V0404.RxStatus.ISO15765_FIRST_FRAME, J2534DotNet.V0404.TxFlag.NONE, J2534DotNet.V0404.ProtocolID.SW_ISO15765_PS, 0x0);
                    pPatternMsg_v4.Data[0] = 0x07;
                    pPatternMsg_v4.Data[1] = 0xE8;
                    pFlowControlMsg_v4 = new J2534DotNet.V0404.PassThruMsg(0, J2534DotNet.V0404.RxStatus.ISO15765_FIRST_FRAME, J2534DotNet.V0404.TxFlag.NONE, J2534DotNet.V0404.ProtocolID.SW_ISO15765_PS, 0x0);
                    pFlowControlMsg_v4.Data[0] = 0x07;
                    pFlowControlMsg_v4.Data[1] = 0xE0;

                    pPatternMsg = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(J2534DotNet.V0404.PassThruMsg)));
                    pFlowControlMsg = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(J2534DotNet.V0404.PassThruMsg)));

                    Marshal.StructureToPtr(pPatternMsg_v4, pPatternMsg, false);
                    Marshal.StructureToPtr(pFlowControlMsg_v4, pFlowControlMsg, false);
                    Marshal.StructureToPtr(new J2534DotNet.V0404.PassThruMsg(0, J2534DotNet.V0404.RxStatus.ISO15765_FIRST_FRAME, J2534DotNet.V0404.TxFlag.NONE, J2534DotNet.V0404.ProtocolID.SW_ISO15765_PS, 0x0), pMaskMsg, false);
                }
                else
                {
                    PassThruMsg pPatternMsg_v22;
                    PassThruMsg pFlowControlMsg_v22;
                    pPatternMsg_v22 = new PassThruMsg(ProtocolId.SW_ISO15765_PS, RxFlag.ISO15765_FIRST_FRAME, 0x0);
                    pPatternMsg_v22.Data[0] = 0x07;
                    pPatternMsg_v22.Data[1] = 0xE8;
                    pFlowControlMsg_v22 = new PassThruMsg(ProtocolId.SW_ISO15765_PS, RxFlag.ISO15765_FIRST_FRAME, 0x0);
                    pFlowControlMsg_v22.Data[0] = 0x07;
                    pFlowControlMsg_v22.Data[1] = 0xE0;

                    pPatternMsg = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PassThruMsg)));
                    pFlowControlMsg = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PassThruMsg)));

                    Marshal.StructureToPtr(pPatternMsg_v22, pPatternMsg, false);
                    Marshal.StructureToPtr(pFlowControlMsg_v22, pFlowControlMsg, false);
                    Marshal.StructureToPtr(new PassThruMsg(ProtocolId.SW_ISO15765_PS, RxFlag.ISO15765_FIRST_FRAME, 0x0), pMaskMsg, false);
                }

                //Start setup filter to IDs.
                device.selectedDevice.StartMsgFilter(Filter.PASS_FILTER, pMaskMsg, pPatternMsg, pFlowControlMsg, ref filterId);

                int n = 0; // Return value to destination DLL, n=0 is no error.

                if (n == 0)
                {   //Start read sub-process, It's manual start. Not by default.

                    // Report to Log.
                    StringBuilder baudrate = new StringBuilder();
                    if ((int)device.Connections[channelIndex].SSPA.Protocol > 0) // SPS and Bitrate.
                        baudrate.Append(" - " + device.Connections[channelIndex].SSPA.Protocol + " - " + device.Connections[channelIndex].SSPA.BitRate + " kbps" + " - " + device.Connections[channelIndex].SSPA.Port);
                    else
                        baudrate.Append("");

                    AddStatus(device.LogPrefix + Lang.ConnectedTo + " " + device.selectedDevice.Name + baudrate);
                }

                return n;
            }
            catch (DeviceException2 ex)
            {
                AddStatus(device.LogPrefix + " - " + ex.ErrorDescription());
                return 1; // Return 1, causing app to throw an Exception. (declared device as connected, but failed)
            }
            catch (Exception ex)
            {
                AddStatus(" - " + ex.Message);
                return 1; // Return 1, causing app to throw an Exception. (declared device as connected, but failed)
            }

        }

        // Close and disconnect.
        internal void Reset()
        {
            try
            {
                device.selectedDevice.DisconnectDevice(); // disconnect back to 'Connect and Select a device'
            }
            catch (DeviceException2 ex)
            {
                AddStatus(device.LogPrefix + Lang.NotDisconnected + " - " + ex.ErrorDescription());
            }
            catch (Exception ex)
            {
                AddStatus(Lang.NotDisconnected + " - " + ex.Message);
            }
            {
                if (device.isConnected == false)
                {   // disconnect back to 'Connect and Select a device'
                    OnPropertyChanged("ConnectButtonText");
                    return;
                }
                else
                {   //Did not disconnect, do a forced disconnect/recovery.
                    device.selectedDevice.Dispose();
                    device.Connections[channelIndex] = null; // release device handle.

                    var device1 = device.ChooseDevice(channelIndex); // Then reload the selected device.
                    device1.InitializeLibrary(); // It's the same dll as was first used, now re-inited.

                    AddStatus(device.LogPrefix + Lang.DeviceDisconnected + " (Forced!)");
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ConnectButtonText"));

                    return;
                }
            }

        }

        // Stop reading and close the device.
        public void CloseDevice()
        {
            StopRead();
            Reset();
        }

        // Disconnect all Connections like.
        internal void Initialize()
        {
            try
            {
                if (device != null)
                {
                    if (device.isConnected)
                    {
                        device.DisconnectDevice();
                        AddStatus(device.LogPrefix + Lang.ShutingDown);
                    }
                }
            }
            catch (DeviceException2 ex)
            {   //do not log forget it.
                device.LogException(ex);
            }
            catch (Exception ex)
            {
                AddStatus(Lang.ShutingDown + " - " + ex.Message);
            }
        }

        // The protocol's bit rate.
        internal static uint GetBitRate(ProtocolId p)
        {
            switch (p)
            {
                case ProtocolId.J1850VPW: return 93000; case ProtocolId.J1850PWM: return 41600;
                case ProtocolId.ISO9141: return 10400; case ProtocolId.ISO14230: return 10400;
                case ProtocolId.CAN: return 500000; case ProtocolId.CAN_PS: return 500000;
                case ProtocolId.ISO15765: return 500000; case ProtocolId.ISO15765_PS: return 500000;
                case ProtocolId.SW_CAN: return 33000; case ProtocolId.SW_CAN_PS: return 33000;
                case ProtocolId.SW_ISO15765_PS: return 33000; case ProtocolId.GM_UART_PS: return 8192;
                case ProtocolId.ANALOG_IN: return 8192;
                default: return 500000;
            }
        }

    }

    public class BooleanNotConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(bool)value;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(bool)value;
    }
}
