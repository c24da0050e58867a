/*
 * Holds the settings and bookkeeping of one link opened on a device: ids, protocol, flags, baud
 * rate, counters, fixed slots for periodic messages and filters, mask storage and a config list.
 * Reading delegates to the device's channel, which returns a managed message array.
 */
using MelneVan;

internal class Connection
{
	private Device device;
	public uint deviceId;
	public ProtocolId protocolId;
	public uint flags;
	public uint baudRate;
	public uint rxCount;
	public uint txCount;
	public string name;
	public uint timeout;
	public bool isLoopback;
	public bool isEnabled;
	public PeriodicMessage[] periodicMessages;
	public MessageFilter[] filters;
	public SByteArray maskBytes;
	public SConfigList configList;
	public ConnectFlag Prompt;
	public SSPA SSPA;

	public Connection(Device device, uint deviceId, ProtocolId protocolId, uint flags, uint baudRate, string name)
	{
		this.device = device;
		this.deviceId = deviceId;
		this.protocolId = protocolId;
		this.flags = flags;
		this.baudRate = baudRate;
		txCount = 0;
		rxCount = 0;
		this.name = name;
		isLoopback = false;
		isEnabled = true;
		// Ten slots each for periodic messages and filters; nothing in this class resizes them.
		periodicMessages = new PeriodicMessage[10];
		filters = new MessageFilter[10];
		maskBytes = new SByteArray(100);
		configList = new SConfigList();
	}

	public PassThruMsg[] ReadMessages(ref uint numMsgs, uint timeout)
	{
		PassThruMsg[] msgs;
		device.channel.ReadMessages(deviceId, out msgs, ref numMsgs, timeout);
		return msgs;
	}
}
