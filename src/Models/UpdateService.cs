/*
 * Finds a newer release, downloads and verifies it, then hands installation to a detached Windows
 * command script. Callers run CheckForUpdateAsync, then DownloadAsync, then ApplyUpdate, and then
 * must exit, because every script first waits for this process ID to disappear. Version comparison
 * relies on ParseVersion and Normalize turning missing parts into zero.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using WatermarkDesktop.Controllers;
using Version = System.Version;

namespace WatermarkDesktop.Models;

/// <summary>
/// Автоматичне оновлення застосунку: перевірка наявності нової версії, завантаження,
/// перевірка цілісності (SHA-256) та встановлення.
/// Реалізовано лише для Windows — на інших системах <see cref="IsSupported"/> дорівнює false.
/// </summary>
public static class UpdateService
{
    /// <summary>Поточна версія застосунку.</summary>
    public static Version CurrentVersion { get; } = GetCurrentVersion();

    /// <summary>Тека для тимчасових файлів оновлення.</summary>
    public static string WorkDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WatermarkDesktop", "Updates");

    /// <summary>
    /// When this is false, CheckForUpdateAsync returns null and ApplyUpdate throws, since the
    /// scripts need cmd.exe, tasklist and robocopy.
    /// </summary>
    public static bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>Тека, з якої запущено застосунок (куди і встановлюється оновлення).</summary>
    public static string InstallDirectory
    {
        get
        {
            // ProcessPath can be null. The fallback trims the trailing separator so it has the
            // same form GetDirectoryName returns.
            var processPath = Environment.ProcessPath;
            return Path.GetDirectoryName(processPath)
                   ?? AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        }
    }

    // Аргументи інсталятора за замовчуванням, якщо сервер їх не надає.
    private const string DefaultInstallerArgs = "/VERYSILENT /NORESTART /SUPPRESSMSGBOXES /SP-";
    private const string RelaunchFlag = "/RESTARTAPP";

    /// <summary>
    /// Last line of every script: deletes the running script file, since %~f0 is its full path.
    /// </summary>
    private const string SelfDelete = "(goto) 2>nul & del \"%~f0\"";

    private static readonly Lazy<HttpClient> DownloadClient = new(() =>
    {
        var client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 5,
            ConnectTimeout = TimeSpan.FromSeconds(15),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        })
        {
            // There is no overall timeout, so a long download is not cut off; only the connect
            // timeout and the caller's token stop it.
            Timeout = Timeout.InfiniteTimeSpan
        };
        return client;
    });

    /// <summary>
    /// Перевіряє наявність оновлення. Повертає метадані, якщо на сервері нова версія,
    /// або <c>null</c>, якщо оновлення немає / пристрій оновлень не підтримується.
    /// </summary>
    public static async Task<UpdateInfo> CheckForUpdateAsync()
    {
        if (!IsSupported)
            return null;

        // A missing reply, an empty URL or an unparseable version all mean no update.
        var info = await WatermarkWorker.GetLatestVersion();
        if (info == null || string.IsNullOrWhiteSpace(info.Url))
            return null;

        var latest = info.ParsedVersion;
        if (latest == null)
            return null;

        return latest > CurrentVersion ? info : null;
    }

    /// <summary>
    /// Завантажує файл оновлення й повертає шлях до нього.
    /// Дані перевіряються за SHA-256, якщо його вказано.
    /// </summary>
    public static async Task<string> DownloadAsync(UpdateInfo info,
        IProgress<double> progress, CancellationToken token = default)
    {
        Directory.CreateDirectory(WorkDirectory);

        var fileName = GetFileName(info.Url);
        var target = Path.Combine(WorkDirectory, fileName);
        // Data goes to a .part file so a failed or cancelled download never sits under the final
        // name. A leftover from an earlier attempt is removed first.
        var temp = target + ".part";
        if (File.Exists(temp))
            File.Delete(temp);
        using (var response = await DownloadClient.Value.GetAsync(
                   info.Url, HttpCompletionOption.ResponseHeadersRead, token))
        {
            response.EnsureSuccessStatusCode();

            // The total comes from Content-Length, else from info.Size, else -1 for unknown.
            var total = response.Content.Headers.ContentLength
                        ?? (info.Size > 0 ? info.Size : -1L);

            await using var source = await response.Content.ReadAsStreamAsync(token);
            await using (var destination = new FileStream(temp, FileMode.Create,
                             FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920];
                long read = 0;
                int count;
                while ((count = await source.ReadAsync(buffer, token)) > 0)
                {
                    await destination.WriteAsync(buffer.AsMemory(0, count), token);
                    read += count;
                    // For example, 250 of 1000 bytes reports 0.25. With an unknown total, every
                    // report is -1.
                    progress?.Report(total > 0 ? (double)read / total : -1);
                }
            }
        }


        // Runs after the file stream is closed, and only when a hash was given. On a mismatch the
        // data is deleted and the caller gets InvalidDataException.
        if (!string.IsNullOrWhiteSpace(info.Sha256) && !await VerifyHashAsync(temp, info.Sha256, token))
        {
            File.Delete(temp);
            throw new InvalidDataException("Контрольна сума завантаженого файлу не збігається.");
        }

        // File.Move throws if the target exists, so an earlier download of the same name is
        // removed first.
        if (File.Exists(target))
            File.Delete(target);
        File.Move(temp, target);
        return target;
    }

    /// <summary>
    /// Встановлює оновлення і перезапускає застосунок. Після виклику методу застосунок
    /// потрібно зачинити (програма чекає закриття поточного процесу перед заміною файлів).
    /// </summary>
    public static void ApplyUpdate(string downloadedFile, UpdateInfo info)
    {
        if (!IsSupported)
            throw new PlatformNotSupportedException("Автоматичне оновлення підтримується лише на Windows.");

        var kind = ResolveKind(info.Kind, downloadedFile);
        switch (kind)
        {
            case "zip":
                ApplyZip(downloadedFile);
                break;
            case "exe":
                ApplyExecutable(downloadedFile);
                break;
            default:
                ApplyInstaller(downloadedFile, info.InstallerArgs);
                break;
        }
    }

    private static string ResolveKind(string kind, string file)
    {
        // An explicit kind wins, so " Zip " becomes "zip". Otherwise only a .zip extension is
        // inferred, and an .exe file still counts as an installer.
        if (!string.IsNullOrWhiteSpace(kind))
            return kind.Trim().ToLowerInvariant();

        return string.Equals(Path.GetExtension(file), ".zip", StringComparison.OrdinalIgnoreCase)
            ? "zip"
            : "installer";
    }

    /// <summary>Прибирає тимчасові файли оновлення.</summary>
    public static void CleanupWorkDirectory()
    {
        try
        {
            if (!Directory.Exists(WorkDirectory))
                return;

            foreach (var file in Directory.EnumerateFiles(WorkDirectory))
                TryDelete(() => File.Delete(file));
            foreach (var directory in Directory.EnumerateDirectories(WorkDirectory))
                TryDelete(() => Directory.Delete(directory, true));
        }
        catch
        {
            // Очищення тимчасових файлів оновлення не критичне.
        }
    }


    /// <summary>Розпаковує архів і замінює файли застосунку після його закриття.</summary>
    private static void ApplyZip(string zipPath)
    {
        // Extraction always goes into an emptied folder, because ExtractToDirectory throws on
        // existing files.
        var extractDir = Path.Combine(WorkDirectory, "extracted");
        if (Directory.Exists(extractDir))
            Directory.Delete(extractDir, true);

        ZipFile.ExtractToDirectory(zipPath, extractDir);

        var sourceDir = extractDir;
        var entries = Directory.GetFileSystemEntries(extractDir);
        // An archive holding one top-level folder is unwrapped, so that folder's contents are
        // copied, not the folder itself.
        if (entries.Length == 1 && Directory.Exists(entries[0]))
            sourceDir = entries[0];

        var installDir = InstallDirectory;
        var exePath = Environment.ProcessPath
                      ?? Path.Combine(installDir, "WatermarkDesktop.exe");
        // /E copies subfolders and /IS /IT overwrite matching files. /R:3 /W:2 retry three times,
        // two seconds apart, on locked files. The script then restarts the app and removes the
        // extracted files.
        var script = BuildWaitForExitScript()
                        .AppendLine($"robocopy \"{sourceDir}\" \"{installDir}\" /E /IS /IT /NFL /NDL /NJH /NJS /R:3 /W:2 >nul")
                        .AppendLine($"start \"\" \"{exePath}\"")
                        .AppendLine($"rmdir /s /q \"{extractDir}\" 2>nul")
                        .AppendLine(SelfDelete)
                        .ToString();

        RunScript(script, elevated: !HasWriteAccess(installDir));
    }

    /// <summary>Замінює виконуваний файл застосунку завантаженою версією.</summary>
    private static void ApplyExecutable(string newExecutablePath)
    {
        var installDir = InstallDirectory;
        var exePath = Environment.ProcessPath
                      ?? Path.Combine(installDir, "WatermarkDesktop.exe");
        // The wait loop comes first because a running executable cannot be overwritten.
        var script = BuildWaitForExitScript()
                        .AppendLine($"copy /Y \"{newExecutablePath}\" \"{exePath}\" >nul")
                        .AppendLine($"start \"\" \"{exePath}\"")
                        .AppendLine(SelfDelete)
                        .ToString();

        RunScript(script, elevated: !HasWriteAccess(installDir));
    }

    /// <summary>Запускає інсталятор після закриття застосунку і чекає його завершення.</summary>
    private static void ApplyInstaller(string installerPath, string arguments)
    {
        // Blank arguments fall back to the silent defaults, and the relaunch flag is added only
        // once. For example, null gives the defaults followed by " /RESTARTAPP".
        var args = string.IsNullOrWhiteSpace(arguments) ? DefaultInstallerArgs : arguments.Trim();
        if (args.IndexOf(RelaunchFlag, StringComparison.OrdinalIgnoreCase) < 0)
            args += " " + RelaunchFlag;

        var script = BuildWaitForExitScript()
            .AppendLine($"start \"\" /wait \"{installerPath}\" {args}")
            .AppendLine(SelfDelete)
            .ToString();

        // start /wait keeps the script alive until the installer ends, and only then does the
        // script delete itself.
        RunScript(script, elevated: false);
    }

    /// <summary>
    /// Розбирає версії формату 1.2.3, v1.2.3, 1.2.3.4, 1.2.3-beta.
    /// Якщо формат не розпізнано, повертає null.
    /// </summary>
    public static Version ParseVersion(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // "v1.2.3-beta" becomes "1.2.3". A cut at position zero is skipped, so "-1" stays whole
        // and fails to parse.
        var text = value.Trim().TrimStart('v', 'V');
        var cut = text.IndexOfAny(new[] { '-', '+', ' ' });
        if (cut > 0)
            text = text.Substring(0, cut);

        // TryParse needs two to four parts, so "1" gives null. "1.2" normalizes to 1.2.0.0.
        return Version.TryParse(text, out var parsed) ? Normalize(parsed) : null;
    }

    /// <summary>
    /// Генерує команд-скрипт-файл, що чекає завершення поточного процесу,
    /// виконує установлення/копіювання і запускає оновлений застосунок.
    /// </summary>
    private static StringBuilder BuildWaitForExitScript()
    {
        return new StringBuilder()
            .AppendLine("@echo off")
            .AppendLine("setlocal enableextensions")
            .AppendLine($"set \"PIDTOWAIT={Environment.ProcessId}\"")
            .AppendLine(":waitloop")
            .AppendLine("tasklist /FI \"PID eq %PIDTOWAIT%\" /NH 2>nul | find \"%PIDTOWAIT%\" >nul")
            .AppendLine("if not errorlevel 1 (")
            .AppendLine("    ping -n 2 127.0.0.1 >nul")
            .AppendLine("    goto waitloop")
            .AppendLine(")");
    }

    /// <summary>
    /// Записує скрипт у тимчасовий файл і запускає його окремим процесом
    /// (скрипт продовжує роботу після закриття застосунку).
    /// </summary>
    private static void RunScript(string content, bool elevated)
    {
        var scriptPath = Path.Combine(Path.GetTempPath(), $"WatermarkDesktopUpdate_{Guid.NewGuid():N}.cmd");
        // Written as UTF-8 without a byte order mark, since cmd would read a mark as part of the
        // first command.
        File.WriteAllText(scriptPath, content, new UTF8Encoding(false));
        var startInfo = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c \"{scriptPath}\"",
            WindowStyle = ProcessWindowStyle.Hidden
        };

        // runas raises an elevation prompt and works only with shell execution.
        if (elevated)
        {
            startInfo.UseShellExecute = true;
            startInfo.Verb = "runas";
        }
        else
        {
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
        }

        // The process is not awaited; it outlives the application.
        Process.Start(startInfo);
    }

    private static bool HasWriteAccess(string directory)
    {
        try
        {
            // Writes and deletes an empty file with a unique name. Any exception, such as denied
            // access, means no write access.
            var probe = Path.Combine(directory, $".update_probe_{Guid.NewGuid():N}");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static async Task<bool> VerifyHashAsync(string path, string expected, CancellationToken token)
    {
        await using var stream = File.OpenRead(path);
        // ToHexString gives uppercase hex. Dashes and spaces are stripped from the expected value
        // and case is ignored, so "ab-cd" matches "ABCD".
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, token));
        return string.Equals(hash, expected.Replace("-", string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static string GetFileName(string url)
    {
        try
        {
            // LocalPath excludes the query, so ".../app.zip?x=1" gives app.zip. A URL ending in a
            // slash, or one that cannot be parsed, falls back.
            var file = Path.GetFileName(new Uri(url).LocalPath);
            if (!string.IsNullOrWhiteSpace(file)
                && file.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
                return file;
        }
        catch
        {
        }

        // The fallback ends in .zip, so without an explicit kind, ResolveKind treats the download
        // as an archive.
        return "WatermarkDesktopUpdate.zip";
    }

    private static Version GetCurrentVersion()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(UpdateService).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        // The informational version is preferred: "1.4.0+build" is cut at the plus sign and gives
        // 1.4.0.0. Otherwise the assembly version is used, or 1.0.0.0.
        var parsed = ParseVersion(informational);
        if (parsed != null)
            return parsed;

        return Normalize(assembly.GetName().Version ?? new Version(1, 0, 0, 0));
    }

    private static Version Normalize(Version version)
    {
        // Unset Version parts are -1, which sorts below 0, so 1.2 would rank under 1.2.0. Turning
        // each -1 into 0 makes them equal.
        var major = version.Major < 0 ? 0 : version.Major;
        var minor = version.Minor < 0 ? 0 : version.Minor;
        var build = version.Build < 0 ? 0 : version.Build;
        var revision = version.Revision < 0 ? 0 : version.Revision;
        return new Version(major, minor, build, revision);
    }

    private static void TryDelete(Action action)
    {
        try
        {
            action();
        }
        catch
        {
        }
    }
    
}
