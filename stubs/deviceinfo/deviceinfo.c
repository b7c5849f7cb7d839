/*
 * Stand-in for the device's libdeviceinfo.so, which the device's system supplies and this
 * machine lacks. GetDeviceInfo describes this machine as uname and /etc/os-release read it.
 */
#include <stdio.h>
#include <string.h>
#include <sys/utsname.h>

/* Copies the value of KEY= in /etc/os-release into value, without quotes and escaped for JSON. */
static void read_os_release(const char *key, char *value, size_t size)
{
    char line[512];
    size_t key_length = strlen(key);
    FILE *file = fopen("/etc/os-release", "r");

    value[0] = '\0';
    if (file == NULL)
    {
        return;
    }
    while (fgets(line, sizeof line, file) != NULL)
    {
        if (strncmp(line, key, key_length) == 0 && line[key_length] == '=')
        {
            size_t length = 0;
            for (const char *c = line + key_length + 1; *c != '\0' && *c != '\n' && length + 2 < size; c++)
            {
                if (*c == '"' || *c == '\'')
                {
                    continue;
                }
                if (*c == '\\')
                {
                    value[length++] = '\\';
                }
                value[length++] = *c;
            }
            value[length] = '\0';
            break;
        }
    }
    fclose(file);
}

/* Writes a NUL-terminated JSON object into buffer; returns 0, or 1 when it does not fit in size bytes. */
int GetDeviceInfo(char *buffer, int size)
{
    struct utsname system;
    char os_name[128];
    char os_version[128];
    int length;

    if (buffer == NULL || size <= 0 || uname(&system) != 0)
    {
        return 1;
    }
    read_os_release("NAME", os_name, sizeof os_name);
    read_os_release("VERSION_ID", os_version, sizeof os_version);
    length = snprintf(buffer, (size_t)size,
                      "{\"hostName\":\"%s\",\"osName\":\"%s\",\"osVersion\":\"%s\",\"kernelVersion\":\"%s\",\"architecture\":\"%s\"}",
                      system.nodename, os_name, os_version, system.release, system.machine);
    return (length < 0 || length >= size) ? 1 : 0;
}
