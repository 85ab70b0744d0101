/* Stand-in for WinVerifyTrust of Windows' wintrust.dll: hands the Authenticode check of the file to
   `osslsigncode verify`, trusting only the certificate that WINTRUST_CERTIFICATE names (the code-signing
   certificate of stubs/publish.sh, in the role of Windows' trusted root store). A signed, unchanged file
   gives 0; an unsigned or changed one, or one signed by another certificate, doesn't. */
#include <fcntl.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>

#define TRUST_E_SUBJECT_FORM_UNKNOWN 0x800B0003u
#define TRUST_E_SUBJECT_NOT_TRUSTED 0x800B0004u

extern char **environ;

struct file_info { uint32_t cbStruct; const void *path; void *hFile; void *subject; };
struct trust_data { uint32_t cbStruct; void *policy, *sip; uint32_t ui, revocation, unionChoice; struct file_info *file; };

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
    char *certificate = getenv("WINTRUST_CERTIFICATE");
    posix_spawn_file_actions_t quiet;
    pid_t pid;
    int status = -1;
    (void)hwnd; (void)action;
    if (!data || data->unionChoice != 1 || !data->file || !data->file->path)
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    if (!certificate)
        return TRUST_E_SUBJECT_NOT_TRUSTED;
    path_of(data->file->path, path, sizeof path);
    char *argv[] = { "osslsigncode", "verify", "-CAfile", certificate, "-in", path, NULL };
    posix_spawn_file_actions_init(&quiet);
    posix_spawn_file_actions_addopen(&quiet, 1, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_addopen(&quiet, 2, "/dev/null", O_WRONLY, 0);
    if (posix_spawnp(&pid, "osslsigncode", &quiet, NULL, argv, environ) == 0)
        waitpid(pid, &status, 0);
    posix_spawn_file_actions_destroy(&quiet);
    return WIFEXITED(status) && WEXITSTATUS(status) == 0 ? 0 : TRUST_E_SUBJECT_NOT_TRUSTED;
}
