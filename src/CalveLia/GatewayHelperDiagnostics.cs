/*
 * Appends timestamped one-line diagnostic records to a log file under the user's local application
 * data folder. Info and Warn both pass into Write, which sanitizes the details, then under a
 * shared lock creates the folder, rotates the file if it is too large and appends the line. Any
 * failure in Write is swallowed.
 */
using System;
using System.IO;
using System.Text;

namespace CalveLia;

internal static class GatewayHelperDiagnostics
{
    /// <summary>
    /// Makes directory creation, rotation and append happen as one step per thread, so a rotation
    /// cannot interleave with another append in this process.
    /// </summary>
    private static readonly object Gate = new();

    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GalrovioVPN",
        "logs",
        "home-gateway-helper.log");

    public static void Info(string eventName, string? properties = null)
    {
        Write("INFO", eventName, properties);
    }

    public static void Warn(string eventName, Exception exception, string? context = null)
    {
        Write("WARN", eventName, AppendException(context, exception));
    }

    private static void Write(
        string level,
        string eventName,
        string? properties)
    {
        try
        {
            string sanitizedProperties = Sanitize(properties);
            // For example, Info("start") gives "<ISO timestamp> level=INFO stage=start" with no
            // details field, because empty properties are omitted.
            string line =
                $"{DateTimeOffset.Now:O} level={level} stage={eventName}" +
                (string.IsNullOrWhiteSpace(sanitizedProperties)
                    ? string.Empty
                    : " details=" + sanitizedProperties) +
                "\r\n";

            lock (Gate)
            {
                string? directory = Path.GetDirectoryName(LogPath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                RotateIfNeeded();
                File.AppendAllText(LogPath, line, new UTF8Encoding(false));
            }
        }
        catch
        {
            // 日志失败绝不能影响家庭网关核心监管闭环。
        }
    }

    private static string AppendException(
        string? context,
        Exception exception)
    {
        // The HRESULT is padded to eight uppercase hex digits, so -1 prints as 0xFFFFFFFF.
        string detail = $"exception={exception.GetType().Name} hresult=0x{exception.HResult:X8} message={exception.Message}";
        return string.IsNullOrWhiteSpace(context) ? detail : context + " " + detail;
    }

    private static string Sanitize(string? value)
    {
        // Turning CR and LF into spaces keeps each record on a single line; null becomes empty.
        string text = (value ?? string.Empty)
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Trim();
        // Text is cut at 600 characters, and shorter text is returned whole.
        return text.Substring(0, Math.Min(text.Length, 600));
    }

    private static void RotateIfNeeded()
    {
        // The size check runs before appending, so the file can grow past 256 KiB by one line
        // before the next write rotates it.
        if (!File.Exists(LogPath) || new FileInfo(LogPath).Length <= 256 * 1024)
        {
            return;
        }

        string archived = LogPath + ".1";
        // Only one archive is kept: the old ".1" file is deleted, and the current log is renamed
        // to take its place.
        File.Delete(archived);
        File.Move(LogPath, archived);
    }
}
