/*
 * Plain stand-in for the Nasca client's NSDClntIF32.dll (built as libNSDClntIF32.so): IFFunc001 writes
 * the installed build number, taken from NASCA_STUB_BUILD_NO, as UTF-16 into the caller's buffer
 * (120 characters), and answers false when that variable is unset, as on a machine without Nasca.
 */
#include <stdint.h>
#include <stdlib.h>

int IFFunc001(uint16_t *buildNo)
{
    const char *installed = getenv("NASCA_STUB_BUILD_NO");
    if (installed == NULL)
        return 0;
    int i = 0;
    for (; installed[i] != '\0' && i < 119; i++)
        buildNo[i] = (unsigned char)installed[i];
    buildNo[i] = 0;
    return 1;
}
