/* Stand-in for Bentley's licensing service, which can't be had here: it grants no licence
   and only runs until it is ended. */
#include <unistd.h>

int main(void)
{
    pause();
    return 0;
}
