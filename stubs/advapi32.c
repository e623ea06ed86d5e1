/* Stand-in for the Windows logon calls of advapi32.dll that Impersonator makes, built into
   libadvapi32.so for Mono's DllImport. It checks no password: an existing local account logs on
   with its uid as token, an unknown one fails. */
#include <pwd.h>
#include <stdint.h>
#include <errno.h>

int LogonUser(const char *user, const char *domain, const char *password, int type, int provider, intptr_t *token)
{
    struct passwd *account = getpwnam(user);
    if (!account) {
        errno = 1326; /* ERROR_LOGON_FAILURE */
        return 0;
    }
    *token = account->pw_uid;
    return 1;
}

int DuplicateToken(intptr_t token, int level, intptr_t *duplicate)
{
    *duplicate = token;
    return 1;
}

int RevertToSelf(void)
{
    return 1;
}

/* kernel32's CloseHandle: Mono looks it up among the symbols already loaded, this file's too. */
int CloseHandle(intptr_t handle)
{
    return 1;
}
