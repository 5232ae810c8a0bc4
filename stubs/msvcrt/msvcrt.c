/* Stand-in for the Windows C runtime (msvcrt.dll), which this machine lacks.
   operator new and delete get their MSVC names from msvcrt.ld; free, malloc and
   strncpy come from the C library that this links. */
#include <stdlib.h>

void *msvcrt_new(unsigned int size)
{
    return malloc(size);
}

void msvcrt_delete(void *p)
{
    free(p);
}
