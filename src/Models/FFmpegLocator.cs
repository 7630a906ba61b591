using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WatermarkDesktop.Models;

/// <summary>
/// Resolves the FFmpeg and FFprobe executables the app relies on. It looks in
/// the app's own FFmpeg folder first, then the current OS's conventional
/// package-manager locations, then the directories on PATH, and finally falls
/// back to the bare executable name.
/// </summary>
public static class FFmpegLocator
{
    // Resolve both executable paths once, when this static class is first
    // touched — callers use these as plain path strings.
    public static string FFmpeg { get; } = Resolve("ffmpeg");
    /// <summary>
    /// Both are resolved at type initialization, so a tool installed after that is not found until
    /// restart.
    /// </summary>
    public static string FFprobe { get; } = Resolve("ffprobe");

    /// <summary>True when both tools can actually be found somewhere real,
    /// not just as a bare "ffmpeg" name that might or might not resolve later.</summary>
    public static bool IsAvailable => File.Exists(FFmpeg) && File.Exists(FFprobe);

    private static string Resolve(string toolName)
    {
        // Only Windows appends ".exe"; elsewhere the bare tool name is the file name.
        string fileName = OperatingSystem.IsWindows() ? toolName + ".exe" : toolName;

        // The first existing candidate wins, so the order of CandidatePaths sets the priority.
        foreach (string candidate in CandidatePaths(fileName))
        {
            if (File.Exists(candidate))
                return candidate;
        }

        // Nothing found ahead of time — hand back the bare name and let the
        // OS try a PATH lookup when the tool is launched.
        return fileName;
    }

    private static IEnumerable<string> CandidatePaths(string fileName)
    {
        // A copy shipped inside the app's own folder always wins over
        // anything on the system.
        yield return AppPaths.Resource("FFmpeg", fileName);
        // Second bundled location, under a subfolder named for the runtime identifier, so
        // per-platform builds can sit side by side.
        yield return AppPaths.Resource("FFmpeg", CurrentRid, fileName);

        // Per-OS fallbacks where a typical package manager actually puts
        // binaries — macOS (Homebrew), Linux (system or /usr/local packages).
        foreach (string dir in SystemDirectories())
            yield return Path.Combine(dir, fileName);

        // Finally, whatever the app was launched with already on its PATH.
        string? pathEnv = Environment.GetEnvironmentVariable("PATH");
        // With no PATH at all the search simply ends and Resolve falls back to the bare name.
        if (string.IsNullOrEmpty(pathEnv))
            yield break;

        // Empty segments such as a doubled separator are dropped before combining.
        foreach (string dir in pathEnv.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            string trimmed = dir.Trim();
            // A segment made only of whitespace trims to empty and is skipped.
            if (trimmed.Length > 0)
                yield return Path.Combine(trimmed, fileName);
        }
    }

    /// <summary>
    /// Windows yields nothing here and relies on the bundled copies and PATH.
    /// </summary>
    private static IEnumerable<string> SystemDirectories()
    {
        if (OperatingSystem.IsMacOS())
        {
            // Homebrew on Apple silicon is listed before /usr/local/bin, so it wins when both
            // exist.
            yield return "/opt/homebrew/bin";
            yield return "/usr/local/bin";
            yield return "/opt/local/bin";
        }
        else if (OperatingSystem.IsLinux())
        {
            yield return "/usr/local/bin";
            yield return "/usr/bin";
        }
    }

    private static string CurrentRid => RuntimeInformation.RuntimeIdentifier;
}
