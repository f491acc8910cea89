/*
 * Stand-in for the three kernel32 calls that RawDiskReader makes (CreateFile, ReadFile,
 * SetFilePointerEx), for hosts without Windows. It is built as kernel32.dll.so, the name the .NET
 * loader tries for DllImport("kernel32.dll") on Linux. CreateFile opens the volume path \\.\X:
 * read-only as the NTFS image file named by the setting VORTEX_VOLUME_X (one per drive letter)
 * and returns its file descriptor, which SafeFileHandle closes itself.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

#define INVALID_HANDLE_VALUE ((intptr_t)-1)

/* lpFileName is UTF-16, as CharSet.Unicode marshals it. */
intptr_t CreateFile(const uint16_t *lpFileName, uint32_t dwDesiredAccess, uint32_t dwShareMode,
                    void *lpSecurityAttributes, uint32_t dwCreationDisposition,
                    uint32_t dwFlagsAndAttributes, void *hTemplateFile)
{
    static const uint16_t prefix[] = { '\\', '\\', '.', '\\' };
    char setting[] = "VORTEX_VOLUME_?";
    const char *image;
    int i, fd;

    for (i = 0; i < 4; i++)
    {
        if (lpFileName == NULL || lpFileName[i] != prefix[i])
        {
            errno = ENOENT;
            return INVALID_HANDLE_VALUE;
        }
    }
    if (lpFileName[4] > 0x7F || lpFileName[5] != ':' || lpFileName[6] != 0)
    {
        errno = ENOENT;
        return INVALID_HANDLE_VALUE;
    }
    setting[14] = (char)(lpFileName[4] & ~0x20);
    image = getenv(setting);
    if (image == NULL || *image == '\0')
    {
        errno = ENOENT;
        return INVALID_HANDLE_VALUE;
    }
    fd = open(image, O_RDONLY);
    return fd < 0 ? INVALID_HANDLE_VALUE : (intptr_t)fd;
}

int ReadFile(intptr_t hFile, uint8_t *lpBuffer, uint32_t nNumberOfBytesToRead,
             uint32_t *lpNumberOfBytesRead, void *lpOverlapped)
{
    uint32_t done = 0;
    while (done < nNumberOfBytesToRead)
    {
        ssize_t n = read((int)hFile, lpBuffer + done, nNumberOfBytesToRead - done);
        if (n < 0)
        {
            if (errno == EINTR) continue;
            *lpNumberOfBytesRead = done;
            return 0;
        }
        if (n == 0) break; /* end of the image: a short read, as at the end of a volume */
        done += (uint32_t)n;
    }
    *lpNumberOfBytesRead = done;
    return 1;
}

/* dwMoveMethod: 0 FILE_BEGIN, 1 FILE_CURRENT, 2 FILE_END, the same numbers as SEEK_*. */
int SetFilePointerEx(intptr_t hFile, int64_t liDistanceToMove, int64_t *lpNewFilePointer,
                     uint32_t dwMoveMethod)
{
    off_t pos = lseek((int)hFile, (off_t)liDistanceToMove, (int)dwMoveMethod);
    if (pos < 0) return 0;
    if (lpNewFilePointer != NULL) *lpNewFilePointer = (int64_t)pos;
    return 1;
}
