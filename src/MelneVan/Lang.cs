/*
 * Holds the button labels and status-log texts as static fields. The model shows these labels
 * according to its state, and the tests search the status log for these same fields, so a changed
 * text carries through both.
 */
namespace MelneVan
{
	/// <summary>
	/// The texts of the buttons and the status log.
	/// </summary>
	public static class Lang
	{
		public static string BeginRead = "Start reading";
		public static string EndRead = "Stop reading";
		public static string doConnect = "Connect";
		public static string doDisconnect = "Disconnect";
		public static string ReceiveThreadOpen = "receive thread open";
		public static string ReceiveThreadClosed = "receive thread closed";
		public static string ReceiveMessageError = "receive message error";
		public static string ConnectedTo = "connected to";
		public static string NotDisconnected = "not disconnected";
		public static string DeviceDisconnected = "device disconnected";
		public static string ShutingDown = "shutting down";
	}
}
