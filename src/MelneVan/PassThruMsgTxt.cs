using System;

namespace MelneVan
{
	/// <summary>
	/// A received message as the lists and the upload show it: its timestamp and its data bytes in hex.
	/// </summary>
	public class PassThruMsgTxt
	{
		public uint Timestamp { get; private set; }
		public string Data { get; private set; }

		internal PassThruMsgTxt(PassThruMsg p)
		{
			Timestamp = p.timestamp;
			Data = BitConverter.ToString(p.data, 0, (int)p.dataSize).Replace("-", " ");
		}
	}
}
