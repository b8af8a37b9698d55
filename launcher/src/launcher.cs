/*
 * Runs main.py, which sits beside this executable, with a Python interpreter: the bundled one
 * first, then one found on PATH. Main chooses the interpreter and the mode, Run builds the command
 * line with Quote and JoinArguments and starts the process, FindOnPath searches PATH, and Fail
 * shows errors in a message box. With arguments, the launcher attaches to the parent console, uses
 * python.exe and waits for it. Without arguments, it starts pythonw and returns at once. Exit
 * codes are 2 for a missing script, 3 for a missing interpreter and 4 for a failed start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

internal static class Launcher
{
    private const uint MB_ICONERROR = 0x00000010;
    private const int ATTACH_PARENT_PROCESS = -1;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int processId);

    /// <summary>
    /// Returns the script's exit code only in command-line mode; otherwise it returns 0 on a
    /// successful start, or one of the launcher's own codes.
    /// </summary>
    private static int Main(string[] args)
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        string script = Path.Combine(root, "main.py");
        string bundled = Path.Combine(root, Path.Combine("python", "pythonw.exe"));
        string bundledConsole = Path.Combine(root, Path.Combine("python", "python.exe"));

        if (!File.Exists(script))
        {
            Fail("找不到 main.py，请把本程序放在安装包目录内再运行。");
            return 2;
        }

        if (args.Length > 0)
        {
            // Command-line mode: reuse the parent console and run the
            // console interpreter so output appears.
            AttachConsole(ATTACH_PARENT_PROCESS);
            if (!File.Exists(bundledConsole))
            {
                // FindOnPath returns null when nothing matches, and the next check turns that into
                // exit code 3.
                bundledConsole = FindOnPath("python.exe");
            }
            if (bundledConsole == null)
            {
                Fail("找不到 Python 运行时（python\\python.exe 缺失），请重新获取完整的分发包。");
                return 3;
            }
            return Run(bundledConsole, script, args, true);
        }

        if (!File.Exists(bundled))
        {
            // Fall back to the console interpreter so a missing pythonw
            // still works, then finally to something resolvable on PATH.
            if (File.Exists(bundledConsole))
            {
                bundled = bundledConsole;
            }
            else
            {
                // The first match wins. Windowless names are tried before console names, and names
                // with an extension before bare ones.
                bundled = FindOnPath("pythonw.exe")
                          ?? FindOnPath("python.exe")
                          ?? FindOnPath("pythonw")
                          ?? FindOnPath("python");
            }
        }

        if (bundled == null)
        {
            Fail("找不到 Python 运行时（python\\pythonw.exe 缺失），请重新获取完整的分发包。");
            return 3;
        }

        return Run(bundled, script, args, false);
    }

    private static int Run(string exe, string script, string[] args, bool wait)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo();
        startInfo.FileName = exe;
        // The script path is wrapped in quotes without escaping, but user arguments go through
        // QuoteArgument. For example, arguments ["a b", "c"] give "<root>main.py" "a b" c.
        startInfo.Arguments = Quote(script) + (args.Length > 0 ? " " + JoinArguments(args) : string.Empty);
        startInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
        // The interpreter is started directly, not through the shell. In command-line mode it can
        // then use the console the launcher attached to.
        startInfo.UseShellExecute = false;

        try
        {
            Process process = Process.Start(startInfo);
            if (process == null)
            {
                Fail("启动失败：无法创建进程。");
                return 4;
            }

            if (wait)
            {
                process.WaitForExit();
                return process.ExitCode;
            }

            // In windowed mode the launcher does not wait, so later failures of the script are not
            // reflected in this result.
            return 0;
        }
        catch (Exception ex)
        {
            Fail("启动失败：" + ex.Message);
            return 4;
        }
    }

    private static string Quote(string value)
    {
        return "\"" + value + "\"";
    }

    private static string JoinArguments(string[] args)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < args.Length; i++)
        {
            if (i > 0)
            {
                sb.Append(' ');
            }
            sb.Append(QuoteArgument(args[i]));
        }
        return sb.ToString();
    }

    private static string QuoteArgument(string value)
    {
        // An empty argument must become a pair of quotes, or it would disappear from the command
        // line.
        if (value.Length == 0)
        {
            return "\"\"";
        }

        bool needsQuoting = value.IndexOfAny(new char[] { ' ', '\t' }) >= 0 || value.IndexOf('"') >= 0;
        if (!needsQuoting)
        {
            return value;
        }

        // Wrap in quotes and escape embedded quotes. Backslashes before a quote or the closing
        // quote are doubled, so they stay literal.
        value = Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
        // For example, C:\my dir\ becomes "C:\my dir\\", and a"b becomes "a\"b". A value without
        // spaces, tabs or quotes, such as C:\dir\, is returned unchanged by the earlier check.
        return "\"" + Regex.Replace(value, "(\\\\+)$", "$1$1") + "\"";
    }

    private static string FindOnPath(string name)
    {
        string pathValue = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(pathValue))
        {
            return null;
        }

        // Directories are checked in PATH order. Empty entries are skipped, and entries that make
        // Path.Combine throw are passed over.
        foreach (string dir in pathValue.Split(';'))
        {
            string trimmed = dir.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }
            try
            {
                string candidate = Path.Combine(trimmed, name);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            catch (Exception)
            {
                // Ignore invalid PATH entries.
            }
        }

        return null;
    }

    private static void Fail(string message)
    {
        // The message box has no owner window and blocks until it is dismissed. The caller then
        // returns its own exit code.
        MessageBoxW(IntPtr.Zero, message, "安装程序", MB_ICONERROR);
    }
}
