/* Stand-in for Windows' GetCurrentPackageFullName (kernel32.dll), which tells a packaged (Store)
   process its package name. Loaded with LD_PRELOAD, so that Mono finds the symbol for the
   program's [DllImport("kernel32.dll")]. By default the process is not packaged (15700,
   APPMODEL_ERROR_NO_PACKAGE); with STUB_PACKAGED=1 it stands for the Store package. */
#include <stdlib.h>
#include <string.h>

static const char full_name[] = "WelsaBex_1.1.0.0_x64__stub";

int GetCurrentPackageFullName(int *length, unsigned short *name)
{
    const char *packaged = getenv("STUB_PACKAGED");
    int need = (int)sizeof full_name, i;
    if (packaged == NULL || strcmp(packaged, "1") != 0) return 15700;
    if (name == NULL || *length < need) { *length = need; return 122; /* ERROR_INSUFFICIENT_BUFFER */ }
    for (i = 0; i < need; i++) name[i] = (unsigned short)full_name[i];
    *length = need;
    return 0;
}
