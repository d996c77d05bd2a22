/* Stand-in for the Windows KERNEL32.dll functions that Module1 calls, which Linux does not have. */
#include <stdint.h>
#include <stddef.h>
#include <unistd.h>

static uintptr_t cookie;

/* Pointers are kept XORed with a per-process cookie, so the encoding is undone by the same step. */
static void *code_pointer(void *pointer)
{
    if (cookie == 0)
    {
        cookie = ((uintptr_t)getpid() << 20) ^ (uintptr_t)&cookie;
    }
    return (void *)((uintptr_t)pointer ^ cookie);
}

void *EncodePointer(void *pointer)
{
    return code_pointer(pointer);
}

void *DecodePointer(void *pointer)
{
    return code_pointer(pointer);
}

/* The ANSI code page is taken as ISO-8859-1: each byte is one UTF-16 unit. */
int MultiByteToWideChar(unsigned int codePage, unsigned int flags, const char *text, int count, uint16_t *wide, int size)
{
    if (count <= 0)
    {
        return 0;
    }
    if (wide == NULL)
    {
        return count;
    }
    if (size < count)
    {
        return 0;
    }
    for (int i = 0; i < count; i++)
    {
        wide[i] = (unsigned char)text[i];
    }
    return count;
}
