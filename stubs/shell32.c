/*
 * Stand-in for shell32.dll, the Windows shell, on machines that have none.
 * SHChangeNotify only tells on standard error which event it was given, and returns.
 */
#include <stdio.h>

void SHChangeNotify(unsigned int eventId, unsigned int flags, const void *item1, const void *item2)
{
    fprintf(stderr, "SHChangeNotify: event 0x%08X, flags 0x%X\n", eventId, flags);
}
