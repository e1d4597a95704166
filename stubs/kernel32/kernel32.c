/*
 * Stand-in for Windows kernel32 (not on this machine): the two profile calls that
 * LorneTor.Utils.INI_File P/Invokes, done for real on the INI file.
 * Built by test.sh into libkernel32.so; Mono finds it through LD_LIBRARY_PATH.
 * File format: "[Section]" lines, then "Key=Value" lines.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_LINE 1024

/* "[name]" line for section? */
static int is_section(const char *line, const char *section)
{
    size_t n = strlen(section);
    return line[0] == '[' && strncmp(line + 1, section, n) == 0 && line[n + 1] == ']';
}

/* "key=..." line? returns the value or NULL */
static const char *key_value(const char *line, const char *key)
{
    size_t n = strlen(key);
    return (line[0] != '[' && strncmp(line, key, n) == 0 && line[n] == '=') ? line + n + 1 : NULL;
}

long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *path)
{
    char line[MAX_LINE], *out = NULL;
    size_t out_len = 0;
    int in_section = 0, done = 0;
    FILE *f = fopen(path, "r"), *mem = open_memstream(&out, &out_len);

    while (f && fgets(line, sizeof line, f))
    {
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == '[')
        {
            if (in_section && !done) { fprintf(mem, "%s=%s\n", key, val); done = 1; }
            in_section = is_section(line, section);
        }
        else if (in_section && !done && key_value(line, key)) { fprintf(mem, "%s=%s\n", key, val); done = 1; continue; }
        fprintf(mem, "%s\n", line);
    }
    if (!done && !in_section) fprintf(mem, "[%s]\n", section);
    if (!done) fprintf(mem, "%s=%s\n", key, val);
    if (f) fclose(f);
    fclose(mem);

    f = fopen(path, "w");
    if (f) { fwrite(out, 1, out_len, f); fclose(f); }
    free(out);
    return f != NULL;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *path)
{
    char line[MAX_LINE];
    const char *value = def ? def : "";
    int in_section = 0;
    FILE *f = fopen(path, "r");

    while (f && fgets(line, sizeof line, f))
    {
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == '[') in_section = is_section(line, section);
        else if (in_section && key_value(line, key)) { value = key_value(line, key); break; }
    }
    snprintf(ret, size, "%s", value);
    if (f) fclose(f);
    return (int)strlen(ret);
}
