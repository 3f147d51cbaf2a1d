/*
 * Stand-in for Windows kernel32.dll, for the converter launcher (SharedConverterLauncher) on Linux only.
 * It is not the Windows library: it exports only GetModuleFileName, and only for the running
 * executable (module NULL), whose path it reads from /proc/self/exe. The .NET runtime probes
 * for DllImport("kernel32.dll") on Linux first as "kernel32.dll.so", so the launcher's build
 * compiles this file under that name into the launcher's output folder.
 *
 * The launcher marshals its StringBuilder with CharSet.Unicode, so the buffer holds UTF-16
 * code units. As Windows documents for GetModuleFileNameW: the result is the number of
 * characters copied without the terminating NUL; when the buffer is too small the path is
 * truncated to length - 1 characters plus NUL and length is returned; 0 means failure.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

/* Reads /proc/self/exe into a new NUL-terminated buffer; NULL on failure. */
static char *read_self_exe(void)
{
    size_t size = 4096;
    for (;;)
    {
        char *path = malloc(size);
        if (path == NULL) return NULL;
        ssize_t count = readlink("/proc/self/exe", path, size);
        if (count < 0) { free(path); return NULL; }
        if ((size_t)count < size) { path[count] = '\0'; return path; }
        free(path);
        size *= 2;
    }
}

/* Decodes one UTF-8 sequence at text; stores the code point (U+FFFD if malformed) and returns the bytes used. */
static int decode_utf8(const unsigned char *text, uint32_t *point)
{
    unsigned char lead = text[0];
    int extra;
    uint32_t value, least;
    if (lead < 0x80) { *point = lead; return 1; }
    else if ((lead & 0xE0) == 0xC0) { extra = 1; value = lead & 0x1F; least = 0x80; }
    else if ((lead & 0xF0) == 0xE0) { extra = 2; value = lead & 0x0F; least = 0x800; }
    else if ((lead & 0xF8) == 0xF0) { extra = 3; value = lead & 0x07; least = 0x10000; }
    else { *point = 0xFFFD; return 1; }
    for (int index = 1; index <= extra; index++)
    {
        if ((text[index] & 0xC0) != 0x80) { *point = 0xFFFD; return index; }
        value = (value << 6) | (text[index] & 0x3F);
    }
    if (value < least || value > 0x10FFFF || (value >= 0xD800 && value <= 0xDFFF)) value = 0xFFFD;
    *point = value;
    return extra + 1;
}

uint32_t GetModuleFileName(void *module, uint16_t *name, int32_t length)
{
    if (module != NULL || name == NULL || length <= 0) { errno = EINVAL; return 0; }
    char *path = read_self_exe();
    if (path == NULL) return 0;

    int32_t copied = 0;
    int truncated = 0;
    const unsigned char *text = (const unsigned char *)path;
    while (*text != '\0')
    {
        uint32_t point;
        text += decode_utf8(text, &point);
        uint16_t units[2];
        int count = 1;
        if (point >= 0x10000)
        {
            point -= 0x10000;
            units[0] = (uint16_t)(0xD800 + (point >> 10));
            units[1] = (uint16_t)(0xDC00 + (point & 0x3FF));
            count = 2;
        }
        else units[0] = (uint16_t)point;
        for (int index = 0; index < count; index++)
        {
            if (copied == length - 1) { truncated = 1; break; }
            name[copied++] = units[index];
        }
        if (truncated) break;
    }
    name[copied] = 0;
    free(path);
    return truncated ? (uint32_t)length : (uint32_t)copied;
}
