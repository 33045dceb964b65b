/*
 * Applies a downloaded update package to an installed program and then restarts that program. Main
 * parses --name value arguments and waits up to two minutes for the running program to exit. It
 * checks the package's SHA-256, extracts the package into a fresh staging folder under limits on
 * paths, sizes, entry counts and file names, and requires the main and updater executables to
 * carry a valid Authenticode signature from the expected publisher. Staged files are then copied
 * over the target, with a backup of each file for rollback. On success it starts the updated
 * program, deletes the package and schedules the helper's deletion; on failure it logs the error,
 * shows an error box and tries to restart the old program.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
namespace WpSecurityCheck.Updater;
internal static class Program
{
    /// <summary>
    /// Upper bound on the package file's size on disk: 512 × 1024 × 1024 = 536,870,912 bytes,
    /// checked before hashing.
    /// </summary>
    private const long MaximumPackageBytes = 512L * 1024L * 1024L;
    /// <summary>
    /// Upper bound on the bytes written during extraction, summed over all entries: 1 GiB. It
    /// limits the data actually decompressed, not the sizes the archive headers claim.
    /// </summary>
    private const long MaximumExtractedBytes = 1024L * 1024L * 1024L;
    private const int MaximumArchiveEntries = 4096;
    /// <summary>
    /// 120,000 ms, so the updater waits two minutes for the running program to exit before giving
    /// up.
    /// </summary>
    private const int WaitForApplicationMilliseconds = 120000;
    /// <summary>
    /// Stays null until Main knows the package folder. Log silently does nothing while it is null,
    /// so errors during argument checks reach only the message box.
    /// </summary>
    private static string? _logPath;
    /// <summary>
    /// Used only by ShowError, and only when running on Windows.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int MessageBoxW(nint hWnd, string lpText, string lpCaption, uint uType);
    [STAThread]
    private static int Main(string[] args)
    {
        // These three are declared outside the try so the catch block can hand whatever was parsed
        // before the failure to TryRestartExistingApplication. Any of them may still be null
        // there.
        string? targetDirectory = null;
        string? mainExecutable = null;
        int? parentProcessId = null;
        try
        {
            Dictionary<string, string> options = ParseArguments(args);
            string packagePath = Path.GetFullPath(Require(options, "package"));
            targetDirectory = EnsureDirectoryPath(Require(options, "target"));
            mainExecutable = RequireSimpleFileName(Require(options, "main"), "main");
            // Spaces and dashes are removed first, so a value like "AB-CD…" still passes the
            // 64-hex-digit check further down.
            string expectedHash = NormalizeHash(Require(options, "sha256"));
            string expectedPublisher = Require(options, "publisher").Trim();
            string restartArgument = options.TryGetValue("restart-arg", out var restartValue)
                ? restartValue
                : string.Empty;
            // Without --runner, the helper to delete afterwards is this process's own executable.
            // An empty string makes ScheduleRunnerDeletion do nothing.
            string runnerPath = options.TryGetValue("runner", out var runner)
                ? Path.GetFullPath(runner)
                : Environment.ProcessPath ?? string.Empty;
            if (!int.TryParse(Require(options, "pid"), out int processId) || processId <= 0)
            {
                throw new InvalidDataException("Die Prozess-ID der laufenden Anwendung ist ungültig.");
            }
            parentProcessId = processId;
            // ComputeSha256 returns uppercase hex, so a lowercase expected value is accepted
            // through the case-insensitive comparison further down.
            if (expectedHash.Length != 64 || expectedHash.Any(static c => !Uri.IsHexDigit(c)))
            {
                throw new InvalidDataException("Der erwartete SHA-256-Wert ist ungültig.");
            }
            if (!File.Exists(packagePath))
            {
                throw new FileNotFoundException("Das Update-Paket wurde nicht gefunden.", packagePath);
            }
            if (new FileInfo(packagePath).Length > MaximumPackageBytes)
            {
                throw new InvalidDataException("Das Update-Paket überschreitet die zulässige Maximalgröße.");
            }
            // GetDirectoryName returns null only for a root path, so in practice the log and the
            // work folder sit next to the package.
            string logDirectory = Path.GetDirectoryName(packagePath)
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WpSecurityCheck", "Updates");
            Directory.CreateDirectory(logDirectory);
            _logPath = Path.Combine(logDirectory, "wp-security-check-update.log");
            Log($"Update gestartet. Paket={packagePath}; Ziel={targetDirectory}; PID={processId}");
            // The program's files are replaced only after its process has ended, because Windows
            // keeps a running executable's files locked. A timeout here throws, and no target file
            // is touched.
            WaitForApplicationExit(processId);
            if (!ComputeSha256(packagePath).Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("SHA-256 des Update-Pakets stimmt nicht mit dem Manifest überein.");
            }
            Log("SHA-256 des Update-Pakets ist gültig.");
            // A new GUID-named work folder per run keeps leftovers from an earlier run from
            // colliding with this one. FileMode.CreateNew in extraction would fail on an existing
            // file.
            string work = Path.Combine(logDirectory, $"apply-{Guid.NewGuid():N}");
            string staging = Path.Combine(work, "staging");
            string backup = Path.Combine(work, "backup");
            Directory.CreateDirectory(staging);
            Directory.CreateDirectory(backup);
            try
            {
                ExtractPackageSafely(packagePath, staging);
                VerifyPayload(staging, mainExecutable, expectedPublisher);
                ApplyWithRollback(staging, targetDirectory, backup);
                Log("Update-Dateien wurden erfolgreich installiert.");
            }
            finally
            {
                // This runs after success and after failure alike. Any rollback has already
                // happened inside ApplyWithRollback, so the backups are no longer needed once this
                // point is reached.
                TryDeleteDirectory(work);
            }
            // This checks the installed copy rather than the staged one, because the staging
            // folder has just been deleted.
            string mainPath = Path.Combine(targetDirectory, mainExecutable);
            if (!File.Exists(mainPath))
            {
                throw new FileNotFoundException("Die aktualisierte Anwendung wurde nach dem Kopieren nicht gefunden.", mainPath);
            }
            var startInfo = new ProcessStartInfo
            {
                FileName = mainPath,
                WorkingDirectory = targetDirectory,
                UseShellExecute = true
            };
            if (!string.IsNullOrWhiteSpace(restartArgument))
            {
                startInfo.ArgumentList.Add(restartArgument);
            }
            Process.Start(startInfo);
            Log("Aktualisierte Anwendung wurde neu gestartet.");
            // The package is deleted only after the restart call has returned. A failure before
            // this point leaves the package in place, and the catch block does not delete it.
            TryDelete(packagePath);
            ScheduleRunnerDeletion(runnerPath);
            return 0;
        }
        catch (Exception exception)
        {
            Log("FEHLER: " + exception);
            ShowError(
                "WordPress Security Check – Update",
                "Das Update konnte nicht installiert werden.\n\n" + exception.Message
                + (string.IsNullOrWhiteSpace(_logPath) ? string.Empty : "\n\nProtokoll: " + _logPath)
                + "\n\nDie bisher installierte Version wird nach Möglichkeit wieder gestartet.");
            // If parsing failed before the target or the main name was known, this call finds
            // nulls and starts nothing.
            TryRestartExistingApplication(targetDirectory, mainExecutable, parentProcessId);
            return 1;
        }
    }
    /// <summary>
    /// Best-effort restart after a failed update. Any exception is logged and swallowed so the exit
    /// code 1 from Main still comes through.
    /// </summary>
    private static void TryRestartExistingApplication(string? targetDirectory, string? mainExecutable, int? parentProcessId)
    {
        try
        {
            // Covers the case where the wait timed out: the old process is still alive, so
            // starting another instance would create a second copy.
            if (parentProcessId is > 0 && IsProcessRunning(parentProcessId.Value))
            {
                Log("Die ursprüngliche Anwendung läuft noch; es wird kein zweiter Prozess gestartet.");
                return;
            }
            if (string.IsNullOrWhiteSpace(targetDirectory) || string.IsNullOrWhiteSpace(mainExecutable))
            {
                return;
            }
            string mainPath = Path.Combine(targetDirectory, mainExecutable);
            if (!File.Exists(mainPath))
            {
                return;
            }
            Process.Start(new ProcessStartInfo
            {
                FileName = mainPath,
                WorkingDirectory = targetDirectory,
                UseShellExecute = true
            });
            Log("Vorhandene Anwendung wurde nach fehlgeschlagenem Update erneut gestartet.");
        }
        catch (Exception exception)
        {
            Log("Neustart der vorhandenen Anwendung fehlgeschlagen: " + exception.Message);
        }
    }
    private static bool IsProcessRunning(int processId)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has that ID, which is
            // treated as already exited.
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
    /// <summary>
    /// Reads strictly alternating "--key value" pairs into a case-insensitive map, so "--PID 42"
    /// and "--pid 42" both give pid = "42". A repeated key keeps its last value. A bare "--", a
    /// token without the prefix, or a key with no following value throws.
    /// </summary>
    private static Dictionary<string, string> ParseArguments(string[] args)
    {
        var parsed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < args.Length; index++)
        {
            string key = args[index];
            if (!key.StartsWith("--", StringComparison.Ordinal) || key.Length <= 2)
            {
                throw new InvalidDataException("Unbekanntes Argument: " + key);
            }
            if (++index >= args.Length)
            {
                throw new InvalidDataException("Für " + key + " fehlt ein Wert.");
            }
            parsed[key[2..]] = args[index];
        }
        return parsed;
    }
    private static string Require(IReadOnlyDictionary<string, string> options, string name)
    {
        if (!options.TryGetValue(name, out string? value) || string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidDataException("Pflichtargument --" + name + " fehlt.");
        }
        return value;
    }
    /// <summary>
    /// Accepts only a bare file name. For example, "sub\app.exe" is rejected because GetFileName
    /// returns only "app.exe", which does not equal the input. Surrounding whitespace is trimmed
    /// before the check.
    /// </summary>
    private static string RequireSimpleFileName(string value, string argumentName)
    {
        string name = value.Trim();
        if (!name.Equals(Path.GetFileName(name), StringComparison.Ordinal)
            || name.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]) >= 0)
        {
            throw new InvalidDataException("--" + argumentName + " muss ein einfacher Dateiname sein.");
        }
        return name;
    }
    private static string EnsureDirectoryPath(string path)
    {
        string fullPath = Path.GetFullPath(path);
        if (!Directory.Exists(fullPath))
        {
            throw new DirectoryNotFoundException("Das Installationsverzeichnis wurde nicht gefunden: " + fullPath);
        }
        // Trailing separators are removed so that later code can compare and combine the path the
        // same way on every call. For example, "C:\App\" becomes "C:\App".
        return fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
    private static void WaitForApplicationExit(int processId)
    {
        try
        {
            // If the process is already gone, GetProcessById throws ArgumentException and the wait
            // is skipped.
            using var process = Process.GetProcessById(processId);
            if (!process.WaitForExit(WaitForApplicationMilliseconds))
            {
                throw new TimeoutException("WpSecurityCheck wurde nicht rechtzeitig beendet. Das Update wurde nicht angewendet.");
            }
        }
        catch (ArgumentException)
        {
            // Der ursprüngliche Prozess ist bereits beendet.
        }
    }
    private static string ComputeSha256(string filePath)
    {
        // FileShare.Read lets other readers open the package while it is being hashed, but no
        // writer can change it during the hash.
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var sha256 = SHA256.Create();
        return Convert.ToHexString(sha256.ComputeHash(stream));
    }
    private static string NormalizeHash(string hash)
    {
        return hash.Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Trim();
    }
    /// <summary>
    /// Extracts into the staging folder only entries that pass every check. The first bad entry
    /// throws, and whatever was written so far is left for the caller's cleanup of the work folder.
    /// </summary>
    private static void ExtractPackageSafely(string packagePath, string stagingDirectory)
    {
        using ZipArchive archive = ZipFile.OpenRead(packagePath);
        if (archive.Entries.Count == 0)
        {
            throw new InvalidDataException("Das Update-ZIP ist leer.");
        }
        if (archive.Entries.Count > MaximumArchiveEntries)
        {
            throw new InvalidDataException("Das Update-ZIP enthält ungewöhnlich viele Dateien.");
        }
        string stagingRoot = EnsureTrailingSeparator(Path.GetFullPath(stagingDirectory));
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long extractedBytes = 0;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Null means the name is rooted, contains a colon, or has a "." or ".." segment. An
            // empty result means the entry has no usable name and is skipped.
            string normalized = NormalizeArchiveEntryName(entry.FullName)
                ?? throw new InvalidDataException("Unsicherer Pfad im Update-Paket: " + entry.FullName);
            if (normalized.Length == 0)
            {
                continue;
            }
            // The comparison runs on normalized names and ignores case, so "Resources\a.json" and
            // "resources/A.json" count as the same path.
            if (!seenPaths.Add(normalized))
            {
                throw new InvalidDataException("Doppelter Dateipfad im Update-Paket: " + normalized);
            }
            if (IsSymbolicLink(entry))
            {
                throw new InvalidDataException("Symbolische Links sind im Update-Paket nicht zulässig: " + normalized);
            }
            // This uses the raw name, because normalization has already removed the trailing slash
            // that marks a directory entry.
            bool isDirectory = entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\');
            if (!isDirectory && !IsAllowedPayloadFile(normalized))
            {
                throw new InvalidDataException("Nicht erlaubte Datei im Update-Paket: " + normalized);
            }
            string destination = Path.GetFullPath(Path.Combine(stagingDirectory, normalized.Replace('/', Path.DirectorySeparatorChar)));
            // stagingRoot ends with a separator, so a sibling such as "…\staging2\x" does not pass
            // as being inside "…\staging\".
            if (!destination.StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Datei verlässt das temporäre Update-Verzeichnis: " + normalized);
            }
            if (isDirectory)
            {
                Directory.CreateDirectory(destination);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using Stream source = entry.Open();
            // CreateNew fails if the file already exists, which backs up the duplicate check. The
            // using declarations close both streams at the end of each loop pass.
            using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            byte[] buffer = new byte[81920];
            while (true)
            {
                int read = source.Read(buffer, 0, buffer.Length);
                if (read == 0)
                {
                    break;
                }
                // The total is counted per chunk actually read. The limit is hit partway through a
                // file, before the chunk that crosses it is written.
                extractedBytes += read;
                if (extractedBytes > MaximumExtractedBytes)
                {
                    throw new InvalidDataException("Das entpackte Update überschreitet die zulässige Maximalgröße.");
                }
                output.Write(buffer, 0, read);
            }
        }
    }
    /// <summary>
    /// Requires the main executable and the updater executable to be present in staging. Both must
    /// pass Authenticode with the expected publisher, and the check on the main file runs first.
    /// </summary>
    private static void VerifyPayload(string stagingDirectory, string mainExecutable, string expectedPublisher)
    {
        string mainPath = Path.Combine(stagingDirectory, mainExecutable);
        string updaterPath = Path.Combine(stagingDirectory, "WpSecurityCheck.Updater.exe");
        if (!File.Exists(mainPath))
        {
            throw new InvalidDataException(mainExecutable + " fehlt im Update-Paket.");
        }
        if (!File.Exists(updaterPath))
        {
            throw new InvalidDataException("WpSecurityCheck.Updater.exe fehlt im Update-Paket.");
        }
        AuthenticodeVerificationResult mainResult = AuthenticodeVerifier.Verify(mainPath, expectedPublisher);
        if (!mainResult.IsValid)
        {
            throw new InvalidDataException(mainExecutable + " ist nicht vertrauenswürdig: " + mainResult.Message);
        }
        AuthenticodeVerificationResult updaterResult = AuthenticodeVerifier.Verify(updaterPath, expectedPublisher);
        if (!updaterResult.IsValid)
        {
            throw new InvalidDataException("WpSecurityCheck.Updater.exe ist nicht vertrauenswürdig: " + updaterResult.Message);
        }
        // If the signer name was not determined, the expected publisher is logged instead.
        Log("Authenticode-Prüfung erfolgreich. Herausgeber=" + (mainResult.Publisher ?? expectedPublisher));
    }
    /// <summary>
    /// Copies every staged file to the same relative path under the target. An existing target file
    /// is first copied into the backup tree. If any step throws, the files touched so far are
    /// rolled back and the exception is passed on.
    /// </summary>
    private static void ApplyWithRollback(string stagingDirectory, string targetDirectory, string backupDirectory)
    {
        string stagingRoot = EnsureTrailingSeparator(Path.GetFullPath(stagingDirectory));
        string targetRoot = EnsureTrailingSeparator(Path.GetFullPath(targetDirectory));
        var sourceFiles = Directory.EnumerateFiles(stagingDirectory, "*", SearchOption.AllDirectories).ToList();
        if (sourceFiles.Count == 0)
        {
            throw new InvalidDataException("Das Update-Paket enthält keine Dateien.");
        }
        var applied = new List<string>();
        try
        {
            foreach (string sourcePath in sourceFiles)
            {
                // The enumerated paths come from the staging folder itself. This check and the
                // target check below keep every copy inside the two roots.
                if (!Path.GetFullPath(sourcePath).StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Ungültiger Quelldateipfad im Update-Paket.");
                }
                string relativePath = Path.GetRelativePath(stagingDirectory, sourcePath);
                string targetPath = Path.GetFullPath(Path.Combine(targetDirectory, relativePath));
                if (!targetPath.StartsWith(targetRoot, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Ungültiger Zieldateipfad: " + relativePath);
                }
                string backupPath = Path.Combine(backupDirectory, relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
                if (File.Exists(targetPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                    File.Copy(targetPath, backupPath, overwrite: true);
                }
                // The path is recorded before the copy, so a copy that fails halfway is still
                // restored or removed during rollback.
                applied.Add(relativePath);
                File.Copy(sourcePath, targetPath, overwrite: true);
            }
        }
        catch
        {
            Log("Fehler beim Kopieren. Rücksicherung wird gestartet.");
            Rollback(applied, targetDirectory, backupDirectory);
            throw;
        }
    }
    /// <summary>
    /// Undoes the copies in reverse order. A file with a backup is restored from it, and a file
    /// without one did not exist before and is deleted. A failure on one file is logged and the
    /// loop moves on to the rest.
    /// </summary>
    private static void Rollback(IEnumerable<string> appliedFiles, string targetDirectory, string backupDirectory)
    {
        foreach (string relativePath in appliedFiles.Reverse())
        {
            try
            {
                string targetPath = Path.Combine(targetDirectory, relativePath);
                string backupPath = Path.Combine(backupDirectory, relativePath);
                if (File.Exists(backupPath))
                {
                    File.Copy(backupPath, targetPath, overwrite: true);
                }
                else if (File.Exists(targetPath))
                {
                    File.Delete(targetPath);
                }
            }
            catch (Exception exception)
            {
                Log("Rücksicherung für " + relativePath + " fehlgeschlagen: " + exception.Message);
            }
        }
    }
    /// <summary>
    /// Turns a zip entry name into a forward-slash relative path. For example,
    /// "Resources\\security-rules.json" becomes "Resources/security-rules.json" and "a//b/" becomes
    /// "a/b", while "/x", "C:x" and "../x" give null. Blank names give an empty string.
    /// </summary>
    private static string? NormalizeArchiveEntryName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }
        string normalized = name.Replace('\\', '/').TrimEnd('/');
        if (normalized.Length == 0)
        {
            return string.Empty;
        }
        if (normalized.StartsWith('/') || normalized.Contains(':'))
        {
            return null;
        }
        string[] parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Any(static part => part is "." or ".."))
        {
            return null;
        }
        return string.Join('/', parts);
    }
    /// <summary>
    /// The match is exact and ignores case, on the normalized forward-slash path. Directory entries
    /// do not go through this check.
    /// </summary>
    private static bool IsAllowedPayloadFile(string relativePath)
    {
        return relativePath.Equals("WpSecurityCheck.exe", StringComparison.OrdinalIgnoreCase)
            || relativePath.Equals("WpSecurityCheck.Updater.exe", StringComparison.OrdinalIgnoreCase)
            || relativePath.Equals("Resources/security-rules.json", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Zip tools that record Unix attributes put the file mode in the upper 16 bits of the external
    /// attributes. For example, mode 0xA1FF stored as 0xA1FF0000 gives (&gt;&gt;16) &amp; 0xF000 =
    /// 0xA000, which is the symbolic-link file type.
    /// </summary>
    private static bool IsSymbolicLink(ZipArchiveEntry entry)
    {
        const int fileTypeSymbolicLink = 0xA000;
        int unixType = (entry.ExternalAttributes >> 16) & 0xF000;
        return unixType == fileTypeSymbolicLink;
    }
    private static string EnsureTrailingSeparator(string path)
    {
        // Only DirectorySeparatorChar is checked. Callers pass paths from GetFullPath, which on
        // Windows uses that separator.
        return path.EndsWith(Path.DirectorySeparatorChar) ? path : path + Path.DirectorySeparatorChar;
    }
    /// <summary>
    /// A running executable cannot delete itself on Windows. Instead this starts a hidden cmd that
    /// waits about two seconds (ping with three echoes) and then force-deletes the file, by which
    /// time this process has usually exited.
    /// </summary>
    private static void ScheduleRunnerDeletion(string runnerPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(runnerPath))
            {
                return;
            }
            string fullPath = Path.GetFullPath(runnerPath);
            // The path is placed inside a quoted cmd command line. A quote would end the quoting,
            // and a percent sign would trigger variable expansion.
            if (fullPath.IndexOfAny(['"', '%']) >= 0)
            {
                Log("Temporärer Update-Helper konnte nicht zur Löschung vorgemerkt werden: ungültige Zeichen im Pfad.");
                return;
            }
            // /d skips cmd's AutoRun commands, /c exits after the command runs, and & runs del
            // after ping whatever ping's result.
            string arguments = "/d /c ping 127.0.0.1 -n 3 > nul & del /f /q \"" + fullPath + "\"";
            var startInfo = new ProcessStartInfo
            {
                FileName = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe",
                Arguments = arguments,
                CreateNoWindow = true,
                UseShellExecute = false
            };
            Process.Start(startInfo);
        }
        catch (Exception exception)
        {
            Log("Temporärer Update-Helper konnte nicht zur Löschung vorgemerkt werden: " + exception.Message);
        }
    }
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception)
        {
            Log("Temporäre Datei konnte nicht gelöscht werden: " + exception.Message);
        }
    }
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception exception)
        {
            Log("Temporäres Verzeichnis konnte nicht gelöscht werden: " + exception.Message);
        }
    }
    private static void Log(string message)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_logPath))
            {
                return;
            }
            // Each line starts with an ISO 8601 round-trip timestamp and is appended as UTF-8
            // without a byte-order mark.
            File.AppendAllText(_logPath, $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}", new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }
        catch
        {
            // Das Update-Protokoll darf nie den eigentlichen Vorgang stören.
        }
    }
    private static void ShowError(string title, string text)
    {
        if (OperatingSystem.IsWindows())
        {
            // 0x10 shows the error icon with only an OK button. The call blocks until the user
            // closes the box, so the restart attempt runs after that.
            MessageBoxW(nint.Zero, text, title, 0x00000010);
        }
    }
}
/// <summary>
/// Message holds user-facing text for the failure or success. Publisher is null whenever the signer
/// could not be read.
/// </summary>
internal sealed record AuthenticodeVerificationResult(
    bool IsValid,
    string Message,
    string? Publisher);
internal static class AuthenticodeVerifier
{
    /// <summary>
    /// Action identifier passed to WinVerifyTrust to select its verification policy.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
    private static extern uint WinVerifyTrust(nint hwnd, [In] ref Guid actionId, nint trustData);
    /// <summary>
    /// Checks, in order: running on Windows, the file exists, WinVerifyTrust returns 0, the signer
    /// certificate can be read, and the signer name matches. Each failure returns IsValid false
    /// instead of throwing. A blank expectedPublisher skips the name check, although Main never
    /// passes one.
    /// </summary>
    public static AuthenticodeVerificationResult Verify(string filePath, string expectedPublisher)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new AuthenticodeVerificationResult(false, "Authenticode kann nur unter Windows geprüft werden.", null);
        }
        if (!File.Exists(filePath))
        {
            return new AuthenticodeVerificationResult(false, "Die Datei wurde nicht gefunden.", null);
        }
        uint trustStatus = VerifyTrust(filePath);
        if (trustStatus != 0)
        {
            return new AuthenticodeVerificationResult(false, $"Die Authenticode-Signatur ist ungültig (WinVerifyTrust 0x{trustStatus:X8}).", null);
        }
        string? publisher = null;
        try
        {
            using X509Certificate2 certificate = LoadAuthenticodeCertificate(filePath);
            // The simple name is taken from the signer's subject. If it is blank, the full subject
            // string is compared instead.
            publisher = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            if (string.IsNullOrWhiteSpace(publisher))
            {
                publisher = certificate.Subject;
            }
        }
        catch (CryptographicException)
        {
            return new AuthenticodeVerificationResult(false, "Die Datei besitzt keine auswertbare Authenticode-Signatur.", null);
        }
        if (!string.IsNullOrWhiteSpace(expectedPublisher)
            && (string.IsNullOrWhiteSpace(publisher)
                || !publisher.Equals(expectedPublisher.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            return new AuthenticodeVerificationResult(
                false,
                $"Der Signatur-Herausgeber „{publisher ?? "unbekannt"}“ entspricht nicht dem erwarteten Herausgeber „{expectedPublisher.Trim()}“.",
                publisher);
        }
        return new AuthenticodeVerificationResult(true, "Authenticode-Signatur gültig.", publisher);
    }
    private static X509Certificate2 LoadAuthenticodeCertificate(string filePath)
    {
        // Without this check, the certificate constructor would be tried on files that carry no
        // Authenticode signature.
        if (X509Certificate2.GetCertContentType(filePath) != X509ContentType.Authenticode)
        {
            throw new CryptographicException("Die Datei enthält keine Authenticode-Signatur.");
        }
        return new X509Certificate2(filePath);
    }
    /// <summary>
    /// Builds WINTRUST_FILE_INFO and WINTRUST_DATA in unmanaged memory and calls WinVerifyTrust
    /// without any UI, returning its status code, where 0 means the signature verified. All three
    /// buffers are freed in finally, and the zero checks skip any that were never allocated.
    /// </summary>
    private static uint VerifyTrust(string filePath)
    {
        nint filePathPointer = nint.Zero;
        nint fileInfoPointer = nint.Zero;
        nint trustDataPointer = nint.Zero;
        try
        {
            filePathPointer = Marshal.StringToCoTaskMemUni(filePath);
            var fileInfo = new WinTrustFileInfo
            {
                CbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                FilePath = filePathPointer,
                FileHandle = nint.Zero,
                KnownSubject = nint.Zero
            };
            fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
            var trustData = new WinTrustData
            {
                CbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                PolicyCallbackData = nint.Zero,
                SipClientData = nint.Zero,
                UiChoice = 2, // WTD_UI_NONE
                RevocationChecks = 0, // WTD_REVOKE_NONE
                UnionChoice = 1, // WTD_CHOICE_FILE
                File = fileInfoPointer,
                StateAction = 0,
                StateData = nint.Zero,
                UrlReference = nint.Zero,
                ProvFlags = 0,
                UiContext = 0,
                SignatureSettings = nint.Zero
            };
            trustDataPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustData>());
            Marshal.StructureToPtr(trustData, trustDataPointer, false);
            // The call takes the identifier by ref, and a static readonly field cannot be passed
            // by ref, so it is copied to a local first.
            Guid actionId = GenericVerifyV2;
            return WinVerifyTrust(nint.Zero, ref actionId, trustDataPointer);
        }
        finally
        {
            if (trustDataPointer != nint.Zero)
            {
                Marshal.FreeHGlobal(trustDataPointer);
            }
            if (fileInfoPointer != nint.Zero)
            {
                Marshal.FreeHGlobal(fileInfoPointer);
            }
            if (filePathPointer != nint.Zero)
            {
                Marshal.FreeCoTaskMem(filePathPointer);
            }
        }
    }
    /// <summary>
    /// The field order and types must match the native WINTRUST_FILE_INFO, because the structure is
    /// copied byte for byte with StructureToPtr.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint CbStruct;
        /// <summary>
        /// Points to the UTF-16 copy of the path made with StringToCoTaskMemUni, which must stay
        /// allocated until WinVerifyTrust returns.
        /// </summary>
        public nint FilePath;
        public nint FileHandle;
        public nint KnownSubject;
    }
    /// <summary>
    /// Must mirror the native WINTRUST_DATA field by field. A missing or reordered field would
    /// shift the later fields and change the size stored in CbStruct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint CbStruct;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        /// <summary>
        /// Native union member. UnionChoice 1 makes WinVerifyTrust read it as a pointer to the
        /// file-info structure.
        /// </summary>
        public nint File;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProvFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }
}
