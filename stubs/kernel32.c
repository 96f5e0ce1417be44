/* Stand-in for Windows' kernel32 LoadLibraryEx, which Mono reaches through the dllmap in
   AcademyOffline.exe.config. It loads nothing: it answers a non-null handle for an existing file
   that starts like a PE image ("MZ"), and NULL for anything else. */
#include <stdint.h>
#include <stdio.h>

void *LoadLibraryExW(const uint16_t *path, void *file, uint32_t flags) {
    static char handle;
    char name[4096], magic[2] = {0};
    size_t n = 0;
    for (; *path && n < sizeof name - 4; path++) {
        uint32_t c = *path;
        if (c >= 0xD800 && c < 0xDC00 && path[1] >= 0xDC00 && path[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++path - 0xDC00);
        if (c < 0x80) name[n++] = c;
        else if (c < 0x800) { name[n++] = 0xC0 | c >> 6; name[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { name[n++] = 0xE0 | c >> 12; name[n++] = 0x80 | (c >> 6 & 0x3F); name[n++] = 0x80 | (c & 0x3F); }
        else { name[n++] = 0xF0 | c >> 18; name[n++] = 0x80 | (c >> 12 & 0x3F); name[n++] = 0x80 | (c >> 6 & 0x3F); name[n++] = 0x80 | (c & 0x3F); }
    }
    name[n] = 0;
    FILE *f = fopen(name, "rb");
    if (!f) return NULL;
    size_t got = fread(magic, 1, 2, f);
    fclose(f);
    return got == 2 && magic[0] == 'M' && magic[1] == 'Z' ? &handle : NULL;
}
