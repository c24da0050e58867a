using System;

namespace MelneVan
{
	/// <summary>
	/// What the host application hands in: its Type holding a static MelneVan_Upload, and the protocol to connect with.
	/// </summary>
	public static class Globals
	{
		public static Type hh;
		public static An an = new An();

		public class An { public Gv gv = new Gv(); }
		public class Gv { public Jp jp = new Jp(); }
		public class Jp { public ProtocolId Protocol = ProtocolId.CAN; }
	}
}
