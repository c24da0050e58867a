/*
 * Runs CanDataModel against the J2534 DLL listed in the registry, whose received frames come from
 * the file named by the J2534_FRAMES variable. Connected writes that file, connects the first
 * listed DLL and checks that Connect returned 0. Read also starts reading, waits until every frame
 * is in and stops. Until polls a condition, and Dispose undoes what a test changed: it closes a
 * connected model, resets the shared protocol and J2534_VERSION, and deletes the test's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MelneVan;
using Xunit;

// The J2534 stand-in is one device for the whole process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The model as the program joins it: the registry's DLL list, the J2534 DLL, its device (stubs/).
public class CanDataModelTests : IDisposable
{
	/// <summary>
	/// xUnit builds a new instance per test, so each test gets its own folder.
	/// </summary>
	readonly string folder = Path.Combine(Path.GetTempPath(), "MelneVan.Tests", Guid.NewGuid().ToString());
	CanDataModel model;

	public void Dispose()
	{
		if (model != null && model.isConnected)
			model.CloseDevice();
		// The protocol is a process-wide static, so a test that changes it would otherwise change
		// the next test's connection.
		Globals.an.gv.jp.Protocol = ProtocolId.CAN;
		Environment.SetEnvironmentVariable("J2534_VERSION", null);
		if (Directory.Exists(folder))
			Directory.Delete(folder, true);
	}

	// The first listed DLL, connected, its device receiving these frames.
	void Connected(params string[] frames)
	{
		Directory.CreateDirectory(folder);
		string path = Path.Combine(folder, "frames.txt");
		File.WriteAllLines(path, frames);
		Environment.SetEnvironmentVariable("J2534_FRAMES", path);
		model = new CanDataModel();
		model.AddDll(model.Dlls[0]);
		Assert.Equal(0, model.Connect());
	}

	// Connected, reads until the frames are in, then stops reading.
	void Read(params string[] frames)
	{
		Connected(frames);
		model.ReadCanMsg();
		Assert.Equal(Lang.EndRead, model.ReadingButtonText);
		Until(() => model.CanMsgCount == frames.Length);
		model.StopRead();
		// Waiting for the receive thread's closing entry means nothing is still being added when
		// the test asserts.
		Until(() => Logged(Lang.ReceiveThreadClosed));
	}

	static void Until(Func<bool> condition)
	{
		// At most 500 tries 10 ms apart, about five seconds; the last check is asserted, so a
		// timeout fails the test.
		for (int i = 0; i < 500 && !condition(); i++)
			Thread.Sleep(10);
		Assert.True(condition());
	}

	bool Logged(string text)
	{
		// Searches a copy, as the receive thread writes to the status log too.
		return model.Status.ToArray().Any(e => e.Data.Contains(text));
	}

	[Fact]
	public void ListsTheInstalledDlls()
	{
		Assert.Equal(new[] { "J2534 stand-in" }, new CanDataModel().Dlls.Select(d => d.Name));
	}

	[Fact]
	public void ConnectsWithTheChosenDll()
	{
		Connected();
		Assert.True(model.isConnected);
		Assert.Equal(Lang.doDisconnect, model.ConnectButtonText);
		Assert.Equal("J2534: connected to J2534 stand-in", model.Status.Single().Data);
	}

	[Fact]
	public void ReadsTheMessagesUntilStopped()
	{
		string[] frames = { "00 00 07 E8 03 41 0C 1A", "00 00 07 E8 03 41 0D 32", "00 00 07 E0 02 01 0C",
			"00 00 07 E8 02 41 00", "00 00 07 E8 01", "00 00 07 E0 02 09 02", "00 00 07 E8 10 14 49 02 01 31 47 31" };
		Read(frames);
		Assert.Equal(Lang.BeginRead, model.ReadingButtonText);
		Assert.Equal(frames, model.CanMsgList.Select(m => m.Data));
		var timestamps = model.CanMsgList.Select(m => m.Timestamp).ToList();
		// Sorting and then removing duplicates gives the same list only if the timestamps strictly
		// increase; for example, 5, 7, 7 fails.
		Assert.Equal(timestamps.OrderBy(t => t).Distinct(), timestamps);
		Assert.True(Logged(Lang.ReceiveThreadOpen));
	}

	[Fact]
	public void StopsReadingWhenTheDeviceFails()
	{
		Connected();
		// With the channel gone, the next read fails, and exactly one ReceiveMessageError entry
		// must appear before the thread closes.
		model.device.channel.Disconnect(model.device.Connections[0].deviceId); // closed behind the model's back
		model.ReadCanMsg();
		Until(() => Logged(Lang.ReceiveThreadClosed));
		Assert.Single(model.Status, e => e.Data.Contains(Lang.ReceiveMessageError));
	}

	[Fact]
	public void ClearsTheMessageList()
	{
		Read("00 00 07 E8 01");
		model.ClearCanMsgList();
		Assert.Equal(0u, model.CanMsgCount);
	}

	[Fact]
	public void GivesTheLastTimestamp()
	{
		Read("00 00 07 E8 01", "00 00 07 E8 02");
		Assert.Equal(model.CanMsgList[1].Timestamp.ToString(), model.TimeStamp());
	}

	[Fact]
	public void SavesTheTraceAsCsvInNewFolders()
	{
		Read("00 00 07 E8 01", "00 00 07 E8 02");
		string path = Path.Combine(folder, model.DateNow() + ".csv");
		model.SaveCanTrace(path);
		// One line per message, timestamp then data text, with no header.
		Assert.Equal(new[] { model.CanMsgList[0].Timestamp + ",00 00 07 E8 01", model.CanMsgList[1].Timestamp + ",00 00 07 E8 02" },
			File.ReadAllLines(path));
	}

	[Fact]
	public void SavesTheTraceWhileReading()
	{
		// Each frame carries the counter as two hex bytes: i = 300 gives 300 >> 8 = 1 and 300 &
		// 0xFF = 0x2C, so the frame ends 01 2C.
		string[] frames = Enumerable.Range(0, 20000).Select(i => "00 00 07 E8 02 " + (i >> 8).ToString("X2") + " " + (i & 0xFF).ToString("X2")).ToArray();
		Connected(frames);
		model.ReadCanMsg();
		string path = Path.Combine(folder, "trace.csv");
		// Saves repeatedly while messages are still being added, then once more after all 20000
		// are in.
		Until(() => { model.SaveCanTrace(path); return model.CanMsgCount == frames.Length; });
		model.SaveCanTrace(path);
		Assert.Equal(frames.Length, File.ReadAllLines(path).Length);
	}

	public static class RecordingHost
	{
		public static object[] Received;

		public static bool MelneVan_Upload(string type, string brand, string model, string comment, List<PassThruMsgTxt> messages, bool connected, string dll)
		{
			Received = new object[] { type, brand, model, comment, messages, connected, dll };
			return true;
		}
	}

	[Fact]
	public void UploadsThroughTheHost()
	{
		Read("00 00 07 E8 01");
		// UploadTrace calls MelneVan_Upload on whichever type Globals.hh holds; this one records
		// its arguments.
		Globals.hh = typeof(RecordingHost);
		Assert.True(model.UploadTrace("OEM LAN", "Toyota", "Camry", "idle"));
		Assert.Equal(new object[] { "OEM LAN", "Toyota", "Camry", "idle", model.CanMsgList, true, "J2534 stand-in" }, RecordingHost.Received);
	}

	[Fact]
	public void ClosesTheDevice()
	{
		Connected();
		model.BeginRead();
		model.CloseDevice();
		Assert.False(model.ReadingEnabled);
		Assert.False(model.isConnected);
		Assert.Equal(Lang.doConnect, model.ConnectButtonText);
		Assert.False(Logged(Lang.NotDisconnected));
	}

	[Fact]
	public void ShutsDown()
	{
		Connected();
		model.Initialize();
		Assert.False(model.isConnected);
		Assert.True(Logged(Lang.ShutingDown));
	}

	[Fact]
	public void LogsTheDevicesErrorWhenItRefusesTheProtocol()
	{
		Globals.an.gv.jp.Protocol = ProtocolId.J1850VPW;
		model = new CanDataModel();
		model.AddDll(model.Dlls[0]);
		// J1850VPW is refused here: Connect returns 1 and the only status entry carries the
		// device's error text.
		Assert.Equal(1, model.Connect());
		Assert.False(model.isConnected);
		Assert.Contains("protocol not supported by this device", model.Status.Single().Data);
	}

	[Fact]
	public void LogsThePinSwitchedSetUp()
	{
		Globals.an.gv.jp.Protocol = ProtocolId.SW_CAN_PS;
		Connected();
		// 33000 baud over 1000 gives the 33 kbps shown; 256 is the J1962_PINS value the device
		// reports.
		Assert.Equal("J2534: connected to J2534 stand-in - SW_CAN_PS - 33 kbps - 256", model.Status.Single().Data);
	}

	[Fact]
	public void ConnectsWithAVersion3Interface()
	{
		Environment.SetEnvironmentVariable("J2534_VERSION", "0304");
		Connected();
		Assert.True(model.isConnected);
	}

	[Fact]
	public void ForcesTheRecoveryWhenTheDeviceWontDisconnect()
	{
		Connected();
		model.device.channel.Disconnect(model.device.Connections[0].deviceId); // closed behind the model's back
		model.CloseDevice();
		Assert.True(Logged(Lang.NotDisconnected));
		Assert.True(Logged(Lang.DeviceDisconnected + " (Forced!)"));
		Assert.False(model.isConnected);
		// After the forced recovery the DLL's slot is empty and a fresh Connect succeeds.
		Assert.Null(model.device.Connections[0]);
		Assert.Equal(0, model.Connect());
	}

	[Fact]
	public void GivesTheDefaultBitRateOfAProtocol()
	{
		Assert.Equal(93000u, CanDataModel.GetBitRate(ProtocolId.J1850VPW));
		Assert.Equal(33000u, CanDataModel.GetBitRate(ProtocolId.SW_CAN_PS));
		Assert.Equal(8192u, CanDataModel.GetBitRate(ProtocolId.ANALOG_IN));
		// An id the table lacks falls back to 500000.
		Assert.Equal(500000u, CanDataModel.GetBitRate((ProtocolId)0x1234));
	}
}
