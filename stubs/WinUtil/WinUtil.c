/* Native stand-in of WinUtil's Windows file-open dialog: the chosen path is the environment
   variable BROWSE_FILE, and an empty string, as a cancelled dialog gives, when it is unset. */
#include <stdlib.h>

const char *BrowseFile(void)
{
    const char *path = getenv("BROWSE_FILE");
    return path ? path : "";
}
