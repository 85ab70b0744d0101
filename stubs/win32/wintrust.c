/* Stand-in for WinVerifyTrust of Windows' wintrust.dll. It only looks for an Authenticode
   (PKCS#7) signature block in the certificate table of a PE file: NO cryptographic check,
   no certificate chain, no trust decision beyond "a signature block is there". */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define TRUST_E_NOSIGNATURE 0x800B0100u
#define TRUST_E_SUBJECT_FORM_UNKNOWN 0x800B0003u

struct file_info { uint32_t cbStruct; const void *path; void *hFile; void *subject; };
struct trust_data { uint32_t cbStruct; void *policy, *sip; uint32_t ui, revocation, unionChoice; struct file_info *file; };

static uint32_t read32(FILE *f, long at)
{
    unsigned char b[4] = {0};
    if (fseek(f, at, SEEK_SET) != 0 || fread(b, 1, 4, f) != 4)
        return 0;
    return b[0] | b[1] << 8 | b[2] << 16 | (uint32_t)b[3] << 24;
}

/* Mono marshals the path (LPTStr) as UTF-8 here; take UTF-16 as well */
static void path_of(const void *p, char *out, size_t size)
{
    const unsigned char *s = p;
    size_t i = 0;
    if (s[0] && !s[1]) {
        for (; i + 1 < size && (s[2 * i] || s[2 * i + 1]); i++)
            out[i] = (char)s[2 * i];
        out[i] = 0;
    } else {
        strncpy(out, p, size - 1);
        out[size - 1] = 0;
    }
}

uint32_t WinVerifyTrust(void *hwnd, void *action, struct trust_data *data)
{
    char path[4096];
    (void)hwnd; (void)action;
    if (!data || data->unionChoice != 1 || !data->file || !data->file->path)
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    path_of(data->file->path, path, sizeof path);
    FILE *f = fopen(path, "rb");
    if (!f)
        return TRUST_E_NOSIGNATURE;
    uint32_t result = TRUST_E_NOSIGNATURE;
    uint32_t pe = read32(f, 0x3c);
    if ((read32(f, 0) & 0xffff) == 0x5a4d && read32(f, pe) == 0x00004550) {
        uint32_t magic = read32(f, pe + 24) & 0xffff;
        long dir = pe + 24 + (magic == 0x20b ? 112 : 96) + 4 * 8; /* data directory 4: certificates */
        uint32_t offset = read32(f, dir), size = read32(f, dir + 4);
        /* WIN_CERTIFICATE: dwLength, wRevision, wCertificateType 2 = PKCS_SIGNED_DATA */
        if (offset && size >= 8 && (read32(f, offset + 4) >> 16) == 2)
            result = 0;
    }
    fclose(f);
    return result;
}
