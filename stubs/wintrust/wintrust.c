/*
 * Stand-in for Windows' wintrust.dll on Linux: the one call the project makes, WinVerifyTrust
 * over one file, answered by Debian's osslsigncode. Built as libwintrust.so beside the exe, where
 * Mono's DllImport probing finds it for "wintrust.dll". Not used on Windows.
 *
 * `osslsigncode verify -in FILE` checks the Authenticode signature against the file's contents
 * and the signer's chain against the system's CA bundle. Its success answers 0; its failure, or a
 * run that can't start, answers a trust error. The file comes as WINTRUST_DATA holding one
 * WINTRUST_FILE_INFO (dwUnionChoice 1), its path in UTF-16 as Mono marshals CharSet.Unicode.
 */
#include <errno.h>
#include <fcntl.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/wait.h>

typedef int32_t LONG;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

typedef struct { DWORD cbStruct; const WCHAR *pcwszFilePath; void *hFile; void *pgKnownSubject; } WINTRUST_FILE_INFO;

typedef struct {
    DWORD cbStruct;
    void *pPolicyCallbackData, *pSIPClientData;
    DWORD dwUIChoice, fdwRevocationChecks, dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
    /* dwStateAction and the fields after it are not read. */
} WINTRUST_DATA;

#define TRUST_E_SUBJECT_NOT_TRUSTED ((LONG)0x800B0004)

extern char **environ;

/* UTF-16 to UTF-8, surrogate pairs included; the caller frees the result. */
static char *utf8(const WCHAR *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

LONG WinVerifyTrust(void *hwnd, void *pgActionID, WINTRUST_DATA *data)
{
    (void)hwnd; (void)pgActionID;
    if (!data || data->dwUnionChoice != 1 || !data->pFile || !data->pFile->pcwszFilePath)
        return TRUST_E_SUBJECT_NOT_TRUSTED;
    char *path = utf8(data->pFile->pcwszFilePath);
    if (!path) return TRUST_E_SUBJECT_NOT_TRUSTED;
    char *argv[] = { "osslsigncode", "verify", "-in", path, NULL };
    posix_spawn_file_actions_t actions;
    posix_spawn_file_actions_init(&actions);
    posix_spawn_file_actions_addopen(&actions, 1, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_addopen(&actions, 2, "/dev/null", O_WRONLY, 0);
    pid_t pid;
    int status = -1, waited = -1;
    if (posix_spawnp(&pid, "osslsigncode", &actions, NULL, argv, environ) == 0)
        while ((waited = waitpid(pid, &status, 0)) == -1 && errno == EINTR) continue;
    if (waited != pid) status = -1;
    posix_spawn_file_actions_destroy(&actions);
    free(path);
    return status == 0 ? 0 : TRUST_E_SUBJECT_NOT_TRUSTED;
}
