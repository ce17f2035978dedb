// Stand-in, built in on machines other than Windows, for the members of Process that the
// program calls. Mono's WaitForExit returns at once for a process that isn't its child, where
// Windows waits; this one watches /proc. The rest is handed on to Mono's Process.
using System.IO;
using System.Threading;

class Process
{
    public int Id;

    public static Process GetCurrentProcess() { return new Process { Id = System.Diagnostics.Process.GetCurrentProcess().Id }; }
    public static Process GetProcessById(int id) { return new Process { Id = System.Diagnostics.Process.GetProcessById(id).Id }; }
    public static void Start(string file, string args) { System.Diagnostics.Process.Start(file, args); }
    public void Kill() { System.Diagnostics.Process.GetProcessById(Id).Kill(); }

    public bool WaitForExit(int ms)
    {
        for (int waited = 0; waited <= ms; waited += 100, Thread.Sleep(100))
        {
            // gone, or a zombie: the state follows the name in brackets
            try { if (File.ReadAllText("/proc/" + Id + "/stat").Split(')')[1].Trim()[0] == 'Z') return true; }
            catch (IOException) { return true; }
        }
        return false;
    }
}
