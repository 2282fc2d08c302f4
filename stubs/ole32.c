/*
 * Plain stand-in for ole32's CLSIDFromString, StringFromCLSID and CLSIDFromProgID (built as libole32.so).
 * There is no COM class registry here, so every ProgID answers REGDB_E_CLASSNOTREG.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;

#define S_OK 0
#define CO_E_CLASSSTRING ((int)0x800401F3)
#define REGDB_E_CLASSNOTREG ((int)0x80040154)

static void narrow(const uint16_t *wide, char *out, size_t size)
{
    size_t i = 0;
    for (; wide != NULL && wide[i] != 0 && i + 1 < size; i++)
        out[i] = (char)wide[i];
    out[i] = '\0';
}

int CLSIDFromProgID(const uint16_t *progId, GUID *clsid)
{
    (void)progId;
    memset(clsid, 0, sizeof *clsid);
    return REGDB_E_CLASSNOTREG;
}

int CLSIDFromString(const uint16_t *text, GUID *clsid)
{
    char s[64];
    unsigned int d[11];
    int end = 0;
    narrow(text, s, sizeof s);
    memset(clsid, 0, sizeof *clsid);
    if (sscanf(s, "{%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x}%n", &d[0], &d[1], &d[2], &d[3], &d[4], &d[5],
               &d[6], &d[7], &d[8], &d[9], &d[10], &end) != 11 || end != 38 || s[end] != '\0')
        return CO_E_CLASSSTRING;
    clsid->data1 = d[0];
    clsid->data2 = (uint16_t)d[1];
    clsid->data3 = (uint16_t)d[2];
    for (int i = 0; i < 8; i++)
        clsid->data4[i] = (uint8_t)d[3 + i];
    return S_OK;
}

int StringFromCLSID(const GUID *clsid, uint16_t **result)
{
    char s[40];
    snprintf(s, sizeof s, "{%08X-%04X-%04X-%02X%02X-%02X%02X%02X%02X%02X%02X}", clsid->data1, clsid->data2,
             clsid->data3, clsid->data4[0], clsid->data4[1], clsid->data4[2], clsid->data4[3], clsid->data4[4],
             clsid->data4[5], clsid->data4[6], clsid->data4[7]);
    *result = malloc(sizeof(uint16_t) * (strlen(s) + 1));
    for (size_t i = 0; i <= strlen(s); i++)
        (*result)[i] = (unsigned char)s[i];
    return S_OK;
}
