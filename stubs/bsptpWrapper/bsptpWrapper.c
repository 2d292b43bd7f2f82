/* Stand-in for bsptpWrapper.dll, the camera SDK (PTP/IP found over SSDP) that CameraWifi/WifiCameraWrapper.cs calls
 * for the Wi-Fi cameras other than GoPro. It is not the SDK and talks to no camera: its camera is the folder that the
 * environment variable BSPTP_CAMERA_FOLDER names. SSDPScan finds the camera only while that folder exists,
 * GetFileList lists the folder's files and DownloadFileEntry copies one to the entry's SpoolName. It has only the
 * entry points that WifiCameraReceiver.ReceiveSdk calls; strings are UTF-16, as the declarations' CharSet.Unicode
 * hands them over, and FileEntry is laid out as CameraWifi/FileEntry.cs has it.
 * Build: gcc -shared -fPIC -o bsptpWrapper.dll stubs/bsptpWrapper/bsptpWrapper.c
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <dirent.h>
#include <sys/stat.h>

#define CAMERA_SONY 0
#define STATUS_RECEIVING 0
#define STATUS_DONE 1
#define STATUS_FAILED -1

typedef struct FileEntry
{
    uint32_t Handle;
    uint32_t Size;
    uint16_t *FileName;
    uint16_t *SpoolName;
    struct FileEntry *Next;
} FileEntry;

typedef void (*DownloadCallback)(uint32_t totalSize, uint32_t received, int32_t status);

static int initialized, started, found, transferring;

/* The text converted by iconv (at most twice as many bytes), in a buffer that ends with zeros; NULL if it fails. */
static char *convert(const char *to, const char *from, const char *text, size_t bytes)
{
    char *result = calloc(bytes * 2 + 4, 1), *in = (char *)text, *out = result;
    size_t left = bytes, room = bytes * 2;
    iconv_t converter = iconv_open(to, from);
    if (converter == (iconv_t)-1 || iconv(converter, &in, &left, &out, &room) == (size_t)-1)
    {
        free(result);
        result = NULL;
    }
    if (converter != (iconv_t)-1)
    {
        iconv_close(converter);
    }
    return result;
}

static uint16_t *to_utf16(const char *text)
{
    return (uint16_t *)convert("UTF-16LE", "UTF-8", text, strlen(text));
}

static char *to_utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text != NULL && text[length] != 0)
    {
        length++;
    }
    return text == NULL ? NULL : convert("UTF-8", "UTF-16LE", (const char *)text, length * 2);
}

/* The camera folder's path of a file name (malloc'ed). */
static char *camera_path(const char *name)
{
    const char *folder = getenv("BSPTP_CAMERA_FOLDER");
    char *path = malloc(strlen(folder) + strlen(name) + 2);
    sprintf(path, "%s/%s", folder, name);
    return path;
}

int Init(int cameraType)
{
    started = found = transferring = 0;
    return initialized = cameraType == CAMERA_SONY;
}

void Start(void)
{
    started = initialized;
}

/* Looks for the camera on the network of the adapter's address: here, whether the camera folder exists. */
int SSDPScan(const uint16_t *ssdpIP)
{
    struct stat info;
    const char *folder = getenv("BSPTP_CAMERA_FOLDER");
    found = started && ssdpIP != NULL && folder != NULL && stat(folder, &info) == 0 && S_ISDIR(info.st_mode);
    return found;
}

/* Opens the transfer session with the camera found. */
int Transfer(void)
{
    transferring = found;
    return transferring;
}

/* The camera's files in name order, a chain linked by Next that ReleaseFileEntry frees; NULL without a session. */
FileEntry *GetFileList(void)
{
    struct dirent **names;
    struct stat info;
    FileEntry *first = NULL, **link = &first;
    int count = transferring ? scandir(getenv("BSPTP_CAMERA_FOLDER"), &names, NULL, alphasort) : -1;
    for (int i = 0; i < count; i++)
    {
        char *path = camera_path(names[i]->d_name);
        if (stat(path, &info) == 0 && S_ISREG(info.st_mode))
        {
            FileEntry *entry = calloc(1, sizeof(FileEntry));
            entry->Handle = (uint32_t)i;
            entry->Size = (uint32_t)info.st_size;
            entry->FileName = to_utf16(names[i]->d_name);
            *link = entry;
            link = &entry->Next;
        }
        free(path);
        free(names[i]);
    }
    if (count >= 0)
    {
        free(names);
    }
    return first;
}

void ReleaseFileEntry(FileEntry *entry)
{
    while (entry != NULL)
    {
        FileEntry *next = entry->Next;
        free(entry->FileName);
        free(entry->SpoolName);
        free(entry);
        entry = next;
    }
}

/* Copies the entry's file to its SpoolName, calling back the progress after each block: status 1 once the whole
 * file is copied, -1 if it could not be. */
void DownloadFileEntry(FileEntry *entry, DownloadCallback callback)
{
    char block[65536];
    char *name = to_utf8(entry->FileName), *spool = to_utf8(entry->SpoolName);
    char *path = name != NULL ? camera_path(name) : NULL;
    FILE *source = transferring && path != NULL ? fopen(path, "rb") : NULL;
    FILE *target = source != NULL && spool != NULL ? fopen(spool, "wb") : NULL;
    uint32_t total = 0, received = 0;
    int ok = target != NULL;
    if (ok)
    {
        struct stat info;
        fstat(fileno(source), &info);
        total = (uint32_t)info.st_size;
        for (size_t read; ok && (read = fread(block, 1, sizeof(block), source)) > 0;)
        {
            ok = fwrite(block, 1, read, target) == read;
            received += (uint32_t)read;
            if (ok && received < total)
            {
                callback(total, received, STATUS_RECEIVING);
            }
        }
        ok = fclose(target) == 0 && ok && !ferror(source) && received == total;
    }
    if (source != NULL)
    {
        fclose(source);
    }
    callback(total, received, ok ? STATUS_DONE : STATUS_FAILED);
    free(path);
    free(name);
    free(spool);
}

int Stop(void)
{
    int wasStarted = started;
    started = found = transferring = 0;
    return wasStarted;
}

void Dispose(void)
{
    initialized = started = found = transferring = 0;
}
