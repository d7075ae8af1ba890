/* Stand-in for KERNEL32.dll's EncodePointer and DecodePointer where Windows is not there: a
   pointer is encoded with a secret drawn once per process, and DecodePointer undoes it. */
#include <stdint.h>
#include <sys/random.h>

static uintptr_t secret;

__attribute__((constructor)) static void draw_secret(void)
{
    while (getrandom(&secret, sizeof secret, 0) != sizeof secret || secret == 0) {
    }
}

void *EncodePointer(void *ptr)
{
    return (void *)((uintptr_t)ptr ^ secret);
}

void *DecodePointer(void *ptr)
{
    return (void *)((uintptr_t)ptr ^ secret);
}
