/*
 * Unpacks an embedded zip resource once into a per-version folder under local application data and
 * starts the launcher executable from there. Main names the folder with PayloadId, deletes sibling
 * folders left by other payloads, and extracts only when the launcher or main.py is missing.
 * Extraction runs on a worker thread, and a modal marquee window appears only if it outlasts the
 * delay. Launch forwards the arguments, quoted by JoinArguments and QuoteArgument, and waits for
 * the exit code only when arguments were given. Failures show a message box and return a nonzero
 * code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

internal static class Setup
{
    private const string APP_NAME = "PRILATOR AI Cam";
    private const string PAYLOAD_RESOURCE = "payload.zip";
    private const string ENTRY_EXE = "launcher.exe";
    private const uint MB_ICONERROR = 0x00000010u;
    private const int ATTACH_PARENT_PROCESS = -1;
    /// <summary>
    /// Milliseconds to wait for extraction before showing the preparing window, so short
    /// extractions stay silent.
    /// </summary>
    private const int PROGRESS_DELAY_MS = 1500;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int processId);

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            string here = AppDomain.CurrentDomain.BaseDirectory;

            // 开发/调试时直接在解压出的目录里运行：旁边有源码，直接启动。
            if (File.Exists(Path.Combine(here, "main.py")))
            {
                return Launch(Path.Combine(here, ENTRY_EXE), here, args);
            }

            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The folder is named after the payload size. For example, a 6699-byte payload gives
            // the folder "p1a2b".
            string payloadDir = Path.Combine(localAppData, APP_NAME, PayloadId());
            // The root is the application folder above payloadDir. Every other "p…" folder under
            // it is removed, and the current one is kept.
            CleanupOldPayloads(Path.GetDirectoryName(payloadDir) ?? string.Empty, payloadDir);

            string exe = Path.Combine(payloadDir, ENTRY_EXE);
            // An existing folder is reused only when both the launcher and main.py are present.
            // Otherwise Extract rebuilds it from scratch.
            if (!File.Exists(exe) || !File.Exists(Path.Combine(payloadDir, "main.py")))
            {
                ExtractWithProgress(payloadDir);
            }

            return Launch(exe, payloadDir, args);
        }
        catch (Exception ex)
        {
            MessageBoxW(IntPtr.Zero, "启动失败：" + ex.Message, "PRILATOR AI Cam Setup", MB_ICONERROR);
            return 1;
        }
    }

    // 版本标识：取内置 payload.zip 的大小。
    private static string PayloadId()
    {
        using (Stream rs = Assembly.GetExecutingAssembly().GetManifestResourceStream(PAYLOAD_RESOURCE))
        {
            // A missing resource yields "p0". Extract then throws for that folder instead of
            // unpacking.
            long size = rs?.Length ?? 0L;
            return "p" + size.ToString("x");
        }
    }

    // 解压耗时短的情况下不弹窗（静默）；超过阈值才出现极简准备窗（无取消按钮）。
    private static void ExtractWithProgress(string target)
    {
        // This is set by the worker and read only after it has ended. Either Join returned true,
        // or the preparing window closes only after the worker's Join returns.
        Exception error = null;
        Thread worker = new Thread(() =>
        {
            try { Extract(target); }
            catch (Exception ex) { error = ex; }
        });
        // Background, so a stuck extraction cannot keep the process alive once Main returns.
        worker.IsBackground = true;
        worker.Start();

        // Join returns false when the worker is still running after the delay. Only then does the
        // window block until it finishes.
        if (!worker.Join(PROGRESS_DELAY_MS))
        {
            ShowPreparingWindow(worker);
        }
        if (error != null) throw error;
    }

    private static void ShowPreparingWindow(Thread worker)
    {
        // WinForms 仅用于这个一次性的准备窗口。
        using (System.Windows.Forms.Form form = new System.Windows.Forms.Form())
        {
        form.Text = "PRILATOR AI Cam — 正在准备运行环境";
        form.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        form.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        form.ClientSize = new System.Drawing.Size(400, 104);
        form.ControlBox = false;
        form.TopMost = true;
        form.ShowInTaskbar = true;

        System.Windows.Forms.Label label = new System.Windows.Forms.Label();
        label.Text = "首次运行，正在准备运行环境（约需几秒），请稍候……";
        label.SetBounds(16, 20, 368, 20);

        System.Windows.Forms.ProgressBar bar = new System.Windows.Forms.ProgressBar();
        bar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
        bar.MarqueeAnimationSpeed = 30;
        bar.SetBounds(16, 52, 368, 18);

        form.Controls.Add(label);
        form.Controls.Add(bar);

        // The watcher starts on Shown, so the form's handle exists before BeginInvoke targets it.
        form.Shown += (sender, e) =>
        {
            // 解压线程完成后自动关闭窗口。
            new Thread(() =>
            {
                worker.Join();
                try
                {
                    // Close is marshalled onto the UI thread that owns the form, because this runs
                    // on the watcher thread.
                    form.BeginInvoke((System.Windows.Forms.MethodInvoker)(() => form.Close()));
                }
                catch (Exception) { /* form 已释放则忽略 */ }
            }) { IsBackground = true }.Start();
        };

        form.ShowDialog();
        }
    }

    // 只清理应用目录下以 p 开头的旧版本目录，保留当前版本目录。
    private static void CleanupOldPayloads(string root, string keep)
    {
        try
        {
            if (!Directory.Exists(root)) return;
            foreach (string dir in Directory.GetDirectories(root))
            {
                string name = Path.GetFileName(dir) ?? "";
                // Matches folders whose names begin with 'p' and whose full paths differ from
                // keep, ignoring case and trailing separators. Leftover "….tmp-……" staging folders
                // also begin with 'p' and are removed.
                if (name.Length > 0 && name[0] == 'p' && !Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar).Equals(Path.GetFullPath(keep).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                {
                    // A locked folder is skipped and retried on the next start.
                    try { Directory.Delete(dir, true); } catch (Exception) { /* 占用中就跳过，下次再清 */ }
                }
            }
        }
        catch (Exception) { /* 清理失败不影响启动 */ }
    }

    private static void Extract(string target)
    {
        string parent = Path.GetDirectoryName(target);
        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
        // A unique sibling staging folder, so a failed or concurrent extraction never leaves a
        // partial target.
        string staging = target + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        Directory.CreateDirectory(staging);

        try
        {
            using (Stream rs = Assembly.GetExecutingAssembly().GetManifestResourceStream(PAYLOAD_RESOURCE))
            {
                if (rs == null) throw new InvalidOperationException("安装包数据缺失（内置资源未找到）");
                using (ZipArchive zip = new ZipArchive(rs, ZipArchiveMode.Read))
                {
                    // The trailing separator keeps a sibling path such as "…tmp-abc123x" from
                    // passing the prefix test.
                    string root = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        string dest = Path.GetFullPath(Path.Combine(staging, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                        // An entry whose resolved path falls outside staging, for example through
                        // "..", is skipped.
                        if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue; // 防目录穿越
                        // An entry with an empty Name is a directory entry, so only the folder is
                        // created.
                        if (entry.Name.Length == 0) { Directory.CreateDirectory(dest); continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        using (Stream es = entry.Open()) using (FileStream fs = File.Create(dest)) es.CopyTo(fs);
                    }
                }
            }
            // The old target is replaced only after every entry has been written, and the folder
            // is then renamed into place.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.Move(staging, target);
        }
        catch
        {
            try { Directory.Delete(staging, true); } catch (Exception) { } // 解压失败不留半成品，下次重试
            throw;
        }
    }

    // 启动启动器；带参数运行时等待它退出并原样返回退出码。
    private static int Launch(string exe, string workDir, string[] args)
    {
        if (!File.Exists(exe))
        {
            MessageBoxW(IntPtr.Zero, "找不到启动器：" + exe, "PRILATOR AI Cam Setup", MB_ICONERROR);
            return 3;
        }
        ProcessStartInfo psi = new ProcessStartInfo();
        psi.FileName = exe;
        psi.Arguments = JoinArguments(args);
        psi.WorkingDirectory = workDir;
        psi.UseShellExecute = false;

        // 只用于终端诊断场景：带参数运行时把启动器的控制台连接到父进程的终端。
        bool terminalDiagnostics = args.Length > 0;
        if (terminalDiagnostics) AttachConsole(ATTACH_PARENT_PROCESS);

        Process p = Process.Start(psi);
        if (p == null)
        {
            MessageBoxW(IntPtr.Zero, "启动失败：无法创建进程。", "PRILATOR AI Cam Setup", MB_ICONERROR);
            return 4;
        }
        if (terminalDiagnostics)
        {
            p.WaitForExit();
            // The launcher's exit code becomes Setup's own exit code.
            return p.ExitCode;
        }
        return 0;
    }

    // 把参数拼接成命令行（处理空格与引号）。
    private static string JoinArguments(string[] args)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < args.Length; i++)
        {
            if (i > 0) sb.Append(' ');
            sb.Append(QuoteArgument(args[i]));
        }
        return sb.ToString();
    }

    private static string QuoteArgument(string value)
    {
        // An empty argument becomes a pair of quotes, so it still counts as a separate argument.
        if (value.Length == 0) return "\"\"";
        // Values without spaces, tabs or quotes pass through unchanged. The input say "hi" becomes
        // "say \"hi\"".
        if (value.IndexOfAny(new char[] { ' ', '\t' }) < 0 && value.IndexOf('"') < 0) return value;
        // Backslashes before a quote or the closing quote are doubled, so they stay literal.
        value = Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
        // Trailing backslashes are doubled so they don't escape the closing quote. The input a b\
        // becomes "a b\\".
        return "\"" + Regex.Replace(value, "(\\\\+)$", "$1$1") + "\"";
    }
}
