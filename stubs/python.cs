// Stand-in for the app's bundled Windows Python runtime (python\python.exe and pythonw.exe): hands
// its arguments on to this machine's python3, waits and returns its exit code.
using System;
using System.Diagnostics;
using System.Linq;

internal static class Python
{
    private static int Main(string[] args)
    {
        ProcessStartInfo psi = new ProcessStartInfo("python3");
        psi.Arguments = string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
        psi.UseShellExecute = false;
        using (Process p = Process.Start(psi))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
