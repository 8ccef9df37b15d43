/* Stand-in for Windows' Bluetooth API (bthprops.cpl) and kernel32's CloseHandle for its radio handle:
   the functions src/BluetoothHelper.cs calls, with Windows' struct layouts as Mono marshals them on
   Linux x86_64 (WCHAR = UTF-16, BOOL = int, HANDLE = pointer), over $KP307_STATE/bt:
     radio          "on" or "off"
     devices.tsv    NAME<TAB>ADDRESS (12 hex digits)<TAB>PIN<TAB>AUTHENTICATED (0/1), one device a line
     comports.tsv   the serial port service's COM ports (CONTRACT.md), read by Win32_SerialPort
   Functions that set Windows' last error set errno, which Mono hands to Marshal.GetLastWin32Error.
   Mono binds kernel32.dll imports to the process's own symbols, where CloseHandle is this library's. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint16_t w[8]; } SYSTEMTIME;
typedef struct { DWORD dwSize; } BLUETOOTH_FIND_RADIO_PARAMS;
typedef struct {
    DWORD dwSize;
    BOOL fReturnAuthenticated, fReturnRemembered, fReturnUnknown, fReturnConnected, fIssueInquiry;
    uint8_t cTimeoutMultiplier;
    void *hRadio;
} BLUETOOTH_DEVICE_SEARCH_PARAMS;
typedef struct {
    DWORD dwSize;
    uint64_t Address;
    uint32_t ulClassofDevice;
    BOOL fConnected, fRemembered, fAuthenticated;
    SYSTEMTIME stLastSeen, stLastUsed;
    uint16_t szName[248];
} BLUETOOTH_DEVICE_INFO;

enum { ERROR_SUCCESS = 0, ERROR_INVALID_PARAMETER = 87, ERROR_MORE_DATA = 234, ERROR_NO_MORE_ITEMS = 259,
       ERROR_SERVICE_DOES_NOT_EXIST = 1060, ERROR_NOT_FOUND = 1168, ERROR_NOT_AUTHENTICATED = 1244,
       ERROR_REVISION_MISMATCH = 1306 };

static const GUID SerialPortServiceClass = { 0x00001101, 0, 0x1000, { 0x80, 0, 0, 0x80, 0x5F, 0x9B, 0x34, 0xFB } };

typedef struct { char name[248], pin[64]; uint64_t address; int authenticated; } Device;
static Device devices[32];
static int deviceCount;
static char radioHandle, radioFind;   /* the one radio: handles need no state */

static FILE *open_state(const char *name, const char *mode)
{
    char path[4096];
    const char *state = getenv("KP307_STATE");
    snprintf(path, sizeof path, "%s/bt/%s", state ? state : "", name);
    return fopen(path, mode);
}

static int radio_on(void)
{
    char text[8] = "";
    FILE *f = open_state("radio", "r");
    if (f) { if (!fgets(text, sizeof text, f)) text[0] = 0; fclose(f); }
    return strncmp(text, "on", 2) == 0;
}

static void load_devices(void)
{
    char line[512], address[32];
    FILE *f = open_state("devices.tsv", "r");
    deviceCount = 0;
    while (f && deviceCount < 32 && fgets(line, sizeof line, f)) {
        Device *d = &devices[deviceCount];
        if (sscanf(line, "%247[^\t]\t%31[^\t]\t%63[^\t]\t%d", d->name, address, d->pin, &d->authenticated) == 4) {
            d->address = strtoull(address, NULL, 16);
            deviceCount++;
        }
    }
    if (f) fclose(f);
}

static void save_devices(void)
{
    FILE *f = open_state("devices.tsv", "w");
    for (int i = 0; f && i < deviceCount; i++)
        fprintf(f, "%s\t%012llX\t%s\t%d\n", devices[i].name, (unsigned long long)devices[i].address, devices[i].pin, devices[i].authenticated);
    if (f) fclose(f);
}

static Device *find_device(uint64_t address)
{
    load_devices();
    for (int i = 0; i < deviceCount; i++)
        if (devices[i].address == address) return &devices[i];
    return NULL;
}

static void fill_info(BLUETOOTH_DEVICE_INFO *info, const Device *d)
{
    memset((char *)info + sizeof info->dwSize, 0, sizeof *info - sizeof info->dwSize);
    info->Address = d->address;
    info->ulClassofDevice = 0x040680;   /* rendering service, imaging class, printer */
    info->fRemembered = info->fAuthenticated = d->authenticated;
    for (int i = 0; d->name[i] && i < 247; i++) info->szName[i] = (unsigned char)d->name[i];
}

/* The COM port of the device's serial port service in comports.tsv into port, or 0 when it has none;
   *used gets a bit for each COMn taken. */
static int com_port_of(uint64_t address, char *port, uint64_t *used)
{
    char line[1024], id[32], hex[16];
    int found = 0, n;
    FILE *f = open_state("comports.tsv", "r");
    snprintf(hex, sizeof hex, "&%012llX_", (unsigned long long)address);
    while (f && fgets(line, sizeof line, f)) {
        if (sscanf(line, "COM%d", &n) == 1 && n < 64) *used |= 1ull << n;
        if (!found && strstr(line, hex) && sscanf(line, "%31[^\t]", id) == 1) { strcpy(port, id); found = 1; }
    }
    if (f) fclose(f);
    return found;
}

void *BluetoothFindFirstRadio(const BLUETOOTH_FIND_RADIO_PARAMS *params, void **radio)
{
    if (!params || params->dwSize != sizeof *params || !radio) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    if (!radio_on()) { errno = ERROR_NO_MORE_ITEMS; return NULL; }
    *radio = &radioHandle;
    return &radioFind;
}

BOOL BluetoothFindRadioClose(void *find) { return find == &radioFind; }

BOOL CloseHandle(void *handle) { return handle == &radioHandle; }

typedef struct { BLUETOOTH_DEVICE_SEARCH_PARAMS params; int next; } DeviceFind;

/* Authenticated devices are remembered; the others are found only by an inquiry, which needs the radio. */
BOOL BluetoothFindNextDevice(DeviceFind *find, BLUETOOTH_DEVICE_INFO *info)
{
    if (!find || !info || info->dwSize != sizeof *info) { errno = ERROR_REVISION_MISMATCH; return 0; }
    const BLUETOOTH_DEVICE_SEARCH_PARAMS *p = &find->params;
    int inquiry = p->fIssueInquiry && p->fReturnUnknown && radio_on();
    load_devices();
    while (find->next < deviceCount) {
        const Device *d = &devices[find->next++];
        if (d->authenticated ? p->fReturnAuthenticated || p->fReturnRemembered : inquiry) { fill_info(info, d); return 1; }
    }
    errno = ERROR_NO_MORE_ITEMS;
    return 0;
}

void *BluetoothFindFirstDevice(const BLUETOOTH_DEVICE_SEARCH_PARAMS *params, BLUETOOTH_DEVICE_INFO *info)
{
    if (!params || params->dwSize != sizeof *params) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    DeviceFind *find = calloc(1, sizeof *find);
    find->params = *params;
    if (BluetoothFindNextDevice(find, info)) return find;
    int error = errno;
    free(find);
    errno = error;
    return NULL;
}

BOOL BluetoothFindDeviceClose(DeviceFind *find) { free(find); return find != NULL; }

/* Pairing succeeds only with the device's own PIN. */
DWORD BluetoothAuthenticateDevice(void *parentWindow, void *radio, BLUETOOTH_DEVICE_INFO *info, const uint16_t *passkey, uint32_t passkeyLength)
{
    (void)parentWindow; (void)radio;
    if (!info || info->dwSize != sizeof *info) return ERROR_INVALID_PARAMETER;
    Device *d = radio_on() ? find_device(info->Address) : NULL;
    if (!d) return ERROR_NOT_FOUND;
    if (d->authenticated) return ERROR_NO_MORE_ITEMS;
    size_t i = 0;
    while (passkey && i < passkeyLength && d->pin[i] && passkey[i] == (unsigned char)d->pin[i]) i++;
    if (i != passkeyLength || d->pin[i]) return ERROR_NOT_AUTHENTICATED;
    d->authenticated = 1;
    save_devices();
    fill_info(info, d);
    return ERROR_SUCCESS;
}

DWORD BluetoothGetDeviceInfo(void *radio, BLUETOOTH_DEVICE_INFO *info)
{
    (void)radio;
    if (!info || info->dwSize != sizeof *info) return ERROR_REVISION_MISMATCH;
    const Device *d = find_device(info->Address);
    if (!d) return ERROR_NOT_FOUND;
    fill_info(info, d);
    return ERROR_SUCCESS;
}

/* Enabling the serial port service on a paired device gives it the next free COM port from COM3 up. */
DWORD BluetoothSetServiceState(void *radio, const BLUETOOTH_DEVICE_INFO *info, const GUID *service, DWORD flags)
{
    (void)radio;
    char port[32];
    uint64_t used = 0;
    int n = 3;
    if (!info || info->dwSize != sizeof *info || !service || flags != 1) return ERROR_INVALID_PARAMETER;
    if (memcmp(service, &SerialPortServiceClass, sizeof *service)) return ERROR_SERVICE_DOES_NOT_EXIST;
    const Device *d = radio_on() ? find_device(info->Address) : NULL;
    if (!d) return ERROR_NOT_FOUND;
    if (!d->authenticated) return ERROR_NOT_AUTHENTICATED;
    if (com_port_of(d->address, port, &used)) return ERROR_SUCCESS;
    while (n < 63 && used >> n & 1) n++;
    FILE *f = open_state("comports.tsv", "a");
    if (!f) return ERROR_NOT_FOUND;
    fprintf(f, "COM%d\tBTHENUM\\{00001101-0000-1000-8000-00805F9B34FB}_LOCALMFG&0002\\7&1A2B&0&%012llX_C00000000\t"
               "Standard Serial over Bluetooth link (COM%d)\n", n, (unsigned long long)d->address, n);
    fclose(f);
    return ERROR_SUCCESS;
}

DWORD BluetoothEnumerateInstalledServices(void *radio, const BLUETOOTH_DEVICE_INFO *info, DWORD *count, GUID *services)
{
    (void)radio;
    char port[32];
    uint64_t used = 0;
    if (!info || info->dwSize != sizeof *info || !count) return ERROR_INVALID_PARAMETER;
    const Device *d = find_device(info->Address);
    if (!d) return ERROR_NOT_FOUND;
    DWORD installed = com_port_of(d->address, port, &used) ? 1 : 0, room = *count;
    *count = installed;
    if (installed > room || (installed && !services)) return ERROR_MORE_DATA;
    if (installed) services[0] = SerialPortServiceClass;
    return ERROR_SUCCESS;
}
