/* Stand-in for the game client Neuz.exe, for running the launcher on this machine: a native
   program (a managed one would show as mono, not Neuz) that does nothing and stays running
   until it is closed. */
#include <unistd.h>

int main(void) {
    for (;;) pause();
}
