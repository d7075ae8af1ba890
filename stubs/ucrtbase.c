/* Stand-in for the parts of ucrtbase.dll that the module calls where Windows is not there. It
   links libc, so malloc and free are served under the same mapping. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define TRUNCATE_COUNT SIZE_MAX
#define STRUNCATE 80

/* Copies at most count characters of src into dest, which holds destsz bytes, and always
   terminates dest. With count TRUNCATE_COUNT as much as fits is copied and STRUNCATE tells that
   the source was cut; otherwise a source that does not fit leaves dest empty. */
int strncpy_s(char *dest, size_t destsz, const char *src, size_t count)
{
    if (dest == NULL || destsz == 0) {
        return EINVAL;
    }
    if (src == NULL) {
        dest[0] = '\0';
        return EINVAL;
    }
    size_t length = strnlen(src, count);
    if (length >= destsz) {
        if (count != TRUNCATE_COUNT) {
            dest[0] = '\0';
            return ERANGE;
        }
        memcpy(dest, src, destsz - 1);
        dest[destsz - 1] = '\0';
        return STRUNCATE;
    }
    memcpy(dest, src, length);
    dest[length] = '\0';
    return 0;
}

/* The runtime's exit work that must not end the process: flush every open stream. */
void _cexit(void)
{
    fflush(NULL);
}
