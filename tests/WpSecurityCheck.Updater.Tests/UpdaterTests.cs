/*
 * Runs the built updater executable as a child process against a temporary folder unique to each
 * test, then checks its exit code, its log file and the install folder. The constructor creates an
 * install folder holding a copied main executable and a settings file, then records its contents.
 * Each test writes a zip package with WritePackage, builds an argument array from the ValidCall
 * template with Arguments, and calls RunUpdater. A refused call must leave no log, while a refused
 * package must be logged. In both cases the install folder must match the recorded contents.
 * Dispose removes the whole temporary root.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
namespace WpSecurityCheck.Updater.Tests;
/// <summary>
/// Each test starts the built updater as a process with real arguments, as the main application
/// does, in a fresh temporary folder holding an install folder and an update package.
/// </summary>
public sealed class UpdaterTests : IDisposable
{
    private const string LogName = "wp-security-check-update.log";
    /// <summary>
    /// Arguments fills the braced placeholders. Each refused-call case is this template with one
    /// Replace applied, so it differs from a valid call in a single spot.
    /// </summary>
    private const string ValidCall = "--package {package} --target {install} --main WpSecurityCheck.exe --sha256 {hash} --publisher Publisher --pid {pid}";
    private static readonly string[] ValidPayload = ["WpSecurityCheck.exe", "WpSecurityCheck.Updater.exe", "Resources/security-rules.json"];
    private readonly string _root = Path.Combine(Path.GetTempPath(), "wp-security-check-updater-" + Guid.NewGuid().ToString("N"));
    private readonly string _install;
    private readonly string _package;
    /// <summary>
    /// Maps each relative path to its file content, taken before any update runs. Tests compare
    /// against it to show the install folder was not changed.
    /// </summary>
    private readonly Dictionary<string, string> _installBefore;
    public UpdaterTests()
    {
        _install = Path.Combine(_root, "install");
        _package = Path.Combine(_root, "update.zip");
        Directory.CreateDirectory(_install);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "WpSecurityCheck.exe"), Path.Combine(_install, "WpSecurityCheck.exe"));
        File.WriteAllText(Path.Combine(_install, "settings.json"), "{}");
        // The snapshot is taken only after both files are in place, so it holds exactly the
        // executable and settings.json.
        _installBefore = ReadInstallFolder();
    }
    public void Dispose()
    {
        // A restarted stand-in may still be writing its started.log, so the deletion is retried.
        for (int attempt = 0; attempt < 20 && Directory.Exists(_root); attempt++)
        {
            try
            {
                Directory.Delete(_root, recursive: true);
            }
            catch (IOException)
            {
                // The loop stops as soon as the root is gone, or after 20 attempts 100 ms apart,
                // about two seconds.
                Thread.Sleep(100);
            }
        }
    }
    [Fact]
    public void Install_WaitsForTheApplication_AcceptsTheHash_AndIsRefusedByAuthenticodeOffWindows()
    {
        string hash = WritePackage(0, ValidPayload);
        using Process application = Process.Start("sleep", "2");
        // The application process sleeps two seconds, and the updater is given its id. The
        // HasExited check after the updater returns shows that the updater waited for that
        // process.
        int exitCode = RunUpdater(Arguments(ValidCall, hash, application.Id));
        Assert.True(application.HasExited);
        // The hash passes, but the Authenticode check cannot succeed off Windows, so the run ends
        // with exit code 1.
        Assert.Equal(1, exitCode);
        string log = File.ReadAllText(Path.Combine(_root, LogName));
        Assert.Contains("Update gestartet", log);
        Assert.Contains("SHA-256 des Update-Pakets ist gültig.", log);
        Assert.Contains("Authenticode kann nur unter Windows geprüft werden.", log);
        Assert.Equal(_installBefore, ReadInstallFolder());
        // Even after that failure, the exited application is started again, no apply-* working
        // folder remains, and the package file is kept.
        Assert.True(WaitForRestart());
        Assert.Empty(Directory.GetDirectories(_root, "apply-*"));
        Assert.True(File.Exists(_package));
    }
    [Theory]
    [InlineData("--package", "stray --package")]
    [InlineData("{pid}", "{pid} --sha256")]
    [InlineData("--publisher Publisher ", "")]
    [InlineData("--pid {pid}", "--pid abc")]
    [InlineData("{hash}", "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcde")]
    [InlineData("--main WpSecurityCheck.exe", "--main sub/WpSecurityCheck.exe")]
    [InlineData("{package}", "{root}/missing.zip")]
    [InlineData("{install}", "{root}/missing")]
    public void RefusedCall_ChangesNothing_AndWritesNoLog(string valid, string refused)
    {
        string hash = WritePackage(0, ValidPayload);
        // An already exited process id lets the updater continue without waiting. The only thing
        // under test is how the arguments are judged.
        int exitCode = RunUpdater(Arguments(ValidCall.Replace(valid, refused), hash, ExitedProcessId()));
        Assert.Equal(1, exitCode);
        Assert.Equal(_installBefore, ReadInstallFolder());
        Assert.False(File.Exists(Path.Combine(_root, LogName)));
    }
    [Theory]
    [InlineData("SHA-256 des Update-Pakets stimmt nicht mit dem Manifest überein.", true, 0, "WpSecurityCheck.exe", "WpSecurityCheck.Updater.exe")]
    [InlineData("Das Update-ZIP ist leer.", false, 0)]
    [InlineData("Unsicherer Pfad im Update-Paket: ../outside.exe", false, 0, "../outside.exe")]
    [InlineData("Unsicherer Pfad im Update-Paket: C:x.exe", false, 0, "C:x.exe")]
    [InlineData("Nicht erlaubte Datei im Update-Paket: evil.dll", false, 0, "evil.dll")]
    [InlineData("Doppelter Dateipfad im Update-Paket: wpsecuritycheck.exe", false, 0, "WpSecurityCheck.exe", "wpsecuritycheck.exe")]
    [InlineData("Symbolische Links sind im Update-Paket nicht zulässig: WpSecurityCheck.exe", false, 0xA1FF, "WpSecurityCheck.exe")]
    [InlineData("WpSecurityCheck.Updater.exe fehlt im Update-Paket.", false, 0, "WpSecurityCheck.exe")]
    public void RefusedPackage_IsLogged_AndLeavesNothingBehind(string message, bool wrongHash, int unixMode, params string[] entries)
    {
        string hash = WritePackage(unixMode, entries);
        // Sixty-four zeros form a well-formed hash that does not match the written package.
        int exitCode = RunUpdater(Arguments(ValidCall, wrongHash ? new string('0', 64) : hash, ExitedProcessId()));
        Assert.Equal(1, exitCode);
        Assert.Contains(message, File.ReadAllText(Path.Combine(_root, LogName)));
        Assert.Equal(_installBefore, ReadInstallFolder());
        // Only the install folder, the package and the log may remain. Any leftover extraction
        // folder or other entry fails the test.
        Assert.Equal(new[] { "install", "update.zip", LogName }, Directory.GetFileSystemEntries(_root).Select(Path.GetFileName).Order());
    }
    [Fact]
    public void FailureWhileTheApplicationRuns_DoesNotStartASecondInstance()
    {
        using Process application = Process.Start("sleep", "30");
        // The malformed hash makes the updater fail while the application process is still
        // running. The process is then killed, and the poll confirms that no restart happened.
        int exitCode = RunUpdater(Arguments(ValidCall, "not-a-hash", application.Id));
        application.Kill();
        Assert.Equal(1, exitCode);
        Assert.False(WaitForRestart());
    }
    private string[] Arguments(string call, string hash, int processId)
    {
        // {root} is replaced after {package} and {install}, because the refused-call cases insert
        // it themselves.
        return call.Replace("{package}", _package).Replace("{install}", _install).Replace("{root}", _root)
            .Replace("{hash}", hash).Replace("{pid}", processId.ToString()).Split(' ');
    }
    private static int RunUpdater(string[] arguments)
    {
        using Process updater = Process.Start(Path.Combine(AppContext.BaseDirectory, "WpSecurityCheck.Updater"), arguments);
        // The updater starts the main application without waiting for it, so the returned exit
        // code belongs to the updater alone.
        updater.WaitForExit();
        return updater.ExitCode;
    }
    private static int ExitedProcessId()
    {
        using Process process = Process.Start("true");
        // Waiting for the process to end ensures the returned id refers to a process that has
        // already ended.
        process.WaitForExit();
        return process.Id;
    }
    /// <summary>
    /// Writes the package with each entry's name as its content, and returns its SHA-256 written
    /// lower-case with dashes, a form the updater normalizes.
    /// </summary>
    private string WritePackage(int unixMode, params string[] entries)
    {
        using (ZipArchive archive = ZipFile.Open(_package, ZipArchiveMode.Create))
        {
            foreach (string name in entries)
            {
                ZipArchiveEntry entry = archive.CreateEntry(name);
                // The Unix mode goes into the upper 16 bits of the external attributes. A mode of
                // 0 leaves those attributes zero.
                entry.ExternalAttributes = unixMode << 16;
                using var writer = new StreamWriter(entry.Open());
                writer.Write(name);
            }
        }
        // BitConverter.ToString gives upper-case hex pairs joined by dashes, such as "AB-CD-…".
        // Lower-casing turns this into "ab-cd-…".
        return BitConverter.ToString(SHA256.HashData(File.ReadAllBytes(_package))).ToLowerInvariant();
    }
    private Dictionary<string, string> ReadInstallFolder()
    {
        // started.log is skipped so that a restart marker does not count as a change to the
        // install folder.
        return Directory.EnumerateFiles(_install, "*", SearchOption.AllDirectories)
            .Where(static path => Path.GetFileName(path) != "started.log")
            .ToDictionary(path => Path.GetRelativePath(_install, path), File.ReadAllText);
    }
    /// <summary>
    /// The updater starts the stand-in without waiting for it, so its started.log is polled for.
    /// </summary>
    private bool WaitForRestart()
    {
        string startedLog = Path.Combine(_install, "started.log");
        // The loop polls 50 times, 100 ms apart, which waits about five seconds before giving up.
        for (int attempt = 0; attempt < 50 && !File.Exists(startedLog); attempt++)
        {
            Thread.Sleep(100);
        }
        return File.Exists(startedLog);
    }
}
