/* Stand-in for the Windows Credential Manager (advapi32.dll's CredReadW, CredWriteW, CredDeleteW and CredFree)
   on machines without Windows. Generic credentials, target name and secret, are kept in one file:
   $HOME/.credential-manager, a line per credential with the UTF-16 target name and the secret in hex.
   Errors are reported through errno, which Mono hands to Marshal.GetLastWin32Error. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_NOT_FOUND 1168
#define ERROR_INVALID_PARAMETER 87
#define CRED_TYPE_GENERIC 1

typedef struct {
    uint32_t Flags, Type;
    uint16_t *TargetName, *Comment;
    uint32_t LastWrittenLow, LastWrittenHigh;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist, AttributeCount;
    void *Attributes;
    uint16_t *TargetAlias, *UserName;
} CREDENTIALW;

typedef struct { char *target, *secret; } Entry; /* both in hex */

static size_t wide_length(const uint16_t *text) { size_t n = 0; while (text[n]) n++; return n; }

static char *to_hex(const uint8_t *bytes, size_t count) {
    char *hex = malloc(count * 2 + 1);
    for (size_t i = 0; i < count; i++) sprintf(hex + i * 2, "%02x", bytes[i]);
    hex[count * 2] = 0;
    return hex;
}

static char *store_path(void) {
    static char path[4096];
    snprintf(path, sizeof path, "%s/.credential-manager", getenv("HOME") ? getenv("HOME") : ".");
    return path;
}

static size_t load(Entry **entries) {
    size_t count = 0, capacity = 8;
    *entries = malloc(capacity * sizeof(Entry));
    FILE *file = fopen(store_path(), "r");
    if (!file) return 0;
    char *target, *secret;
    while (fscanf(file, "%ms %ms", &target, &secret) == 2) {
        if (count == capacity) *entries = realloc(*entries, (capacity *= 2) * sizeof(Entry));
        (*entries)[count++] = (Entry){ target, secret };
    }
    fclose(file);
    return count;
}

static int save(Entry *entries, size_t count) {
    char temporary[4200];
    snprintf(temporary, sizeof temporary, "%s.tmp", store_path());
    FILE *file = fopen(temporary, "w");
    if (!file) return 0;
    for (size_t i = 0; i < count; i++)
        if (entries[i].target) fprintf(file, "%s %s\n", entries[i].target, entries[i].secret);
    return fclose(file) == 0 && rename(temporary, store_path()) == 0;
}

static void release(Entry *entries, size_t count) {
    for (size_t i = 0; i < count; i++) { free(entries[i].target); free(entries[i].secret); }
    free(entries);
}

static long find(Entry *entries, size_t count, const uint16_t *target) {
    char *key = to_hex((const uint8_t *)target, wide_length(target) * 2);
    long found = -1;
    for (size_t i = 0; i < count && found < 0; i++)
        if (entries[i].target && strcmp(entries[i].target, key) == 0) found = (long)i;
    free(key);
    return found;
}

int CredReadW(const uint16_t *target, uint32_t type, uint32_t flags, CREDENTIALW **credential) {
    Entry *entries; size_t count = load(&entries);
    long at = type == CRED_TYPE_GENERIC ? find(entries, count, target) : -1;
    if (at < 0) { release(entries, count); errno = ERROR_NOT_FOUND; return 0; }
    size_t name = (wide_length(target) + 1) * 2, blob = strlen(entries[at].secret) / 2;
    CREDENTIALW *result = calloc(1, sizeof(CREDENTIALW) + name + blob);
    result->Type = type;
    result->TargetName = (uint16_t *)(result + 1);
    memcpy(result->TargetName, target, name);
    result->CredentialBlob = (uint8_t *)result->TargetName + name;
    result->CredentialBlobSize = (uint32_t)blob;
    for (size_t i = 0; i < blob; i++) sscanf(entries[at].secret + i * 2, "%2hhx", &result->CredentialBlob[i]);
    release(entries, count);
    *credential = result;
    return 1;
}

int CredWriteW(const CREDENTIALW *credential, uint32_t flags) {
    if (!credential || credential->Type != CRED_TYPE_GENERIC || !credential->TargetName) { errno = ERROR_INVALID_PARAMETER; return 0; }
    Entry *entries; size_t count = load(&entries);
    long at = find(entries, count, credential->TargetName);
    if (at < 0) {
        entries = realloc(entries, (count + 1) * sizeof(Entry));
        at = (long)count++;
        entries[at].target = to_hex((const uint8_t *)credential->TargetName, wide_length(credential->TargetName) * 2);
    } else free(entries[at].secret);
    entries[at].secret = to_hex(credential->CredentialBlob, credential->CredentialBlobSize);
    int saved = save(entries, count);
    release(entries, count);
    return saved;
}

int CredDeleteW(const uint16_t *target, uint32_t type, uint32_t flags) {
    Entry *entries; size_t count = load(&entries);
    long at = type == CRED_TYPE_GENERIC ? find(entries, count, target) : -1;
    if (at < 0) { release(entries, count); errno = ERROR_NOT_FOUND; return 0; }
    free(entries[at].target); entries[at].target = NULL;
    int saved = save(entries, count);
    release(entries, count);
    return saved;
}

void CredFree(void *buffer) { free(buffer); }
