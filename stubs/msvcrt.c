/* Stand-in for the C and C++ runtime functions (msvcrt.dll) that Module1 calls, on the Linux C library. */
#include <stdio.h>
#include <stdlib.h>

void *AllocateMemory(unsigned int size)
{
    return malloc(size);
}

void FreeMemory(void *block)
{
    free(block);
}

void *new(unsigned int size)
{
    return malloc(size);
}

void delete(void *block)
{
    free(block);
}

/* Copies backwards when the target lies above the source, so overlapping ranges come out whole. */
void *memmove(void *target, const void *source, unsigned int count)
{
    unsigned char *to = target;
    const unsigned char *from = source;
    if (to > from)
    {
        while (count-- != 0)
        {
            to[count] = from[count];
        }
    }
    else
    {
        for (unsigned int i = 0; i < count; i++)
        {
            to[i] = from[i];
        }
    }
    return target;
}

/* The C++ exceptions can't cross into .NET here: what failed is printed, and the process ends. */
void ThrowBadAlloc(void)
{
    fprintf(stderr, "bad allocation\n");
    abort();
}

void ThrowLengthError(const char *message)
{
    fprintf(stderr, "length error: %s\n", message);
    abort();
}

void ThrowOutOfRange(const char *message)
{
    fprintf(stderr, "out of range: %s\n", message);
    abort();
}

void _cexit(void)
{
    fflush(NULL);
}

void _amsg_exit(int number)
{
    fprintf(stderr, "runtime error R6%03d\n", number);
    exit(255);
}
