/* Stand-in for Windows user32.dll, built as libuser32.so for Mono: it presses no key and locks
   nothing, it only prints to stderr what it was asked. */
#include <stdio.h>

void keybd_event(unsigned char vk, unsigned char scan, unsigned int flags, void *extra)
{
    fprintf(stderr, "[user32] keybd_event vk=0x%02X flags=0x%X\n", vk, flags);
}

int LockWorkStation(void)
{
    fprintf(stderr, "[user32] LockWorkStation\n");
    return 1;
}
