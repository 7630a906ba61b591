using Avalonia.Threading;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using WatermarkDesktop.Models;

namespace WatermarkDesktop.ViewModels
{
    /// <summary>
    /// Display size of a video after any 90/270 degree rotation has been applied, together with the
    /// raw rotation and the probed path.
    /// </summary>
    public class Resolution
    {
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// Degrees as ffprobe reported them, so it can be negative, for example -90.
        /// </summary>
        public int Rotation { get; set; }
        public string Path { get; set; }
    }
    public static class FFmpegHelper
    {
        /// <summary>
        /// Null until GetBestHardwareEncoder first runs; after that every call returns this value,
        /// and setting it back to null makes the next call detect and test again.
        /// </summary>
        public static string cachedEncoder = null;

        /// <summary>
        /// Asks ffprobe for the bit_rate of the first video stream as a bare value; anything that
        /// does not parse as an int, such as empty output or a value above int.MaxValue, gives 0.
        /// </summary>
        public static int GetVideoBitrate(string input)
        {
            string ffprobePath = FFmpegLocator.FFprobe;

            var psi = new ProcessStartInfo
            {
                FileName = ffprobePath,
                Arguments = $"-v error -select_streams v:0 -show_entries stream=bit_rate -of default=noprint_wrappers=1:nokey=1 \"{input}\"",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            var process = new Process { StartInfo = psi };
            process.Start();

            // Output is read to the end before waiting for exit so the child never stalls on a
            // full pipe.
            string output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();

            if (int.TryParse(output, out int bitrate))
                return bitrate;

            return 0;
        }

        /// <summary>
        /// Parses the key=value lines of -show_streams for width, height and rotation, then swaps
        /// width and height for portrait rotations so the result is the size as displayed.
        /// </summary>
        public static async Task<Resolution> GetResolution(string filePath)
        {
            string ffprobePath = FFmpegLocator.FFprobe;

            var psi = new ProcessStartInfo
            {
                FileName = ffprobePath,
                Arguments = $"-v error -show_streams \"{filePath}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using var process = new Process { StartInfo = psi };
            process.Start();

            string output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();

            int width = 0, height = 0, rotation = 0;

            // The lines cover every stream, so when more than one line matches the same key the
            // last one read wins; the same holds across the three rotation sources.
            foreach (var line in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = line.Trim();
                if (parts.StartsWith("width="))
                {
                    int.TryParse(parts.Substring("width=".Length), out width);
                }
                else if (parts.StartsWith("height="))
                {
                    int.TryParse(parts.Substring("height=".Length), out height);
                }
                else if (parts.StartsWith("rotation="))
                {
                    int.TryParse(parts.Substring("rotation=".Length), out rotation);
                }
                else if (parts.Contains("displaymatrix: rotation of"))
                {
                    var match = Regex.Match(parts, @"rotation of (-?\d+)");
                    if (match.Success)
                    {
                        rotation = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                    }
                }
                else if (parts.StartsWith("TAG:rotate="))
                {
                    int.TryParse(parts.Substring("TAG:rotate=".Length), out rotation);
                }
            }
            // The modulo and Abs fold any sign or full turns: -90 gives 90 and 450 gives 90, so a
            // 1920x1080 stream with rotation -90 is returned as 1080x1920.
            int angle = Math.Abs(rotation % 360);

            if (angle == 90 || angle == 270)
            {
                (width, height) = (height, width);
            }
            return new Resolution
            {
                Width = width,
                Height = height,
                Rotation = rotation,
                Path = filePath
            };
        }

        /// <summary>
        /// Picks an encoder by substring search in ffmpeg's encoder list, in this order:
        /// VideoToolbox on macOS only, then NVENC, QSV, AMF, and libx264 as the last choice.
        /// </summary>
        public static string GetBestHardwareEncoder()
        {
            if (cachedEncoder != null)
                return cachedEncoder;

            // If ffmpeg cannot be launched this is empty, no branch matches and libx264 is chosen.
            string encoders = RunFFmpegCommand("-hide_banner -encoders");

            if (OperatingSystem.IsMacOS() && encoders.Contains("h264_videotoolbox"))
                cachedEncoder = "h264_videotoolbox";
            else if (encoders.Contains("h264_nvenc"))
                cachedEncoder = "h264_nvenc";
            else if (encoders.Contains("h264_qsv"))
                cachedEncoder = "h264_qsv";
            else if (encoders.Contains("h264_amf"))
                cachedEncoder = "h264_amf";
            else
                cachedEncoder = "libx264";

            // Тестовий запуск кодера, щоб перевірити доступність
            if (!TestEncoder(cachedEncoder))
            {
                // A failed test falls back to libx264 without testing that one as well.
                cachedEncoder = "libx264";
            }

            return cachedEncoder;
        }

        /// <summary>
        /// Encodes one second of a synthetic 128x128 test pattern at 1 fps to the null muxer; the
        /// encoder counts as usable only on exit code 0 with neither "Error" nor "failed" in
        /// stderr, and any exception counts as unusable.
        /// </summary>
        private static bool TestEncoder(string encoder)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = FFmpegLocator.FFmpeg,
                    Arguments = $"-f lavfi -i testsrc2=size=128x128:rate=1 -t 1 -c:v {encoder} -f null -",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };

                using var proc = Process.Start(psi);
                string error = proc.StandardError.ReadToEnd();
                proc.WaitForExit();

                return !error.Contains("Error") && !error.Contains("failed") && proc.ExitCode == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns stdout and stderr joined into one string, since encoder listings may arrive on
        /// either stream; any exception yields an empty string.
        /// </summary>
        private static string RunFFmpegCommand(string args)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = FFmpegLocator.FFmpeg,
                    Arguments = args,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var proc = Process.Start(psi);
                string stdout = proc.StandardOutput.ReadToEnd();
                string stderr = proc.StandardError.ReadToEnd();
                proc.WaitForExit();
                return stdout + stderr;
            }
            catch
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Returns the container duration in whole seconds, truncated rather than rounded, and 3
        /// whenever probing or parsing fails.
        /// </summary>
        public static int GetVideoDuration(string videoPath)
        {
            try
            {
                string ffprobePath = FFmpegLocator.FFprobe;

                var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = ffprobePath,
                        Arguments = $"-v error -show_entries format=duration -of default=noprint_wrappers=1:nokey=1 \"{videoPath}\"",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardError = true,
                        EnvironmentVariables = { ["LANG"] = "C.UTF-8", ["LC_ALL"] = "C.UTF-8" }
                    }
                };

                process.Start();
                var result = process.StandardOutput.ReadToEnd();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();

                // For output "12.480000" the split on "." leaves "12"; the split on "," covers a
                // comma as the decimal separator, and empty output makes int.Parse throw, which
                // lands in the catch.
                return int.Parse(result.Split(".").First().Split(",").First());
            }
            catch
            {
                return 3; // Default value if there is an error, e.g., empty image
            }
        }

        /// <summary>
        /// Seeks to the smaller of 2 seconds and half the duration, using integer division (a 3
        /// second clip seeks to 1, a 10 second clip to 2), and pipes one MJPEG frame scaled to 192
        /// pixels wide with the height keeping the aspect ratio.
        /// </summary>
        public static async Task<byte[]> ExtractPreviewImageToMemoryFast(string inputFilePath)
        {
            string ffmpegPath = FFmpegLocator.FFmpeg;

            // Швидкий пайп: один кадр, менший розмір
            var args =
                $"-ss {Math.Min(2, GetVideoDuration(inputFilePath) / 2)} -i \"{inputFilePath}\" " +
                $"-frames:v 1 -vf scale=192:-1 -f image2pipe -vcodec mjpeg " +
                $"-q:v 5 -vsync 0 -nostdin -loglevel error -";

            var psi = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = args,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            using var process = Process.Start(psi);
            // Null when no process could be started; exceptions from starting or copying are not
            // caught here.
            if (process is null) return null;

            // Starts with a 128 KiB buffer so a typical small thumbnail fits without the stream
            // growing.
            using var ms = new MemoryStream(128 * 1024);
            await process.StandardOutput.BaseStream.CopyToAsync(ms);
            await process.WaitForExitAsync();
            // An empty pipe, for example when ffmpeg failed, gives null rather than an empty
            // array.
            return ms.Length > 0 ? ms.ToArray() : null;
        }

        /// <summary>
        /// Same seek rule as the fast variant but keeps full resolution and drops audio; any
        /// exception gives null, while a run that writes nothing gives an empty array.
        /// </summary>
        public static async Task<byte[]> ExtractPreviewImageToMemory(string inputFilePath)
        {
            try
            {
                string ffmpegPath = FFmpegLocator.FFmpeg;

                var ffmpegArgs = $"-ss {Math.Min(2, GetVideoDuration(inputFilePath) / 2)} -i \"{inputFilePath}\" -frames:v 1 -an -f image2pipe -vcodec mjpeg -q:v 6 -loglevel error -";

                var psi = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = ffmpegArgs,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                    CreateNoWindow = true,
                };

                psi.EnvironmentVariables["LANG"] = "C.UTF-8";
                psi.EnvironmentVariables["LC_ALL"] = "C.UTF-8";

                using var process = new Process { StartInfo = psi };
                process.Start();
                using var ms = new MemoryStream();
                // Stdout is drained before waiting for exit so the process is not blocked writing
                // the frame into a full pipe.
                var copyTask = process.StandardOutput.BaseStream.CopyToAsync(ms);
                await Task.WhenAll(copyTask);
                await process.WaitForExitAsync();

                return ms.ToArray();
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Tries a plain stream copy first, re-encodes for WebM, MPEG and Ogg outputs, and falls
        /// back to libx264 and AAC when the previous run failed; cfr is passed to ffmpeg as -crf.
        /// </summary>
        public static async Task ConvertVideo(string ffmpegPath, string inputPath, string outputPath, string copyright, int cfr = 23)
        {
            string safeCopyright = (copyright ?? "").Replace("\"", "'").Trim();

            string copyMeta = string.IsNullOrWhiteSpace(copyright) ? ""
               : $"-metadata copyright=\"{safeCopyright}\" -metadata:s:v:0 copyright=\"{safeCopyright}\" ";

            // Stream copy remuxes without re-encoding, so it fails when the target container
            // cannot hold the source codecs.
            string arguments1 = $"-y -i \"{inputPath}\" -c copy {copyMeta}\"{outputPath}\"";
            var result = await RunFfmpeg(ffmpegPath, arguments1, inputPath);

            // WebM, MPEG and Ogg hold neither H.264 nor AAC: they are always re-encoded, and ffmpeg picks the containers' own
            // codecs (ffmpeg can copy H.264 into MPEG and exit 0, leaving a file with no video).
            if (NeedsOwnCodecs(outputPath))
                result = await RunFfmpeg(ffmpegPath, $"-y -i \"{inputPath}\" -crf {cfr} {copyMeta}\"{outputPath}\"", inputPath);

            // Only a non-zero exit from the previous run triggers this full re-encode with 192k
            // AAC audio.
            if (!result)
            {
                string arguments2 = $"-y -i \"{inputPath}\" -c:v libx264 -crf {cfr} -preset veryfast -c:a aac -b:a 192k {copyMeta}\"{outputPath}\"";
                result = await RunFfmpeg(ffmpegPath, arguments2, inputPath);
            }

            if (!result)
            {
                // Thrown only after every attempt has exited with a non-zero code.
                throw new Exception("FFmpeg не зміг конвертувати файл навіть з перекодуванням.");
            }
        }

        /// <summary>WebM, MPEG and Ogg containers hold neither H.264 nor AAC: ffmpeg picks their own codecs.</summary>
        public static bool NeedsOwnCodecs(string outputPath) =>
            Path.GetExtension(outputPath).ToLowerInvariant() is ".webm" or ".mpeg" or ".mpg" or ".ogv";

        public static async Task Compress(string ffmpegPath, string inputPath, string outputPath, int crf, string copyright = "")
        {
            var sb = new StringBuilder();
            sb.Append($"-y -i \"{inputPath}\" ");
            if (NeedsOwnCodecs(outputPath))
                sb.Append($"-crf {crf} ");
            else
                sb.Append($"-c:v libx264 -preset veryfast -crf {crf} ");
            sb.Append($"-pix_fmt yuv420p ");            // IMPORTANT for NLE support
            // Audio is copied untouched only for containers other than WebM, MPEG and Ogg; for
            // those ffmpeg chooses the audio codec.
            if (!NeedsOwnCodecs(outputPath))
                sb.Append($"-c:a copy ");
            sb.Append($"-map_metadata 0 ");
            if (!string.IsNullOrWhiteSpace(copyright))
            {
                // Unlike ConvertVideo, inner double quotes are kept and backslash-escaped rather
                // than swapped for single quotes.
                string escaped = Escape(copyright);
                sb.Append($"-metadata copyright=\"{escaped}\" ");
                sb.Append($"-metadata:s:v:0 copyright=\"{escaped}\" ");
            }
            sb.Append($"-movflags use_metadata_tags ");
            sb.Append($"\"{outputPath}\"");
            // A failed compression throws, as ConvertVideo does, so the caller does not count the file.
            if (!await RunFfmpeg(ffmpegPath, sb.ToString(), inputPath))
                throw new Exception("FFmpeg could not compress the file.");
        }

        public static string GetCopyrightOrEmpty(string inputPath)
        {
            string ffprobe = FFmpegLocator.FFprobe;

            // 1) спробувати контейнерні теги
            var args1 = $"-v error -show_entries format_tags=copyright -of default=nw=1:nk=1 \"{inputPath}\"";
            string result = ProbeOnce(ffprobe, args1);
            if (!string.IsNullOrWhiteSpace(result))
                return result;

            // 2) якщо порожньо — спробувати на відео-стрімі
            var args2 = $"-v error -select_streams v:0 -show_entries stream_tags=copyright -of default=nw=1:nk=1 \"{inputPath}\"";
            result = ProbeOnce(ffprobe, args2);

            return result ?? string.Empty;
        }

        /// <summary>
        /// Runs a tool once and returns its trimmed stdout; unlike most helpers here it catches
        /// nothing, so a launch failure reaches the caller of GetCopyrightOrEmpty.
        /// </summary>
        private static string ProbeOnce(string toolPath, string args)
        {
            var psi = new ProcessStartInfo
            {
                FileName = toolPath,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            using var p = Process.Start(psi)!;
            var stdout = p.StandardOutput.ReadToEnd();
            var stderr = p.StandardError.ReadToEnd();
            p.WaitForExit();
            return stdout?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Maps an encoder name to a full argument string in which cfr drives each encoder's own
        /// quality setting (cq, global_quality, qvbr or crf) and preset applies only to libx264;
        /// every variant strips metadata and chapters, and any unrecognised name falls to the
        /// libx264 branch.
        /// </summary>
        private static string BuildCompressOnlyArgs(string file, string filePath, string encoder, int cfr = 23, string preset = "veryfast")
        {
            return encoder switch
            {
                "h264_nvenc" =>
                    $"-i \"{file}\" -c:v h264_nvenc -rc vbr_hq -cq {cfr} -b:v 0 -preset p5 " +
                    "-profile:v high -pix_fmt yuv420p -c:a aac -b:a 192k -movflags +faststart -map_metadata -1 -map_chapters -1 " +
                    $"\"{filePath}\"",

                "h264_qsv" =>
                    $"-i \"{file}\" -c:v h264_qsv -global_quality {cfr} -look_ahead 1 -preset slow " +
                    "-profile:v high -pix_fmt nv12 -c:a aac -b:a 192k -movflags +faststart -map_metadata -1 -map_chapters -1 " +
                    $"\"{filePath}\"",

                "h264_amf" =>
                    $"-i \"{file}\" -c:v h264_amf -rc vbr -qvbr {cfr} -quality quality " +
                    "-profile:v high -level 4.1 -pix_fmt yuv420p -c:a aac -b:a 192k -movflags +faststart -map_metadata -1 -map_chapters -1 " +
                    $"\"{filePath}\"",

                // libx264 завжди останнім
                _ =>
                    $"-i \"{file}\" -c:v libx264 -crf {cfr} -preset {preset} -pix_fmt yuv420p " +
                    "-c:a aac -b:a 192k -movflags +faststart -map_metadata -1 -map_chapters -1 " +
                    $"\"{filePath}\""
            };
        }
        /// <summary>
        /// Runs ffmpeg with stderr parsed line by line for progress and reports success purely from
        /// the exit code.
        /// </summary>
        private static async Task<bool> RunFfmpeg(string ffmpegPath, string arguments, string filePath)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            startInfo.RedirectStandardError = true;
            startInfo.StandardErrorEncoding = Encoding.UTF8;

            startInfo.EnvironmentVariables["LANG"] = "C.UTF-8";
            startInfo.EnvironmentVariables["LC_ALL"] = "C.UTF-8";

            // Whole seconds from GetVideoDuration, or 3 when probing fails; a zero duration makes
            // the progress ratio infinite, or NaN at time zero.
            double duration = GetVideoDuration(filePath); // in seconds
            using var process = new Process { StartInfo = startInfo };
            process.Start();

            // ---- Читаємо stderr (FFmpeg output) ----
            process.ErrorDataReceived += (s, e) =>
            {
                if (string.IsNullOrEmpty(e.Data)) return;

                // Пошук часу у рядку на кшталт: "time=00:00:05.33"
                var match = Regex.Match(e.Data, @"time=(\d{2}):(\d{2}):(\d{2}\.\d+)");
                if (match.Success)
                {
                    double hours = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                    double minutes = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                    double seconds = double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);

                    double currentTime = hours * 3600 + minutes * 60 + seconds;
                    double localProgress = currentTime / duration;

                    // ErrorDataReceived fires on a background thread, so the shared progress value
                    // is set through the Avalonia UI dispatcher.
                    Dispatcher.UIThread.Post(() =>
                    {
                        Models.Singleton.Progress = Math.Round(localProgress * 100, 2);
                    });
                }
            };

            process.BeginErrorReadLine();
            await process.WaitForExitAsync();

            if (process.ExitCode != 0)
                return false;
            return true;
        }

        /// <summary>
        /// Backslash-escapes double quotes for use inside a quoted argument; null becomes an empty
        /// string.
        /// </summary>
        internal static string Escape(string s)
        => s?.Replace("\"", "\\\"") ?? "";
    }
}
