/*
 * Stand-in for the device under programming: its bootloader, on a pseudo-terminal
 * linked at LINK so that a serial port opens it like a real one.
 * It echoes every byte (single-wire K-line), answers U, V, W, I, S and its data
 * blocks, C, L and Q, prints each command it gets and writes the image it
 * received to IMAGE. The reboot sequence puts it back to waiting for sync.
 * Usage: device LINK IMAGE
 */
#define _GNU_SOURCE
#include <fcntl.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

enum State { WaitForSync, Command, Data };

static const unsigned char	rebootSequence[] = { 0xF8, 0x08, 0x99, 0x99, 0x99, 0x99, 0x99, 0x99, 0x99, 0x69 };
static const char			*linkPath;
static const char			*imagePath;
static int					master;
static enum State			state = WaitForSync;
static FILE					*image;
static unsigned long		imageLength;
static unsigned long		imageReceived;

static void Quit(int number)
{
	unlink(linkPath);
	_exit(0);
}

static void Reply(const char *s)
{
	if (write(master, s, strlen(s)) < 0) perror("write");
}

static void HandleCommand(char *line)
{
	unsigned long address;

	printf("%s\n", line);
	if (strcmp(line, "V") == 0)
	{
		Reply("Bootloader: 1.0\r\nProduct: Stand-in device\r\nOK\r\n");
	}
	else if (strcmp(line, "W") == 0)
	{
		Reply("OK\r\n");
		usleep(100000);
		Reply("DONE\r\n");
	}
	else if (strncmp(line, "I ", 2) == 0)
	{
		Reply("OK\r\n");
	}
	else if (sscanf(line, "S %lx %lx", &address, &imageLength) == 2)
	{
		image			= fopen(imagePath, "wb");
		imageReceived	= 0;
		state			= Data;
		Reply("OK\r\n");
		usleep(100000);
		Reply("NEXT\r\n");
	}
	else if (strcmp(line, "C") == 0)
	{
		Reply(imageReceived == imageLength ? "Checksum: OK\r\n" : "Checksum: ERROR\r\n");
	}
	else if (strcmp(line, "L") == 0)
	{
		Reply("Launching...\r\n");
	}
	else if (strcmp(line, "Q") == 0)
	{
		Reply("Goodbye!\r\n");
	}
}

int main(int argc, char **argv)
{
	char			line[256];
	size_t			lineLength = 0;
	size_t			rebootMatched = 0;
	unsigned char	c;
	struct termios	settings;

	if (argc != 3)
	{
		fprintf(stderr, "usage: %s LINK IMAGE\n", argv[0]);
		return 2;
	}
	linkPath	= argv[1];
	imagePath	= argv[2];

	master = posix_openpt(O_RDWR | O_NOCTTY);
	if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
	{
		perror("posix_openpt");
		return 1;
	}

	/* Kept open, so that the device goes on when the port is closed and opened again */
	int slave = open(ptsname(master), O_RDWR | O_NOCTTY);
	tcgetattr(slave, &settings);
	cfmakeraw(&settings);
	tcsetattr(slave, TCSANOW, &settings);

	unlink(linkPath);
	if (symlink(ptsname(master), linkPath) != 0)
	{
		perror("symlink");
		return 1;
	}
	signal(SIGTERM, Quit);
	signal(SIGINT, Quit);
	setvbuf(stdout, NULL, _IOLBF, 0);

	while (read(master, &c, 1) == 1)
	{
		if (write(master, &c, 1) < 0) perror("write");

		rebootMatched = c == rebootSequence[rebootMatched] ? rebootMatched + 1 : c == rebootSequence[0];
		if (rebootMatched == sizeof rebootSequence)
		{
			printf("Reboot\n");
			if (image) fclose(image);
			image			= NULL;
			state			= WaitForSync;
			lineLength		= 0;
			rebootMatched	= 0;
			continue;
		}

		switch (state)
		{
			case WaitForSync:
				if (c == 'U')
				{
					state = Command;
					Reply("OK\r\n");
				}
				break;

			case Command:
				if (lineLength == 0 && c == 'U')
				{
					Reply("OK\r\n");
					break;
				}
				if (lineLength < sizeof line - 1) line[lineLength++] = c;
				if (lineLength >= 2 && line[lineLength - 2] == '\r' && line[lineLength - 1] == '\n')
				{
					line[lineLength - 2] = '\0';
					lineLength = 0;
					HandleCommand(line);
				}
				break;

			case Data:
				fputc(c, image);
				imageReceived++;
				if (imageReceived == imageLength)
				{
					fclose(image);
					image = NULL;
					state = Command;
					Reply("DONE\r\n");
				}
				else if (imageReceived % 1024 == 0)
				{
					Reply("NEXT\r\n");
				}
				break;
		}
	}
	perror("read");
	unlink(linkPath);
	return 1;
}
