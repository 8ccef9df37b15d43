/* Stands in for the printer vendor's native SDK (PrinterSdk's "printersdk"): network discovery by a
   UDP probe that printers answer (stubs/printer), USB printers as the files in $KP307_STATE/usb/,
   and raw TCP ports. Handles are the file descriptor + 1 (0 = failure).
   Discovery: the probe "CP_DISCOVER" goes to UDP 9100 of each target; a printer answers
   "name\tMAC\tIP" to the sender. */
#include <arpa/inet.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

typedef void (*NetPrinterCallback)(const char *localIp, const char *mac, const char *ip, const char *name, uintptr_t priv);

static long now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000L + t.tv_nsec / 1000000;
}

static int discover(uint32_t timeoutMs, volatile int *cancel, const char *addresses, NetPrinterCallback cb, uintptr_t priv)
{
    int s = socket(AF_INET, SOCK_DGRAM, 0), on = 1, found = 0;
    if (s < 0) return -1;
    setsockopt(s, SOL_SOCKET, SO_BROADCAST, &on, sizeof on);
    char list[1024];
    snprintf(list, sizeof list, "%s", addresses ? addresses : "");
    for (char *a = strtok(list, ", "); a; a = strtok(NULL, ", ")) {
        struct sockaddr_in to = { .sin_family = AF_INET, .sin_port = htons(9100) };
        if (inet_pton(AF_INET, a, &to.sin_addr) == 1) sendto(s, "CP_DISCOVER", 11, 0, (struct sockaddr *)&to, sizeof to);
    }
    long end = now_ms() + timeoutMs;
    while (!(cancel && *cancel) && now_ms() < end) {
        struct pollfd p = { .fd = s, .events = POLLIN };
        long left = end - now_ms();
        if (poll(&p, 1, left < 100 ? (int)left : 100) <= 0) continue;
        char msg[512], local[INET_ADDRSTRLEN] = "";
        struct sockaddr_in from, me;
        socklen_t fl = sizeof from, ml = sizeof me;
        int n = recvfrom(s, msg, sizeof msg - 1, 0, (struct sockaddr *)&from, &fl);
        if (n <= 0) continue;
        msg[n] = 0;
        char *save, *name = strtok_r(msg, "\t", &save), *mac = strtok_r(NULL, "\t", &save), *ip = strtok_r(NULL, "\t\n", &save);
        if (!ip) continue;
        /* The local address is the one this PC uses to reach the printer. */
        int u = socket(AF_INET, SOCK_DGRAM, 0);
        if (connect(u, (struct sockaddr *)&from, fl) == 0 && getsockname(u, (struct sockaddr *)&me, &ml) == 0)
            inet_ntop(AF_INET, &me.sin_addr, local, sizeof local);
        close(u);
        cb(local, mac, ip, name, priv);
        found++;
    }
    close(s);
    return found;
}

int CP_Port_EnumNetPrinter(uint32_t timeoutMs, int *cancel, NetPrinterCallback cb, uintptr_t priv)
{
    return discover(timeoutMs, cancel, "255.255.255.255", cb, priv);
}

int CP_Port_EnumNetPrinterAt(uint32_t timeoutMs, int *cancel, const char *addresses, NetPrinterCallback cb, uintptr_t priv)
{
    return discover(timeoutMs, cancel, addresses, cb, priv);
}

static int usb_path(char *path, size_t size, const char *name)
{
    const char *state = getenv("KP307_STATE");
    return state && snprintf(path, size, "%s/usb%s%s", state, name ? "/" : "", name ? name : "") < (int)size;
}

int CP_Port_EnumUsb(char *buffer, int size)
{
    char path[4096];
    int needed = 0;
    DIR *d = usb_path(path, sizeof path, NULL) ? opendir(path) : NULL;
    for (struct dirent *e; d && (e = readdir(d));) {
        if (e->d_name[0] == '.') continue;
        int len = strlen(e->d_name) + 1;
        if (buffer && needed + len < size) memcpy(buffer + needed, e->d_name, len);
        needed += len;
    }
    if (d) closedir(d);
    if (buffer && needed < size) buffer[needed] = 0;
    return needed + 1;
}

uintptr_t CP_Port_OpenUsb(const char *name, int autoReplyMode)
{
    char path[4096];
    if (!name || !*name || strchr(name, '/') || !usb_path(path, sizeof path, name)) return 0;
    return (uintptr_t)(open(path, O_WRONLY | O_APPEND) + 1);
}

uintptr_t CP_Port_OpenTcp(const char *localIp, const char *ip, uint16_t port, uint32_t timeoutMs, int autoReplyMode)
{
    struct sockaddr_in to = { .sin_family = AF_INET, .sin_port = htons(port) }, me = { .sin_family = AF_INET };
    if (!ip || inet_pton(AF_INET, ip, &to.sin_addr) != 1) return 0;
    int s = socket(AF_INET, SOCK_STREAM, 0);
    if (s < 0) return 0;
    if (localIp && *localIp && (inet_pton(AF_INET, localIp, &me.sin_addr) != 1 || bind(s, (struct sockaddr *)&me, sizeof me) != 0)) goto fail;
    fcntl(s, F_SETFL, O_NONBLOCK);
    if (connect(s, (struct sockaddr *)&to, sizeof to) != 0) {
        struct pollfd p = { .fd = s, .events = POLLOUT };
        int err = 0, r;
        socklen_t el = sizeof err;
        if (errno != EINPROGRESS) goto fail;
        while ((r = poll(&p, 1, timeoutMs)) < 0 && errno == EINTR) {}
        if (r != 1 || getsockopt(s, SOL_SOCKET, SO_ERROR, &err, &el) != 0 || err) goto fail;
    }
    fcntl(s, F_SETFL, 0);
    return (uintptr_t)s + 1;
fail:
    close(s);
    return 0;
}

int CP_Port_Write(uintptr_t h, const uint8_t *buf, uint32_t count, uint32_t timeoutMs)
{
    struct timeval tv = { .tv_sec = timeoutMs / 1000, .tv_usec = timeoutMs % 1000 * 1000 };
    int fd = (int)h - 1;
    uint32_t done = 0;
    if (!h) return -1;
    setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &tv, sizeof tv); /* fails harmlessly on a USB file */
    while (done < count) {
        ssize_t n = write(fd, buf + done, count - done);
        if (n <= 0) return done ? (int)done : -1;
        done += n;
    }
    return (int)done;
}

int CP_Port_Close(uintptr_t h)
{
    return h ? close((int)h - 1) : -1;
}
