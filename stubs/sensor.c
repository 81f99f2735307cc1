/* Stand-in for the position sensor at the other end of the serial line: opens a pseudo-terminal,
 * prints the path of its slave side, then for each number read on standard input writes one
 * frame DA b1 b2 b3 b4 EE, b1..b4 being round(number * 65535) as a big-endian 32-bit integer.
 * It exits when its input ends. */
#define _XOPEN_SOURCE 600
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <fcntl.h>
#include <unistd.h>

int main(void)
{
    int master = posix_openpt(O_RDWR | O_NOCTTY);
    if (master < 0 || grantpt(master) || unlockpt(master)) {
        perror("pty");
        return 1;
    }
    printf("%s\n", ptsname(master));
    fflush(stdout);
    double number;
    while (scanf("%lf", &number) == 1) {
        uint32_t value = (uint32_t)(int32_t)lround(number * 65535);
        unsigned char frame[6] = { 0xDA, value >> 24, value >> 16, value >> 8, value, 0xEE };
        if (write(master, frame, sizeof frame) != sizeof frame) {
            perror("write");
            return 1;
        }
    }
    return 0;
}
