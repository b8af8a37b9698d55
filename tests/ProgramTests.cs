/*
 * Tests that run setup.exe and launcher.exe under mono, each with its own XDG_DATA_HOME, and check
 * exit codes, the "cwd" and "args" lines on stdout, and the error text on stderr. Run is the
 * single process helper, and Setup wraps it for bin's setup.exe. AppFolder builds app folders from
 * payload files so a test can remove one piece at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Starts the exes that build.sh makes under mono, as a user would, each with its own data home.
public class ProgramTests
{
    /// <summary>
    /// Goes four levels up from the test output directory to the bin folder that build.sh fills.
    /// </summary>
    static readonly string Bin = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../bin"));
    static readonly string Payload = Path.Combine(Bin, "payload");

    static string TempDir() => Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// A null path keeps the inherited PATH.
    /// </summary>
    static (int Code, string Out, string Err) Run(string exe, string dataHome, string? path, params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes each argument as its own entry, so values with spaces and empty
        // strings reach the exe unchanged.
        psi.ArgumentList.Add(exe);
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.Environment["XDG_DATA_HOME"] = dataHome;
        psi.Environment["LD_LIBRARY_PATH"] = Bin;
        // Preloads libuser32.so from Bin, which LD_LIBRARY_PATH makes findable.
        psi.Environment["LD_PRELOAD"] = "libuser32.so";
        if (path != null) psi.Environment["PATH"] = path;
        using var p = Process.Start(psi)!;
        // Stderr is read in the background while stdout is read to the end. Reading them one after
        // the other could deadlock if the child fills the stderr pipe first.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, err.Result);
    }

    static (int Code, string Out, string Err) Setup(string dataHome, params string[] args) =>
        Run(Path.Combine(Bin, "setup.exe"), dataHome, null, args);

    // A folder with launcher.exe and the named files of the payload beside it.
    static string AppFolder(params string[] files)
    {
        string dir = TempDir();
        // launcher.exe is always added. Parent folders are created first so nested names such as
        // python/python.exe can be copied.
        foreach (string f in files.Append("launcher.exe"))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, f))!);
            File.Copy(Path.Combine(Payload, f), Path.Combine(dir, f));
        }
        return dir;
    }

    [Fact]
    public void SetupUnpacksOnceStartsTheAppAndClearsOldFolders()
    {
        string home = TempDir();
        var r = Setup(home);
        Assert.Equal(0, r.Code);
        string appDir = Directory.GetDirectories(home).Single();
        string dir = Directory.GetDirectories(appDir).Single();
        // The folder name is "p" plus the size of payload.zip in hex, so a 4096-byte zip gives
        // "p1000".
        Assert.Equal("p" + new FileInfo(Path.Combine(Bin, "payload.zip")).Length.ToString("x"), Path.GetFileName(dir));
        Assert.True(File.Exists(Path.Combine(dir, "launcher.exe")) && Directory.Exists(Path.Combine(dir, "python")));
        Assert.Contains("cwd " + dir + "\n", r.Out);

        File.WriteAllText(Path.Combine(dir, "kept"), "");
        // On the second run, setup must delete the stale p1 and the .tmp- folder, keep q1, and
        // leave the unpacked folder untouched, which is why kept survives.
        foreach (string old in new[] { "p1", dir + ".tmp-abc123", "q1" }) Directory.CreateDirectory(Path.Combine(appDir, old));
        Assert.Equal(0, Setup(home).Code);
        Assert.True(File.Exists(Path.Combine(dir, "kept")));
        Assert.Equal(new[] { dir, Path.Combine(appDir, "q1") }, Directory.GetDirectories(appDir).Order());

        // Without main.py the folder counts as incomplete, so the next run unpacks it again and
        // kept disappears.
        File.Delete(Path.Combine(dir, "main.py"));
        Assert.Contains("cwd " + dir + "\n", Setup(home).Out);
        Assert.False(File.Exists(Path.Combine(dir, "kept")));
    }

    [Fact]
    public void SetupWithArgumentsPassesThemOnAndReturnsTheExitCode()
    {
        // The empty last argument checks that empty strings are passed through too.
        var r = Setup(TempDir(), "--exit", "7", "a b", "");
        Assert.Equal(7, r.Code);
        Assert.Contains("args [\"--exit\", \"7\", \"a b\", \"\"]", r.Out);
    }

    [Fact]
    public void SetupBesideMainPyRunsInPlace()
    {
        string dir = AppFolder("main.py", "python/python.exe", "python/pythonw.exe");
        File.Copy(Path.Combine(Bin, "setup.exe"), Path.Combine(dir, "setup.exe"));
        string home = TempDir();
        var r = Run(Path.Combine(dir, "setup.exe"), home, null);
        Assert.Equal(0, r.Code);
        Assert.Contains("cwd " + dir + "\n", r.Out);
        // Run in place, setup writes nothing to the data home.
        Assert.Empty(Directory.GetFileSystemEntries(home));

        File.Delete(Path.Combine(dir, "launcher.exe"));
        r = Run(Path.Combine(dir, "setup.exe"), home, null, "x");
        Assert.Equal(3, r.Code);
        // Without launcher.exe, setup exits with 3.
        Assert.Contains("找不到启动器", r.Err);
    }

    [Fact]
    public void SetupReportsAFailedUnpack()
    {
        // Using a plain file as the data home makes the unpack fail, which gives exit code 1.
        string file = Path.Combine(TempDir(), "file");
        File.WriteAllText(file, "");
        var r = Setup(file);
        Assert.Equal(1, r.Code);
        Assert.Contains("启动失败", r.Err);
    }

    [Fact]
    public void LauncherWithArgumentsReturnsTheScriptsExitCode()
    {
        Assert.Equal(5, Run(Path.Combine(Payload, "launcher.exe"), TempDir(), null, "--exit", "5").Code);

        string dir = AppFolder("main.py");
        // This folder has no python subfolder, so the runtime has to be found through the given
        // PATH.
        var r = Run(Path.Combine(dir, "launcher.exe"), TempDir(), Path.Combine(Payload, "python") + ";/usr/bin:/bin", "--exit", "6");
        Assert.Equal(6, r.Code);
        Assert.Contains("cwd " + dir + "\n", r.Out);
    }

    [Fact]
    public void LauncherWithoutArgumentsRunsTheScript()
    {
        var r = Run(Path.Combine(Payload, "launcher.exe"), TempDir(), null);
        Assert.Equal(0, r.Code);
        Assert.Contains("args []", r.Out);

        string dir = AppFolder("main.py", "python/python.exe");
        r = Run(Path.Combine(dir, "launcher.exe"), TempDir(), null);
        Assert.Equal(0, r.Code);
        Assert.Contains("cwd " + dir + "\n", r.Out);
    }

    [Fact]
    public void LauncherFailures()
    {
        // The three failures are checked in order as each missing piece is added: no main.py exits
        // with 2, no runtime with 3, and a runtime that cannot start with 4.
        string dir = AppFolder();
        var r = Run(Path.Combine(dir, "launcher.exe"), TempDir(), null, "x");
        Assert.Equal(2, r.Code);
        Assert.Contains("找不到 main.py", r.Err);

        File.Copy(Path.Combine(Payload, "main.py"), Path.Combine(dir, "main.py"));
        r = Run(Path.Combine(dir, "launcher.exe"), TempDir(), "/usr/bin:/bin", "x");
        Assert.Equal(3, r.Code);
        Assert.Contains("找不到 Python 运行时", r.Err);

        Directory.CreateDirectory(Path.Combine(dir, "python"));
        // An empty python.exe is found but cannot be started.
        File.WriteAllText(Path.Combine(dir, "python", "python.exe"), "");
        r = Run(Path.Combine(dir, "launcher.exe"), TempDir(), null, "x");
        Assert.Equal(4, r.Code);
        Assert.Contains("启动失败", r.Err);
    }
}
