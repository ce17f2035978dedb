// Stand-in for Windows' named mutex, built in on machines other than Windows, since Mono's
// named mutexes don't reach other processes: a lock on a file in the temp folder, one per X
// display (the session), held until the mutex is disposed or the process ends.
using System.IO;
using System.Runtime.InteropServices;

namespace System.Threading
{
    class Mutex : IDisposable
    {
        [DllImport("libc")] static extern int open(string path, int flags, int mode);
        [DllImport("libc")] static extern int flock(int fd, int operation);
        [DllImport("libc")] static extern int close(int fd);
        const int O_RDWR = 2, O_CREAT = 0x40, LOCK_EX = 2, LOCK_NB = 4;
        readonly int fd;

        public Mutex(bool initiallyOwned, string name, out bool createdNew)
        {
            string file = name.Replace('\\', '_') + Environment.GetEnvironmentVariable("DISPLAY") + ".lock";
            fd = open(Path.Combine(Path.GetTempPath(), file), O_RDWR | O_CREAT, 0x1B6);
            createdNew = fd >= 0 && flock(fd, LOCK_EX | LOCK_NB) == 0;
        }

        public void Dispose() { close(fd); }
    }
}
