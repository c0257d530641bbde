/* Stand-in for Windows' SetupAPI (setupapi.dll) and the devices behind it, under Mono: the four
   calls RpBoard makes. The present devices are the lines of the file that SETUPAPI_DEVICES names,
   one hardware ID a line; none when it is unset or missing. Built as libsetupapi.so; not used on
   Windows. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    uint32_t size;
    uint8_t class_guid[16];
    uint32_t instance;
    uintptr_t reserved;
} DeviceInfo;

typedef struct {
    unsigned count;
    char ids[64][512];
} DeviceSet;

void *SetupDiGetClassDevsW(const void *guid, const void *enumerator, void *parent, uint32_t flags)
{
    (void)guid; (void)enumerator; (void)parent; (void)flags;
    DeviceSet *set = calloc(1, sizeof *set);
    if (!set) return (void *)-1;
    const char *name = getenv("SETUPAPI_DEVICES");
    FILE *file = name ? fopen(name, "r") : NULL;
    if (!file) return set;
    char line[512];
    while (set->count < 64 && fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        if (line[0]) strcpy(set->ids[set->count++], line);
    }
    fclose(file);
    return set;
}

int SetupDiEnumDeviceInfo(DeviceSet *set, uint32_t index, DeviceInfo *info)
{
    if (!set || !info || info->size != sizeof *info || index >= set->count) return 0;
    info->instance = index;
    return 1;
}

/* SPDRP_HARDWAREID (1) only, as a UTF-16 REG_MULTI_SZ (7): the ID, then two terminating zeros. */
int SetupDiGetDeviceRegistryPropertyW(DeviceSet *set, DeviceInfo *info, uint32_t property, uint32_t *type,
                                      uint8_t *data, uint32_t size, uint32_t *required)
{
    if (!set || !info || info->instance >= set->count || property != 1) return 0;
    const char *id = set->ids[info->instance];
    uint32_t length = (uint32_t)strlen(id);
    uint32_t needed = (length + 2) * 2;
    if (type) *type = 7;
    if (required) *required = needed;
    if (!data || size < needed) return 0;
    memset(data, 0, needed);
    for (uint32_t i = 0; i < length; i++) data[i * 2] = (uint8_t)id[i];
    return 1;
}

int SetupDiDestroyDeviceInfoList(DeviceSet *set)
{
    if (!set || set == (void *)-1) return 0;
    free(set);
    return 1;
}
