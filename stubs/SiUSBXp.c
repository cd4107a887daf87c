/*
 * Stand-in for the USBXpress driver (SiUSBXp.dll) with simulated CR:203 loggers, and for
 * setupapi.dll's restart of a USB device. Not the real driver: it lets the library run where
 * neither the driver nor a logger can be had.
 *
 * SIUSBXP_DEVICES lists the attached loggers as image files separated by ':'. An image is the
 * logger's memory: bytes 0-255 the configuration block, then the stored samples, 2 bytes each,
 * high byte first. Built as libSiUSBXp.dll.so, with libsetupapi.dll.so a link to it, so that both
 * imports share one device table.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SI_SUCCESS 0x00
#define SI_DEVICE_NOT_FOUND 0xFF
#define SI_INVALID_HANDLE 0x01
#define SI_INVALID_PARAMETER 0x06
#define SI_RETURN_DESCRIPTION 0x01
#define SI_RX_READY 0x02
#define DIF_PROPERTYCHANGE 0x12
#define DICS_PROPCHANGE 0x03

#define MAX_DEVICES 16
#define BLOCK_SIZE 256

typedef struct
{
    char path[4096];
    uint8_t *image;     /* configuration block followed by the samples */
    long imageLength;
    uint8_t *queue;     /* bytes waiting to be read by the host */
    long queued;
    uint8_t input[3 + BLOCK_SIZE];
    long inputLength;
    int open;
    int locked;         /* after a download, until the USB device is restarted */
    int restartPending;
} Device;

static Device devices[MAX_DEVICES];

#pragma pack(push, 1)
typedef struct
{
    int32_t cbSize;
    uint8_t classGuid[16];
    uint32_t devInst;
    void *reserved;
} SP_DEVINFO_DATA;
#pragma pack(pop)

typedef struct
{
    uint32_t cbSize;
    uint32_t installFunction;
    uint32_t stateChange;
    uint32_t scope;
    uint32_t hwProfile;
} SP_PROPCHANGE_PARAMS;

/* Reads SIUSBXP_DEVICES into the device table and returns the number of images listed. */
static uint32_t ScanDevices(void)
{
    const char *list = getenv("SIUSBXP_DEVICES");
    uint32_t count = 0;
    while (list != NULL && *list != '\0' && count < MAX_DEVICES)
    {
        const char *end = strchr(list, ':');
        size_t length = end ? (size_t)(end - list) : strlen(list);
        Device *device = &devices[count++];
        if (length >= sizeof(device->path))
        {
            length = sizeof(device->path) - 1;
        }
        if (strncmp(device->path, list, length) != 0 || device->path[length] != '\0')
        {
            /* Another logger is attached in this place. */
            free(device->image);
            free(device->queue);
            memset(device, 0, sizeof(Device));
            memcpy(device->path, list, length);
        }
        list = end ? end + 1 : list + length;
    }
    return count;
}

static Device *FromHandle(uint32_t handle)
{
    if (handle == 0 || handle > MAX_DEVICES || !devices[handle - 1].open)
    {
        return NULL;
    }
    return &devices[handle - 1];
}

static void Queue(Device *device, const uint8_t *bytes, long count)
{
    device->queue = realloc(device->queue, device->queued + count);
    memcpy(device->queue + device->queued, bytes, count);
    device->queued += count;
}

static void QueueReply(Device *device, const uint8_t *data, long length)
{
    uint8_t header[3] = { 0x02, (uint8_t)(length & 0xFF), (uint8_t)((length >> 8) & 0xFF) };
    Queue(device, header, 3);
    Queue(device, data, length);
}

static void SaveBlock(Device *device)
{
    FILE *file = fopen(device->path, "r+b");
    if (file != NULL)
    {
        fwrite(device->image, 1, BLOCK_SIZE, file);
        fclose(file);
    }
}

/* Stores a configuration block the way the logger does; returns 0 for a block it ignores. */
static int StoreBlock(Device *device, const uint8_t *block)
{
    uint8_t *stored = device->image;
    int i;
    if (block[1] == 0x00)
    {
        uint8_t kept[BLOCK_SIZE];
        memcpy(kept, stored, BLOCK_SIZE);
        memcpy(stored, block, BLOCK_SIZE);
        stored[0] = kept[0];
        memcpy(stored + 36, kept + 36, 8);
        memcpy(stored + 52, kept + 52, 4);
        memcpy(stored + 108, kept + 108, 4);
        memcpy(stored + 128, kept + 128, 88);
    }
    else if (block[1] == 0x04)
    {
        stored[0] = block[0];
        stored[215] = block[4];
        stored[214] = block[5];
        for (i = 0; i < 4; i++)
        {
            stored[39 - i] = block[8 + i];
            stored[43 - i] = block[12 + i];
            stored[108 + i] = block[16 + i];
            stored[52 + i] = block[52 + i];
        }
        memcpy(stored + 128, block + 128, 86);
    }
    else
    {
        return 0;
    }
    SaveBlock(device);
    return 1;
}

/* Acts on the commands in the input buffer, keeping a command that is not complete yet. */
static void Execute(Device *device)
{
    uint8_t *in = device->input;
    while (device->inputLength >= 3)
    {
        long length = in[1] | (in[2] << 8);
        long used = 3;
        if (in[0] == 0x00 && length == 0xFFFF)
        {
            QueueReply(device, device->image, BLOCK_SIZE);
        }
        else if (in[0] == 0x03 && length == 0xFFFF)
        {
            QueueReply(device, device->image + BLOCK_SIZE, device->imageLength - BLOCK_SIZE);
            device->locked = 1;
        }
        else if (in[0] == 0x01 && length == BLOCK_SIZE)
        {
            uint8_t ack = 0xFF;
            if (device->inputLength < 3 + BLOCK_SIZE)
            {
                return;
            }
            used += BLOCK_SIZE;
            if (StoreBlock(device, in + 3))
            {
                Queue(device, &ack, 1);
            }
        }
        else
        {
            used = device->inputLength;
        }
        memmove(in, in + used, device->inputLength - used);
        device->inputLength -= used;
        if (device->locked)
        {
            device->inputLength = 0;
        }
    }
}

uint32_t SI_GetNumDevices(uint32_t *numDevices)
{
    *numDevices = ScanDevices();
    return SI_SUCCESS;
}

uint32_t SI_GetProductString(uint32_t devId, void *devString, uint32_t flags)
{
    const char *name;
    if (devId >= MAX_DEVICES || devices[devId].path[0] == '\0')
    {
        return SI_DEVICE_NOT_FOUND;
    }
    if (flags != SI_RETURN_DESCRIPTION)
    {
        return SI_INVALID_PARAMETER;
    }
    name = strrchr(devices[devId].path, '/');
    name = name ? name + 1 : devices[devId].path;
    strcpy((char *)devString, name);
    return SI_SUCCESS;
}

uint32_t SI_Open(uint32_t devId, uint32_t *handle)
{
    Device *device;
    FILE *file;
    if (devId >= ScanDevices())
    {
        return SI_DEVICE_NOT_FOUND;
    }
    device = &devices[devId];
    file = fopen(device->path, "rb");
    if (file == NULL)
    {
        return SI_DEVICE_NOT_FOUND;
    }
    fseek(file, 0, SEEK_END);
    device->imageLength = ftell(file);
    fseek(file, 0, SEEK_SET);
    if (device->imageLength < BLOCK_SIZE)
    {
        fclose(file);
        return SI_DEVICE_NOT_FOUND;
    }
    device->image = realloc(device->image, device->imageLength);
    fread(device->image, 1, device->imageLength, file);
    fclose(file);
    device->queued = 0;
    device->inputLength = 0;
    device->open = 1;
    *handle = devId + 1;
    return SI_SUCCESS;
}

uint32_t SI_Close(uint32_t handle)
{
    Device *device = FromHandle(handle);
    if (device == NULL)
    {
        return SI_INVALID_HANDLE;
    }
    device->open = 0;
    return SI_SUCCESS;
}

uint32_t SI_CheckRXQueue(uint32_t handle, uint32_t *bytesInQueue, uint32_t *queueStatus)
{
    Device *device = FromHandle(handle);
    if (device == NULL)
    {
        return SI_INVALID_HANDLE;
    }
    *bytesInQueue = (uint32_t)device->queued;
    *queueStatus = device->queued > 0 ? SI_RX_READY : 0;
    return SI_SUCCESS;
}

uint32_t SI_Read(uint32_t handle, void *buffer, uint32_t bytesToRead, uint32_t *bytesRead, int overlapped)
{
    Device *device = FromHandle(handle);
    uint32_t count;
    if (device == NULL)
    {
        return SI_INVALID_HANDLE;
    }
    count = bytesToRead < device->queued ? bytesToRead : (uint32_t)device->queued;
    memcpy(buffer, device->queue, count);
    memmove(device->queue, device->queue + count, device->queued - count);
    device->queued -= count;
    *bytesRead = count;
    return SI_SUCCESS;
}

uint32_t SI_Write(uint32_t handle, void *buffer, uint32_t bytesToWrite, uint32_t *bytesWritten, int overlapped)
{
    Device *device = FromHandle(handle);
    if (device == NULL)
    {
        return SI_INVALID_HANDLE;
    }
    *bytesWritten = bytesToWrite;
    if (device->locked)
    {
        return SI_SUCCESS;
    }
    if (device->inputLength + bytesToWrite > (long)sizeof(device->input))
    {
        /* Longer than any command the logger knows: not answered. */
        device->inputLength = 0;
        return SI_SUCCESS;
    }
    memcpy(device->input + device->inputLength, buffer, bytesToWrite);
    device->inputLength += bytesToWrite;
    Execute(device);
    return SI_SUCCESS;
}

/* The device information list is the table of attached loggers; its handle is never null. */
void *SetupDiGetClassDevs(void *classGuid, const uint16_t *enumerator, void *hwndParent, uint32_t flags)
{
    static const uint16_t usb[] = { 'U', 'S', 'B', 0 };
    if (enumerator == NULL || memcmp(enumerator, usb, sizeof(usb)) != 0)
    {
        return (void *)-1;
    }
    return devices;
}

int SetupDiEnumDeviceInfo(void *list, uint32_t memberIndex, SP_DEVINFO_DATA *data)
{
    if (list != devices || memberIndex >= ScanDevices())
    {
        return 0;
    }
    data->devInst = memberIndex;
    return 1;
}

int SetupDiGetDeviceInstanceId(void *list, SP_DEVINFO_DATA *data, char *id, int32_t idSize, int32_t *requiredSize)
{
    char text[64];
    int length = snprintf(text, sizeof(text), "USB\\VID_10C4&PID_0002\\%u", data->devInst + 1);
    *requiredSize = length + 1;
    if (list != devices || idSize < length + 1)
    {
        return 0;
    }
    memcpy(id, text, length + 1);
    return 1;
}

int SetupDiSetClassInstallParams(void *list, SP_DEVINFO_DATA *data, SP_PROPCHANGE_PARAMS *params, int32_t paramsSize)
{
    if (list != devices || data->devInst >= MAX_DEVICES || params == NULL || paramsSize < (int32_t)sizeof(SP_PROPCHANGE_PARAMS)
        || params->installFunction != DIF_PROPERTYCHANGE || params->stateChange != DICS_PROPCHANGE)
    {
        return 0;
    }
    devices[data->devInst].restartPending = 1;
    return 1;
}

int SetupDiCallClassInstaller(uint32_t installFunction, void *list, SP_DEVINFO_DATA *data)
{
    Device *device;
    if (installFunction != DIF_PROPERTYCHANGE || list != devices || data->devInst >= MAX_DEVICES
        || !devices[data->devInst].restartPending)
    {
        return 0;
    }
    device = &devices[data->devInst];
    device->restartPending = 0;
    device->locked = 0;
    device->queued = 0;
    device->inputLength = 0;
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *list)
{
    return list == devices;
}
