/*
 * Stand-in for Windows' shlwapi.dll on Linux: only StrCmpLogicalW, the one function that
 * MagicView's FilePathListsHelper imports. Written from that caller's need, not from Windows:
 * UTF-16 strings, case ignored (ASCII letters), runs of digits compared as numbers, so "img2"
 * sorts before "img10". The test build compiles it to shlwapi.dll.so, a name .NET probes for
 * "shlwapi.dll".
 */
#include <stdint.h>

static int is_digit(uint16_t c) { return c >= '0' && c <= '9'; }
static uint16_t fold(uint16_t c) { return (c >= 'A' && c <= 'Z') ? (uint16_t)(c + 32) : c; }

int StrCmpLogicalW(const uint16_t *a, const uint16_t *b)
{
    while (*a && *b)
    {
        if (is_digit(*a) && is_digit(*b))
        {
            const uint16_t *ea, *eb;
            while (*a == '0') a++;
            while (*b == '0') b++;
            for (ea = a; is_digit(*ea); ea++) ;
            for (eb = b; is_digit(*eb); eb++) ;
            /* Without leading zeros, the longer run is the larger number. */
            if (ea - a != eb - b) return ea - a < eb - b ? -1 : 1;
            for (; a < ea; a++, b++)
                if (*a != *b) return *a < *b ? -1 : 1;
            b = eb;
            continue;
        }
        if (fold(*a) != fold(*b)) return fold(*a) < fold(*b) ? -1 : 1;
        a++;
        b++;
    }
    return *a ? 1 : (*b ? -1 : 0);
}
