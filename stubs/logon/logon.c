/* Stand-in for the Windows logon API (advapi32 LogonUser, kernel32 CloseHandle) under Mono.
 * LogonUser succeeds only for an account listed in the file named by LOGON_ACCOUNTS, one
 * "DOMAIN\user password" per line, and hands a token for the current Unix user (its uid), which
 * Mono's WindowsIdentity impersonates. Built as libadvapi32.so and libkernel32.so. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

int LogonUser(const char *user, const char *domain, const char *password, int logonType, int provider, intptr_t *token)
{
    const char *path = getenv("LOGON_ACCOUNTS");
    FILE *accounts;
    char line[1024], account[512];
    int found = 0;

    *token = 0;
    snprintf(account, sizeof account, "%s\\%s", domain ? domain : "", user ? user : "");
    if (path == NULL || password == NULL || (accounts = fopen(path, "r")) == NULL) {
        errno = 1326; /* ERROR_LOGON_FAILURE */
        return 0;
    }
    while (!found && fgets(line, sizeof line, accounts) != NULL) {
        char *space = strchr(line, ' ');
        line[strcspn(line, "\r\n")] = '\0';
        if (space == NULL) {
            continue;
        }
        *space = '\0';
        found = strcasecmp(line, account) == 0 && strcmp(space + 1, password) == 0;
    }
    fclose(accounts);
    if (!found) {
        errno = 1326; /* ERROR_LOGON_FAILURE */
        return 0;
    }
    *token = (intptr_t)getuid();
    return 1;
}

int CloseHandle(intptr_t handle)
{
    return 1;
}
