/* Stand-in for Windows' shell32.dll on other systems: SHGetKnownFolderPath, the one function that
   MisaDex's DataAccess calls, answers the user's Downloads folder ($HOME/Downloads) as a UTF-16
   string from malloc, which the runtime frees. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <uchar.h>

int SHGetKnownFolderPath(const void *rfid, uint32_t flags, void *token, char16_t **path)
{
    const char *home = getenv("HOME");
    char folder[4096];
    size_t n = (size_t)snprintf(folder, sizeof folder, "%s/Downloads", home ? home : ".");
    const unsigned char *s = (const unsigned char *)folder;
    char16_t *out = *path = malloc((n + 1) * sizeof(char16_t)); /* UTF-16 takes no more units than UTF-8 bytes */
    while (*s)
    {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= 0xFF >> (more ? more + 2 : 0);
        while (more-- && *s)
            c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000)
        {
            *out++ = (char16_t)(0xD800 | (c - 0x10000) >> 10);
            c = 0xDC00 | (c & 0x3FF);
        }
        *out++ = (char16_t)c;
    }
    *out = 0;
    return 0;
}
