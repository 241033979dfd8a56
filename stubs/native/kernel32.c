/* Stand-in for the kernel32 calls LogProcessor makes (see README "Stand-ins"): LoadLibrary,
 * GetProcAddress and FreeLibrary over dlopen/dlsym/dlclose (Windows '\' separators become '/'),
 * and GetPrivateProfileString reading an INI file. Built as libkernel32.so beside LogProcessor. */
#include <dlfcn.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

static char *unix_path(const char *path)
{
    char *copy = strdup(path), *p;
    for (p = copy; *p; p++) if (*p == '\\') *p = '/';
    return copy;
}

void *LoadLibrary(const char *name)
{
    char *path = unix_path(name);
    void *handle = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    free(path);
    if (!handle) errno = ENOENT;
    return handle;
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s)) s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = 0;
    return s;
}

/* The value of key in [section] of the INI file, else def; returns the characters copied. */
int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *file)
{
    char line[4096], *path = unix_path(file);
    const char *value = def ? def : "";
    char found[4096];
    int in_section = 0;
    FILE *f = fopen(path, "r");
    free(path);
    if (f) {
        while (fgets(line, sizeof line, f)) {
            char *l = trim(line), *eq;
            if (*l == '[') {
                char *close = strchr(l, ']');
                if (close) *close = 0;
                in_section = strcasecmp(l + 1, section) == 0;
            } else if (in_section && (eq = strchr(l, '=')) != NULL) {
                *eq = 0;
                if (strcasecmp(trim(l), key) == 0) {
                    strncpy(found, trim(eq + 1), sizeof found - 1);
                    found[sizeof found - 1] = 0;
                    value = found;
                    break;
                }
            }
        }
        fclose(f);
    }
    if (size <= 0) return 0;
    strncpy(ret, value, size - 1);
    ret[size - 1] = 0;
    return (int)strlen(ret);
}
