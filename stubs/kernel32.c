/*
 * Small working replacement for kernel32's GetPrivateProfileString and GetPrivateProfileInt
 * (built as libkernel32.so). Reads the INI as ProgramManager writes it, UTF-16LE with a BOM,
 * or plain ASCII/UTF-8; Mono hands the strings over as UTF-8. Sections and keys are matched
 * without regard to case, values are trimmed, backslashes in the path are taken as folders.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* The file's text as UTF-8, NUL-terminated; NULL when it can't be read. */
static char *read_text(const char *path)
{
    char *unix_path = strdup(path);
    for (char *c = unix_path; *c; c++)
        if (*c == '\\')
            *c = '/';
    FILE *file = fopen(unix_path, "rb");
    free(unix_path);
    if (file == NULL)
        return NULL;
    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    fseek(file, 0, SEEK_SET);
    unsigned char *raw = malloc(size + 2);
    size = (long)fread(raw, 1, size, file);
    fclose(file);
    raw[size] = raw[size + 1] = 0;

    if (size >= 2 && raw[0] == 0xFF && raw[1] == 0xFE) {
        char *text = malloc(size / 2 * 3 + 1), *o = text;
        for (long i = 2; i + 1 < size; i += 2) {
            unsigned long c = raw[i] | raw[i + 1] << 8;
            if (c >= 0xD800 && c < 0xDC00 && i + 3 < size) {
                unsigned long low = raw[i + 2] | raw[i + 3] << 8;
                c = 0x10000 + ((c - 0xD800) << 10) + (low - 0xDC00);
                i += 2;
            }
            if (c < 0x80) {
                *o++ = (char)c;
            } else if (c < 0x800) {
                *o++ = (char)(0xC0 | c >> 6);
                *o++ = (char)(0x80 | (c & 0x3F));
            } else if (c < 0x10000) {
                *o++ = (char)(0xE0 | c >> 12);
                *o++ = (char)(0x80 | (c >> 6 & 0x3F));
                *o++ = (char)(0x80 | (c & 0x3F));
            } else {
                *o++ = (char)(0xF0 | c >> 18);
                *o++ = (char)(0x80 | (c >> 12 & 0x3F));
                *o++ = (char)(0x80 | (c >> 6 & 0x3F));
                *o++ = (char)(0x80 | (c & 0x3F));
            }
        }
        *o = '\0';
        free(raw);
        return text;
    }
    if (size >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF)
        memmove(raw, raw + 3, size - 2);
    return (char *)raw;
}

static char *trim(char *text)
{
    while (isspace((unsigned char)*text))
        text++;
    char *end = text + strlen(text);
    while (end > text && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return text;
}

/* The value of section/key, malloc'd; NULL when there is none. */
static char *find_value(const char *section, const char *key, const char *path)
{
    char *text = read_text(path), *result = NULL;
    if (text == NULL || section == NULL || key == NULL) {
        free(text);
        return NULL;
    }
    int in_section = 0;
    for (char *line = strtok(text, "\r\n"); line != NULL && result == NULL; line = strtok(NULL, "\r\n")) {
        line = trim(line);
        char *close = strchr(line, ']');
        if (line[0] == '[' && close != NULL) {
            *close = '\0';
            in_section = strcasecmp(trim(line + 1), section) == 0;
            continue;
        }
        char *equals = strchr(line, '=');
        if (in_section && equals != NULL && line[0] != ';') {
            *equals = '\0';
            if (strcasecmp(trim(line), key) == 0)
                result = strdup(trim(equals + 1));
        }
    }
    free(text);
    return result;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *path)
{
    char *value = find_value(section, key, path);
    const char *found = value != NULL ? value : (def != NULL ? def : "");
    int length = 0;
    if (size > 0) {
        length = (int)strlen(found);
        if (length > size - 1)
            length = size - 1;
        memcpy(ret, found, length);
        ret[length] = '\0';
    }
    free(value);
    return length;
}

unsigned int GetPrivateProfileInt(const char *section, const char *key, int def, const char *path)
{
    char *value = find_value(section, key, path);
    unsigned int result = (unsigned int)def;
    if (value != NULL && (isdigit((unsigned char)value[0]) || value[0] == '-'))
        result = (unsigned int)strtol(value, NULL, 10);
    free(value);
    return result;
}
