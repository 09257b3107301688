/*
 * Stand-in for kernel32's GetPrivateProfileString, which the tool calls through
 * [DllImport("kernel32")]. Built as bin/Release/libkernel32.so, beside the exe, where Mono finds it.
 * The INI file is read by Debian's iniparser.
 */
#include <stdlib.h>
#include <string.h>
#include <iniparser.h>

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *retVal, int size, const char *filePath)
{
    char *szPath = strdup(filePath);
    char *szEntry = malloc(strlen(section) + strlen(key) + 2);
    const char *szValue = def;
    dictionary *ini;
    char *p;
    int n;

    /* The caller builds the path with backslashes. */
    for (p = szPath; *p; p++)
    {
        if (*p == '\\')
        {
            *p = '/';
        }
    }
    strcpy(szEntry, section);
    strcat(szEntry, ":");
    strcat(szEntry, key);

    /* A missing file, section or key copies the default. */
    ini = iniparser_load(szPath);
    if (ini != NULL)
    {
        szValue = iniparser_getstring(ini, szEntry, def);
    }

    /* At most size-1 bytes are copied, then a NUL; the count copied is returned. */
    n = 0;
    if (size > 0)
    {
        n = strlen(szValue);
        if (n > size - 1)
        {
            n = size - 1;
        }
        memcpy(retVal, szValue, n);
        retVal[n] = '\0';
    }

    if (ini != NULL)
    {
        iniparser_freedict(ini);
    }
    free(szEntry);
    free(szPath);
    return n;
}
