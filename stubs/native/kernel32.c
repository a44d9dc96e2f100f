/* Stand-in for the Windows kernel32.dll, which Linux lacks: the LoadLibrary, GetLastError and
 * FormatMessage that EtpUtilsWrapper.Init calls, on top of the dynamic loader. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdio.h>
#include <string.h>

#define ERROR_MOD_NOT_FOUND 126u

static __thread unsigned int last_error;
static __thread char last_message[512];

static void *open_library(const char *dir, int dir_length, const char *name, const char *suffix)
{
    char path[4096];
    if (dir != NULL)
        snprintf(path, sizeof path, "%.*s/%s%s", dir_length, dir, name, suffix);
    else
        snprintf(path, sizeof path, "%s%s", name, suffix);
    void *library = dlopen(path, RTLD_NOW);
    if (library == NULL)
        snprintf(last_message, sizeof last_message, "%s", dlerror());
    return library;
}

/* Like Windows: the application's directory (where this stand-in was loaded from) first, then the
 * system search. A Windows name such as x.dll is also tried as x.dll.so, Linux's form of it. */
void *LoadLibrary(const char *name)
{
    static const char *suffixes[] = { "", ".so" };
    Dl_info self;
    const char *slash = NULL;
    if (dladdr((void *)LoadLibrary, &self) && self.dli_fname != NULL)
        slash = strrchr(self.dli_fname, '/');

    for (int pass = slash != NULL ? 0 : 1; pass < 2; pass++) {
        for (int i = 0; i < 2; i++) {
            void *library = pass == 0
                ? open_library(self.dli_fname, (int)(slash - self.dli_fname), name, suffixes[i])
                : open_library(NULL, 0, name, suffixes[i]);
            if (library != NULL)
                return library;
        }
    }
    /* Windows' SetLastError: errno is what the marshaller saves after a SetLastError call. */
    errno = last_error = ERROR_MOD_NOT_FOUND;
    return NULL;
}

unsigned int GetLastError(void)
{
    return last_error;
}

/* Writes the loader's message for the last LoadLibrary failure; other codes have no message. */
int FormatMessage(unsigned int flags, const void *source, unsigned int message_id, unsigned int language_id,
                  char *buffer, int size, void *arguments)
{
    (void)flags; (void)source; (void)language_id; (void)arguments;
    if (buffer == NULL || size <= 0 || message_id != last_error || last_error == 0)
        return 0;
    snprintf(buffer, (size_t)size, "%s\r\n", last_message);
    return (int)strlen(buffer);
}
