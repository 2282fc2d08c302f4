/*
 * Stand-in for LORREVEXAgent.dll, the VPN agent, which can't be had here (built as libLORREVEXAgent.so).
 * Plain, but it follows its input: a connection is made by ENPC/ENPC_WOS when host, id and password
 * are all given and ended by ESTP/ESTP_WOS; CheckTrustSite answers 1 once a trust site was added;
 * get_MARS gives this machine's MAC addresses (or the "|"-separated list in LORREVEX_STUB_MACS);
 * PCERT gives the Base64 of the client certificate's password (CERT_PASSWORD, set by the Makefile).
 * Every other check answers 1.
 */
#include <dirent.h>
#include <stdio.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* A BSTR as Mono frees one: malloc'd, a 4-byte byte length, then the UTF-16 text (ASCII in here). */
static uint16_t *make_bstr(const char *text)
{
    size_t n = strlen(text);
    char *block = malloc(4 + 2 * n + 2);
    uint16_t *chars = (uint16_t *)(block + 4);
    *(uint32_t *)block = (uint32_t)(2 * n);
    for (size_t i = 0; i <= n; i++)
        chars[i] = (unsigned char)text[i];
    return chars;
}

/* A VARIANT of type VT_BSTR: vt, three reserved words, then the value. */
typedef struct {
    uint16_t vt, reserved1, reserved2, reserved3;
    void *value;
    void *record;
} stub_variant;

static stub_variant *make_bstr_variant(const char *text)
{
    stub_variant *variant = calloc(1, sizeof(stub_variant));
    variant->vt = 8; /* VT_BSTR */
    variant->value = make_bstr(text);
    return variant;
}

#ifndef CERT_PASSWORD
#error "CERT_PASSWORD must be given, as the Makefile does"
#endif

static int connected;
static char connected_host[1024];
static int trust_site_added;

static int given(const char *text) { return text != NULL && text[0] != '\0'; }

static char *base64(const char *text)
{
    static const char digits[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    size_t n = strlen(text), o = 0;
    char *out = malloc(4 * ((n + 2) / 3) + 1);
    for (size_t i = 0; i < n; i += 3) {
        uint32_t v = (unsigned char)text[i] << 16;
        if (i + 1 < n) v |= (unsigned char)text[i + 1] << 8;
        if (i + 2 < n) v |= (unsigned char)text[i + 2];
        out[o++] = digits[(v >> 18) & 63];
        out[o++] = digits[(v >> 12) & 63];
        out[o++] = i + 1 < n ? digits[(v >> 6) & 63] : '=';
        out[o++] = i + 2 < n ? digits[v & 63] : '=';
    }
    out[o] = '\0';
    return out;
}

static int connect_to(const char *host, const char *id, const char *pwd)
{
    connected = given(host) && given(id) && given(pwd);
    snprintf(connected_host, sizeof connected_host, "%s", connected ? host : "");
    return connected;
}

static int disconnect(void)
{
    connected = 0;
    connected_host[0] = '\0';
    return 1;
}

int INI(void) { return 1; }
int IEI(void) { return 1; }
int IEI2(void) { return 1; }
int IVE(void) { return 1; }
int ISI(void) { return 1; }
int EIF(void) { return 1; }
int CFP(void) { return 1; }
int COSV(void) { return 1; }
int ISD(void) { return 1; }
int REIF(void) { return 1; }
int RESAT(void) { return 1; }
int NascaHealthCheck(void) { return 1; }
int EIF_WOS(void) { return 1; }
int REIF_WOS(void) { return 1; }
int RESAT_WOS(void) { return 1; }
int SEP_ARM(void) { return 1; }
int MPFL_ARM(const char *uri, const char *gw) { return given(uri) && given(gw); }
void DoAfterCitrixInstall(void) {}

const char *IEV(void) { return "1"; }
void *UEI(void) { return make_bstr_variant("1"); }
uint16_t *GCS(void) { return make_bstr("1"); }

int ENPC(const char *host, const char *id, const char *pwd, int type) { (void)type; return connect_to(host, id, pwd); }
int ENPC_WOS(const char *uri, const char *id, const char *pwd) { return connect_to(uri, id, pwd); }
int ISC(void) { return connected; }
int ISC_WOS(void) { return connected; }
int ESTP(void) { return disconnect(); }
int ESTP_WOS(void) { return disconnect(); }
int CSPHONE(const char *host) { return connected && given(host) && strcmp(host, connected_host) == 0; }

void AddTrustSite(void) { trust_site_added = 1; }
void AddTrustSiteLORREVEX(void) { trust_site_added = 1; }
int CheckTrustSite(const char *sites) { (void)sites; return trust_site_added; }

uint16_t *PCERT(void)
{
    char *encoded = base64(CERT_PASSWORD);
    uint16_t *result = make_bstr(encoded);
    free(encoded);
    return result;
}

/* The MAC addresses joined by "|", Base64-encoded, in a VARIANT. */
void *get_MARS(void)
{
    char list[8192] = "";
    const char *fed = getenv("LORREVEX_STUB_MACS");
    if (fed != NULL) {
        snprintf(list, sizeof list, "%s", fed);
    } else {
        DIR *dir = opendir("/sys/class/net");
        struct dirent *entry;
        while (dir != NULL && (entry = readdir(dir)) != NULL) {
            char path[512], mac[64] = "";
            if (entry->d_name[0] == '.')
                continue;
            snprintf(path, sizeof path, "/sys/class/net/%s/address", entry->d_name);
            FILE *file = fopen(path, "r");
            if (file == NULL)
                continue;
            if (fscanf(file, "%63s", mac) == 1 && strcmp(mac, "00:00:00:00:00:00") != 0) {
                if (list[0] != '\0')
                    strncat(list, "|", sizeof list - strlen(list) - 1);
                strncat(list, mac, sizeof list - strlen(list) - 1);
            }
            fclose(file);
        }
        if (dir != NULL)
            closedir(dir);
    }
    char *encoded = base64(list);
    void *result = make_bstr_variant(encoded);
    free(encoded);
    return result;
}
