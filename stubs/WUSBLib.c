/*
 * Stand-in for WUSBLib.dll, the driver of the Melsatia USB Diagnostics module,
 * with the functions that MeltaLin calls and the C types of its DllImport
 * declarations. Module 0 is present when WUSB_PORT names a serial line that
 * exists; its neutral (K-line) channel is that line.
 */
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <termios.h>
#include <unistd.h>

#define SERIAL_NUMBER	20260801

typedef struct
{
	uint32_t	cb;
	uint32_t	dwDllVers;
	uint32_t	dwDrvVers;
	uint32_t	dwFWProgID;
	uint32_t	dwFWVers;
} USBVERS;

typedef struct
{
	int			fd;
	uint8_t		progID;
} Module;

static uint8_t	selectedProgID;

static int Present(uint32_t n)
{
	struct stat	line;
	const char	*port = getenv("WUSB_PORT");

	return n == 0 && port != NULL && stat(port, &line) == 0;
}

int WUSB_Present(uint32_t n, uint8_t *pfDongle, uint32_t *pulSerNum, uint32_t *pulData1, uint32_t *pulData2)
{
	if (!Present(n)) return 0;
	*pfDongle	= 0;
	*pulSerNum	= SERIAL_NUMBER;
	*pulData1	= 0;
	*pulData2	= 0;
	return 1;
}

int WUSB_SelectFirmware(uint32_t n, uint8_t bProgID)
{
	if (!Present(n)) return 0;
	selectedProgID = bProgID;
	return 1;
}

int WUSB_Neutral_SetBaud(Module *hUSB, uint16_t usBaud, uint8_t bParity)
{
	struct termios	settings;

	if (tcgetattr(hUSB->fd, &settings) != 0) return 0;
	cfmakeraw(&settings);
	settings.c_cflag |= CLOCAL | CREAD;
	if (bParity == 1) settings.c_cflag |= PARENB;
	if (bParity == 3) settings.c_cflag |= PARENB | PARODD;
	return cfsetspeed(&settings, usBaud) == 0 && tcsetattr(hUSB->fd, TCSADRAIN, &settings) == 0;
}

int WUSB_Open(Module **pHandle, uint32_t n)
{
	if (!Present(n)) return 0;
	int fd = open(getenv("WUSB_PORT"), O_RDWR | O_NOCTTY);
	if (fd < 0) return 0;
	*pHandle			= malloc(sizeof(Module));
	(*pHandle)->fd		= fd;
	(*pHandle)->progID	= selectedProgID;
	return WUSB_Neutral_SetBaud(*pHandle, 38400, 0);
}

int WUSB_Close(Module **pHandle)
{
	close((*pHandle)->fd);
	free(*pHandle);
	*pHandle = NULL;
	return 1;
}

int WUSB_Reset(Module *hUSB)
{
	return tcflush(hUSB->fd, TCIOFLUSH) == 0;
}

int WUSB_Start(Module *hUSB)
{
	return hUSB != NULL;
}

int WUSB_GetVersion(Module *hUSB, USBVERS *pUSBVers)
{
	pUSBVers->cb			= sizeof(USBVERS);
	pUSBVers->dwDllVers		= 0x00010001;
	pUSBVers->dwDrvVers		= 0x00010000;
	pUSBVers->dwFWProgID	= hUSB->progID;
	pUSBVers->dwFWVers		= 0x00010001;
	return 1;
}

int WUSB_GetDeviceInfo(Module *hUSB, int *pfDongle, uint64_t *pulSerNum, uint64_t *pulData1, uint64_t *pulData2)
{
	*pfDongle	= 0;
	*pulSerNum	= SERIAL_NUMBER;
	*pulData1	= 0;
	*pulData2	= 0;
	return 1;
}

int WUSB_Neutral_Status(Module *hUSB, uint8_t *pbStatus, uint8_t *pcbTx, uint8_t *pcbRx)
{
	int	waiting;

	if (ioctl(hUSB->fd, FIONREAD, &waiting) != 0) return 0;
	*pbStatus	= 0;
	*pcbTx		= 255;
	*pcbRx		= waiting > 255 ? 255 : waiting;
	return 1;
}

int WUSB_Neutral_Rx(Module *hUSB, uint8_t *pbRxData, uint8_t *pbLength)
{
	ssize_t	received = read(hUSB->fd, pbRxData, *pbLength);

	if (received < 0) return 0;
	*pbLength = received;
	return 1;
}

int WUSB_Neutral_Tx(Module *hUSB, const uint8_t *pbTxData, uint8_t bLength)
{
	return write(hUSB->fd, pbTxData, bLength) == bLength;
}
