/*
 * Stand-in for icps_metee_dll.dll (the ICPS bit of the Intel CSME firmware, a device) under Mono on Linux, mapped to
 * by the dllmap in the BA's App.config. Built by the BA's project as libicps_metee_dll.so.
 *
 * IsICPSEnabled answers a Win32 BOOL: set where the environment variable ICPS_ENABLED is "1", clear otherwise.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

int32_t IsICPSEnabled(void)
{
    const char *enabled = getenv("ICPS_ENABLED");
    return enabled != NULL && strcmp(enabled, "1") == 0;
}
