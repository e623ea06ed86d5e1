/* Stand-in for the Windows logon calls that Impersonator makes (advapi32.dll, and kernel32's
   CloseHandle), built into libadvapi32.so for Mono's DllImport. It checks no password: an existing
   local account logs on with its uid as token, an unknown one fails. */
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

/* Mono maps kernel32.dll to the symbols already loaded, this file's among them. */
int CloseHandle(intptr_t handle)
{
    return 1;
}
