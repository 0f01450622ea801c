/* Stand-in for the part of Windows' urlmon.dll that the host calls, which Mono lacks.
   Built as liburlmon.so next to the host; it reports the user agent instead of setting it. */
#include <stdio.h>

int UrlMkSetSessionOption(int option, const char *buffer, int length, int reserved)
{
    fprintf(stderr, "urlmon: UrlMkSetSessionOption(0x%x, \"%.*s\")\n", option, length, buffer);
    fflush(stderr);
    return 0; /* S_OK */
}
