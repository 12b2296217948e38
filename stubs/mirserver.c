/* Stand-in for the Legend of Mir 2 server programs (GameCenter.exe, M2Server.exe, the gates ...), which are a game's
   server that these machines lack: it does nothing and stays running until it is ended, so that 开区工具 can start
   and stop zones here. Build: cc -o stubs/bin/mirserver stubs/mirserver.c, then copy it into a template as GameCenter.exe. */
#include <unistd.h>

int main(void)
{
    for (;;) pause();
}
