/*
 * Stand-in for Windows' kernel32.dll (firmware and memory) under Mono on Linux, mapped to by the dllmap in the BA's
 * App.config. Built by the BA's project as libkernel32.so.
 *
 * GetSystemFirmwareTable('RSMB') answers the raw SMBIOS data as Windows does: an 8-byte header (calling method,
 * SMBIOS major and minor version, DMI revision, length of the tables) followed by the tables, read from the file that
 * KERNEL32_SMBIOS_TABLES names (default /sys/firmware/dmi/tables/DMI); the version comes from the smbios_entry_point
 * file beside it, where there is one.
 * GetPhysicallyInstalledSystemMemory answers MemTotal of /proc/meminfo.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define RSMB 0x52534D42u
#define RAW_SMBIOS_HEADER_SIZE 8
#define DEFAULT_SMBIOS_TABLES "/sys/firmware/dmi/tables/DMI"

/* Reads a whole file into a new buffer; returns its size, or -1. */
static long read_file(const char *path, unsigned char **data)
{
    FILE *file = fopen(path, "rb");
    if (file == NULL)
        return -1;

    long size = 0, capacity = 4096;
    unsigned char *buffer = malloc(capacity);
    size_t count;
    while (buffer != NULL && (count = fread(buffer + size, 1, capacity - size, file)) > 0) {
        size += (long)count;
        if (size == capacity) {
            unsigned char *larger = realloc(buffer, capacity *= 2);
            if (larger == NULL)
                free(buffer);
            buffer = larger;
        }
    }
    fclose(file);

    if (buffer == NULL)
        return -1;
    *data = buffer;
    return size;
}

/* The SMBIOS version from the entry point beside the tables: "_SM_" (2.x) or "_SM3_" (3.x). */
static void read_version(const char *tables_path, uint8_t version[3])
{
    char path[4096];
    const char *slash = strrchr(tables_path, '/');
    int folder_length = slash == NULL ? 0 : (int)(slash - tables_path + 1);
    snprintf(path, sizeof path, "%.*ssmbios_entry_point", folder_length, tables_path);

    unsigned char *entry_point;
    long size = read_file(path, &entry_point);
    if (size < 0)
        return;
    if (size >= 10 && memcmp(entry_point, "_SM3_", 5) == 0)
        memcpy(version, entry_point + 7, 3);
    else if (size >= 8 && memcmp(entry_point, "_SM_", 4) == 0)
        memcpy(version, entry_point + 6, 2);
    free(entry_point);
}

uint32_t GetSystemFirmwareTable(uint32_t provider, uint32_t table_id, uint8_t *buffer, uint32_t buffer_size)
{
    (void)table_id;
    if (provider != RSMB) {
        errno = EINVAL;
        return 0;
    }

    const char *path = getenv("KERNEL32_SMBIOS_TABLES");
    if (path == NULL || *path == '\0')
        path = DEFAULT_SMBIOS_TABLES;

    unsigned char *tables;
    long length = read_file(path, &tables);
    if (length < 0)
        return 0;

    uint32_t needed = RAW_SMBIOS_HEADER_SIZE + (uint32_t)length;
    if (buffer != NULL && buffer_size >= needed) {
        uint8_t version[3] = { 0, 0, 0 };
        read_version(path, version);
        buffer[0] = 0;
        memcpy(buffer + 1, version, 3);
        for (int i = 0; i < 4; i++)
            buffer[4 + i] = (uint8_t)((uint32_t)length >> (8 * i));
        memcpy(buffer + RAW_SMBIOS_HEADER_SIZE, tables, (size_t)length);
    }
    free(tables);

    /* Like Windows: the size the data needs, also where the buffer is too small for it. */
    return needed;
}

int32_t GetPhysicallyInstalledSystemMemory(uint64_t *total_memory_in_kilobytes)
{
    FILE *meminfo = fopen("/proc/meminfo", "r");
    if (meminfo == NULL)
        return 0;

    char line[256];
    int found = 0;
    unsigned long long kilobytes;
    while (!found && fgets(line, sizeof line, meminfo) != NULL)
        found = sscanf(line, "MemTotal: %llu kB", &kilobytes) == 1;
    fclose(meminfo);

    if (found)
        *total_memory_in_kilobytes = kilobytes;
    return found;
}
