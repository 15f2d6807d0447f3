/* Stand-in for the Windows libraries kernel32 and Mpr, for running the programs under Mono on
   Linux: only the members that the programs call. Built as libkernel32.so and libMpr.dll.so.
   A path given with '\' is read with '/'. A named event is a file /tmp/<name> ('\' as '_'):
   creating that file signals it. A share "connects" when its path names a folder here. */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include <sys/stat.h>

static char *unix_path(const char *prefix, const char *p, char slash)
{
    char *s = malloc(strlen(prefix) + strlen(p) + 1), *c;
    strcat(strcpy(s, prefix), p);
    for (c = s + strlen(prefix); *c; c++)
        if (*c == '\\')
            *c = slash;
    return s;
}

/* A null key deletes the section, a null value the key; the folder must exist. */
int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    char line[4096], *out = NULL, *path;
    size_t outlen = 0, keylen = key ? strlen(key) : 0;
    int in_sec = 0, found = 0, done = !key || !value;
    FILE *in, *o;
    if (!section)
        return 1;
    path = unix_path("", file, '/');
    in = fopen(path, "r");
    o = open_memstream(&out, &outlen);
    while (in && fgets(line, sizeof line, in)) {
        char *t = line + strspn(line, " \t"), *end, *eq;
        if (*t == '[') {
            if (in_sec && !done)
                done = fprintf(o, "%s=%s\n", key, value) > 0;
            end = strchr(t, ']');
            in_sec = end && (size_t)(end - t - 1) == strlen(section) && !strncasecmp(t + 1, section, end - t - 1);
            found |= in_sec;
        } else if (in_sec && key && (eq = strchr(t, '='))) {
            size_t n = eq - t;
            while (n && (t[n - 1] == ' ' || t[n - 1] == '\t'))
                n--;
            if (n == keylen && !strncasecmp(t, key, n)) {
                if (!done)
                    fprintf(o, "%s=%s\n", key, value);
                done = 1;
                continue;
            }
        }
        if (!(in_sec && !key))
            fputs(line, o);
        if (!strchr(line, '\n'))
            fputc('\n', o);
    }
    if (!done)
        fprintf(o, found ? "%s=%s\n" : "[%3$s]\n%1$s=%2$s\n", key, value, section);
    fclose(o);
    if (in)
        fclose(in);
    o = fopen(path, "w");
    free(path);
    if (o)
        fclose((fwrite(out, 1, outlen, o), o));
    free(out);
    return o != NULL;
}

/* Only auto-reset events are served: a wait that sees the file removes it. */
void *CreateEvent(int attributes, int manualReset, int initialState, const char *name)
{
    char *path = unix_path("/tmp/", name, '_');
    if (initialState)
        fclose(fopen(path, "w"));
    else
        unlink(path);
    return path;
}

unsigned int WaitForSingleObject(void *handle, unsigned int milliseconds)
{
    unsigned int waited = 0;
    while (unlink((char *)handle) != 0) {
        if (milliseconds != 0xFFFFFFFF && waited >= milliseconds)
            return 0x102; /* WAIT_TIMEOUT */
        usleep(10000);
        waited += 10;
    }
    return 0; /* WAIT_OBJECT_0 */
}

int CloseHandle(void *handle)
{
    free(handle);
    return 1;
}

struct netresource {
    int scope, type, displayType, usage;
    char *localName, *remoteName, *comment, *provider;
};

int WNetUseConnection(void *owner, struct netresource *res, const char *password, const char *user,
                      int flags, const char *accessName, const char *bufferSize, const char *result)
{
    struct stat st;
    char *path = unix_path("", res->remoteName, '/');
    int ret = stat(path, &st) == 0 && S_ISDIR(st.st_mode) ? 0 : 67; /* ERROR_BAD_NET_NAME */
    free(path);
    return ret;
}

int WNetCancelConnection2(const char *name, int flags, int force)
{
    return 0;
}
