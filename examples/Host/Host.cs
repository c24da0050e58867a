// An example doing the host application's part: it hands MelneVan its upload function and the protocol
// (its argument, CAN when none), then connects to the first J2534 DLL, reads for a second, saves, uploads and disconnects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using MelneVan;

public static class Host
{
	// The host's upload function: MelneVan's UploadTrace calls it by name.
	public static bool MelneVan_Upload(string type, string brand, string model, string comment, List<PassThruMsgTxt> messages, bool connected, string dll)
	{
		Console.WriteLine("upload: " + type + ", " + brand + ", " + model + ", " + comment + ", " + messages.Count + " messages, connected: " + connected + ", " + dll);
		return messages.Count > 0;
	}

	public static void Main(string[] args)
	{
		Globals.hh = typeof(Host);
		if (args.Length > 0)
			Globals.an.gv.jp.Protocol = (ProtocolId)Enum.Parse(typeof(ProtocolId), args[0]);

		var model = new CanDataModel();
		model.AddDll(model.Dlls[0]);
		if (model.Connect() == 0)
		{
			model.BeginRead();
			Thread.Sleep(1000);
			model.StopRead();
			string path = Path.Combine(Path.GetTempPath(), "MelneVan", model.DateNow() + ".csv");
			model.SaveCanTrace(path);
			Console.WriteLine("saved " + path);
			Console.WriteLine("uploaded: " + model.UploadTrace("OEM LAN", "Toyota", "example", "from the example host"));
			model.CloseDevice();
			Console.WriteLine("closed, connected: " + model.isConnected);
		}

		foreach (var entry in model.Status)
			Console.WriteLine(entry.Time + " " + entry.Data);
		foreach (var message in model.CanMsgList)
			Console.WriteLine(message.Timestamp + " " + message.Data);
	}
}
