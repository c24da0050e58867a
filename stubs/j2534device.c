/* Stand-in for a SAE J2534 pass-thru device and its vendor DLL: one device, one channel at a time,
 * that receives the CAN frames of the text file named by J2534_FRAMES (a frame a line, hex bytes).
 * J2534_VERSION, when set, is the interface version it gives (else 0404). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define STATUS_NOERROR 0x00
#define ERR_NOT_SUPPORTED 0x01
#define ERR_INVALID_CHANNEL_ID 0x02
#define ERR_INVALID_PROTOCOL_ID 0x03
#define ERR_TIMEOUT 0x09
#define ERR_INVALID_IOCTL_ID 0x0F
#define ERR_BUFFER_EMPTY 0x10
#define ERR_INVALID_BAUDRATE 0x19
#define ERR_INVALID_DEVICE_ID 0x1A

#define CAN 0x05
#define ISO15765 0x06
#define CAN_PS 0x8004
#define ISO15765_PS 0x8005
#define SW_ISO15765_PS 0x8007
#define SW_CAN_PS 0x8008

#define GET_CONFIG 0x01
#define J1962_PINS 0x8001

typedef struct {
	uint32_t ProtocolID, RxStatus, TxFlags, Timestamp, DataSize, ExtraDataIndex;
	uint8_t Data[4128];
} PASSTHRU_MSG;
typedef struct { uint32_t Parameter, Value; } SCONFIG;
typedef struct { uint32_t NumOfParams; SCONFIG *ConfigPtr; } SCONFIG_LIST;

enum { DEVICE_ID = 1, CHANNEL_ID = 1 };
static int device_open;
static uint32_t protocol; /* of the connected channel, 0 when none */
static FILE *frames;
static struct timespec connected_at;
static uint32_t last_timestamp, filters;
static char last_error[80];

static long fail(long err, const char *text)
{
	snprintf(last_error, sizeof last_error, "%s", text);
	return err;
}

static int no_device(uint32_t id) { return id != DEVICE_ID || !device_open; }
static int no_channel(uint32_t id) { return id != CHANNEL_ID || !protocol; }

long PassThruOpen(void *name, uint32_t *pDeviceID)
{
	device_open = 1;
	*pDeviceID = DEVICE_ID;
	return STATUS_NOERROR;
}

long PassThruClose(uint32_t deviceID)
{
	if (no_device(deviceID))
		return fail(ERR_INVALID_DEVICE_ID, "no such device open");
	device_open = 0;
	return STATUS_NOERROR;
}

long PassThruConnect(uint32_t deviceID, uint32_t protocolID, uint32_t flags, uint32_t baudRate, uint32_t *pChannelID)
{
	if (no_device(deviceID))
		return fail(ERR_INVALID_DEVICE_ID, "no such device open");
	if (protocolID != CAN && protocolID != ISO15765 && protocolID != CAN_PS && protocolID != ISO15765_PS
		&& protocolID != SW_ISO15765_PS && protocolID != SW_CAN_PS)
		return fail(ERR_INVALID_PROTOCOL_ID, "protocol not supported by this device");
	if (baudRate < 33000 || baudRate > 1000000)
		return fail(ERR_INVALID_BAUDRATE, "bit rate not supported by this device");
	const char *path = getenv("J2534_FRAMES");
	frames = path ? fopen(path, "r") : NULL;
	clock_gettime(CLOCK_MONOTONIC, &connected_at);
	last_timestamp = 0;
	protocol = protocolID;
	*pChannelID = CHANNEL_ID;
	return STATUS_NOERROR;
}

long PassThruDisconnect(uint32_t channelID)
{
	if (no_channel(channelID))
		return fail(ERR_INVALID_CHANNEL_ID, "no such channel connected");
	if (frames)
		fclose(frames);
	frames = NULL;
	protocol = 0;
	return STATUS_NOERROR;
}

/* The next frame of the file into msg: 1, or 0 when none is left. */
static int next_frame(PASSTHRU_MSG *msg)
{
	char line[16384];
	while (frames && fgets(line, sizeof line, frames)) {
		char *p = line, *end;
		uint32_t n = 0;
		for (unsigned long byte = strtoul(p, &end, 16); end != p && n < sizeof msg->Data; byte = strtoul(p, &end, 16)) {
			msg->Data[n++] = (uint8_t)byte;
			p = end;
		}
		if (n == 0)
			continue;
		struct timespec now;
		clock_gettime(CLOCK_MONOTONIC, &now);
		uint32_t us = (uint32_t)((now.tv_sec - connected_at.tv_sec) * 1000000 + (now.tv_nsec - connected_at.tv_nsec) / 1000);
		last_timestamp = us > last_timestamp ? us : last_timestamp + 1;
		msg->ProtocolID = protocol;
		msg->RxStatus = msg->TxFlags = msg->ExtraDataIndex = 0;
		msg->Timestamp = last_timestamp;
		msg->DataSize = n;
		return 1;
	}
	return 0;
}

long PassThruReadMsgs(uint32_t channelID, PASSTHRU_MSG *pMsg, uint32_t *pNumMsgs, uint32_t timeout)
{
	if (no_channel(channelID))
		return fail(ERR_INVALID_CHANNEL_ID, "no such channel connected");
	uint32_t n = 0, asked = *pNumMsgs;
	while (n < asked && next_frame(&pMsg[n]))
		n++;
	*pNumMsgs = n;
	if (n == asked)
		return STATUS_NOERROR;
	/* Fewer than asked for: none comes in the timeout. */
	struct timespec wait = { timeout / 1000, (timeout % 1000) * 1000000L };
	nanosleep(&wait, NULL);
	return n > 0 ? fail(ERR_TIMEOUT, "fewer messages received than asked for") : fail(ERR_BUFFER_EMPTY, "no message received");
}

long PassThruStartMsgFilter(uint32_t channelID, uint32_t filterType, PASSTHRU_MSG *pMaskMsg,
	PASSTHRU_MSG *pPatternMsg, PASSTHRU_MSG *pFlowControlMsg, uint32_t *pFilterID)
{
	if (no_channel(channelID))
		return fail(ERR_INVALID_CHANNEL_ID, "no such channel connected");
	*pFilterID = ++filters;
	return STATUS_NOERROR;
}

long PassThruIoctl(uint32_t channelID, uint32_t ioctlID, void *pInput, void *pOutput)
{
	if (no_channel(channelID))
		return fail(ERR_INVALID_CHANNEL_ID, "no such channel connected");
	if (ioctlID != GET_CONFIG)
		return fail(ERR_INVALID_IOCTL_ID, "ioctl not supported by this device");
	SCONFIG_LIST *list = pInput;
	for (uint32_t i = 0; i < list->NumOfParams; i++) {
		if (list->ConfigPtr[i].Parameter != J1962_PINS)
			return fail(ERR_NOT_SUPPORTED, "parameter not supported by this device");
		/* Single wire CAN is on pin 1, CAN on pins 6 and 14 (0xPPSS). */
		list->ConfigPtr[i].Value = protocol == SW_CAN_PS || protocol == SW_ISO15765_PS ? 0x0100
			: protocol == CAN_PS || protocol == ISO15765_PS ? 0x060E : 0;
	}
	return STATUS_NOERROR;
}

long PassThruGetLastError(char *pErrorDescription)
{
	strcpy(pErrorDescription, last_error);
	return STATUS_NOERROR;
}

long PassThruGetNextCarDAQ(char **version, uint32_t *count, char **name)
{
	const char *interface_version = getenv("J2534_VERSION");
	*version = (char *)(interface_version ? interface_version : "0404");
	*count = 1;
	*name = "J2534 stand-in";
	return STATUS_NOERROR;
}
