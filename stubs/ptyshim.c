/*
 * pty 垫片（LD_PRELOAD）：替身线路是 socat 建的 pty，不是真串口，Mono 的 SerialPort.Open 在其上失败两次：
 *   - 设 DTR/RTS 时的 ioctl(TIOCMGET/TIOCMSET)，pty 答 ENOTTY；
 *   - 有奇偶校验或少于 8 数据位时，glibc 的 tcsetattr 回读设置，见 pty 丢了 PARENB/CSIZE 便返回 EINVAL。
 * 这里让这两个 ioctl 在设备答 ENOTTY 时成功，tcsetattr 直接发 TCSETS* 而不回读。
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int rc;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    rc = real_ioctl(fd, request, arg);
    if (rc < 0 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return rc;
}

int tcsetattr(int fd, int optional_actions, const struct termios *termios_p)
{
    unsigned long request = optional_actions == TCSADRAIN ? TCSETSW
                          : optional_actions == TCSAFLUSH ? TCSETSF
                          : TCSETS;
    /* 内核的 termios 与 glibc 的 termios 开头各字段相同，内核只读这一段 */
    return ioctl(fd, request, termios_p);
}
