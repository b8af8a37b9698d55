/* Stand-in for the two Windows API calls that setup.exe and launcher.exe make, for running them
   under Mono. MessageBoxW (user32) writes "caption: text" to standard error; AttachConsole
   (kernel32) does nothing, since a process here already shares its parent's terminal. */
#include <stdint.h>
#include <stdio.h>

static void put_utf8(const uint16_t *s)
{
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) {
            fputc(c, stderr);
        } else if (c < 0x800) {
            fputc(0xC0 | c >> 6, stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        } else if (c < 0x10000) {
            fputc(0xE0 | c >> 12, stderr);
            fputc(0x80 | (c >> 6 & 0x3F), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        } else {
            fputc(0xF0 | c >> 18, stderr);
            fputc(0x80 | (c >> 12 & 0x3F), stderr);
            fputc(0x80 | (c >> 6 & 0x3F), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        }
    }
}

int MessageBoxW(void *hWnd, const uint16_t *text, const uint16_t *caption, unsigned int type)
{
    put_utf8(caption);
    fputs(": ", stderr);
    put_utf8(text);
    fputc('\n', stderr);
    fflush(stderr);
    return 1;
}

int AttachConsole(int processId)
{
    return 1;
}
