/* Stands in for the native HeciWrapper library, which drives Intel's Windows HECI driver: it
   answers the driver's ioctls itself and passes each message to the firmware stand-in over TCP
   on 127.0.0.1:10000. Its state is process-wide, like the driver handle it replaces. */
#include <string.h>
#include <unistd.h>
#include <arpa/inet.h>
#include <sys/socket.h>

#define FIRMWARE_PORT 10000
#define NO_DRIVER 0x10
#define IOCTL_GET_VERSION 0x8000E000u
#define IOCTL_GETHBUFENTRY 0x8000E004u

/* GUIDs as .NET's Guid.ToByteArray lays them out. */
static const unsigned char DEVICE_GUID[16] = { 0x34, 0xFF, 0xD1, 0xE2, 0x58, 0x34, 0xA9, 0x49, 0x88, 0xDA, 0x8E, 0x69, 0x15, 0xCE, 0x9B, 0xE5 };
static const unsigned char AMTHI_GUID[16] = { 0x28, 0x00, 0xF8, 0x12, 0xB7, 0xB4, 0x2D, 0x4B, 0xAC, 0xA8, 0x46, 0xE0, 0xFF, 0x65, 0x81, 0x4C };
static const unsigned char FWU_GUID[16] = { 0xE8, 0xCD, 0x9D, 0x30, 0xB1, 0xCC, 0x62, 0x40, 0x8F, 0x78, 0x60, 0x01, 0x15, 0xA3, 0x43, 0x27 };

/* The driver version: 11.7.0, build 1234. */
static const unsigned char DRIVER_VERSION[5] = { 11, 7, 0, 1234 & 0xFF, 1234 >> 8 };
static const int MAX_MESSAGE_LENGTH = 4096;

static int connection = -1;
static int sessions = 0;

static int connect_firmware(int timeout)
{
    struct sockaddr_in address = { 0 };
    struct timeval limit = { timeout / 1000, timeout % 1000 * 1000 };
    int s = socket(AF_INET, SOCK_STREAM, 0);
    address.sin_family = AF_INET;
    address.sin_port = htons(FIRMWARE_PORT);
    address.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    setsockopt(s, SOL_SOCKET, SO_SNDTIMEO, &limit, sizeof limit);
    if (s >= 0 && connect(s, (struct sockaddr *) &address, sizeof address) != 0)
    {
        close(s);
        s = -1;
    }
    return s;
}

static void close_connection(void)
{
    if (connection >= 0) close(connection);
    connection = -1;
}

void HECI_Deinit(void)
{
    close_connection();
    if (sessions > 0) sessions--;
}

/* For tests: the sessions that HECI_Init opened and HECI_Deinit has not yet ended. */
int HECI_OpenSessions(void)
{
    return sessions;
}

int HECI_Init(const unsigned char *guid)
{
    int s;
    if (memcmp(guid, DEVICE_GUID, 16) != 0 || (s = connect_firmware(1000)) < 0) return NO_DRIVER;
    close(s);
    sessions++;
    return 0;
}

int HECI_doIoctl(unsigned int code, const unsigned char *in, int inLen, unsigned char *out, int outLen)
{
    if (outLen < 5) return -1;
    if (code == IOCTL_GET_VERSION)
    {
        memcpy(out, DRIVER_VERSION, 5);
        return 5;
    }
    if (code == IOCTL_GETHBUFENTRY && inLen == 16 && (memcmp(in, AMTHI_GUID, 16) == 0 || memcmp(in, FWU_GUID, 16) == 0))
    {
        memcpy(out, &MAX_MESSAGE_LENGTH, 4);
        out[4] = 1;
        return 5;
    }
    return -1;
}

/* The firmware stand-in takes one request per connection, so each message opens one. */
int HECI_SendMessage(const unsigned char *buf, int len, int timeout)
{
    close_connection();
    connection = connect_firmware(timeout);
    if (connection < 0 || send(connection, buf, len, 0) != len) return -1;
    return len;
}

/* Reads the reply up to the firmware's close of the connection. */
int HECI_ReceiveMessage(unsigned char *buf, int len, int timeout)
{
    int total = 0, n = 0;
    struct timeval limit = { timeout / 1000, timeout % 1000 * 1000 };
    if (connection >= 0) setsockopt(connection, SOL_SOCKET, SO_RCVTIMEO, &limit, sizeof limit);
    while (connection >= 0 && total < len && (n = recv(connection, buf + total, len - total, 0)) > 0) total += n;
    close_connection();
    return n < 0 ? -1 : total;
}
