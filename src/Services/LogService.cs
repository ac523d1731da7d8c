/*
 * Appends timestamped, level-tagged lines to a UTF-8 log file, keeping one rolled-over copy. Info,
 * Warning and Error all pass through Write, which takes a shared lock, creates the folder, rotates
 * if needed and appends; Clear uses the same lock, while ReadAll reads without it.
 */
using System.IO;
using System.Text;

namespace Dalmenix.Shop.Services;

public static class LogService
{
    private static readonly object Gate = new();

    public static string LogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Dalmenix",
        "B2B Shop",
        "Logs");

    public static string LogFile { get; } = Path.Combine(
        LogDirectory,
        "dalmenix-shop.log");

    public static void Info(string message)
        => Write("INFO", message);

    public static void Warning(string message)
        => Write("WARN", message);

    /// <summary>
    /// The exception text, with its stack trace, follows the message on new lines.
    /// </summary>
    public static void Error(string message, Exception? exception = null)
        => Write(
            "ERROR",
            exception is null
                ? message
                : $"{message}{Environment.NewLine}{exception}");

    public static string ReadAll()
    {
        try
        {
            return File.Exists(LogFile)
                ? File.ReadAllText(LogFile, Encoding.UTF8)
                : "Loggen er tom.";
        }
        catch (Exception exception)
        {
            // Read errors come back as text, so callers can show the result without a try block.
            return "Loggen kunne ikke læses: " + exception.Message;
        }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            Directory.CreateDirectory(LogDirectory);
            // Unlike Write, errors here are not caught and reach the caller.
            File.WriteAllText(LogFile, string.Empty, Encoding.UTF8);
        }
    }

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(LogDirectory);
                RotateIfNeeded();

                File.AppendAllText(
                    LogFile,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}",
                    Encoding.UTF8);
            }
        }
        catch
        {
            // Logning må aldrig få programmet til at crashe.
        }
    }

    private static void RotateIfNeeded()
    {
        // A file at or over 2,097,152 bytes is rolled before the next line is appended.
        const long MaxBytes = 2 * 1024 * 1024;

        if (!File.Exists(LogFile) ||
            new FileInfo(LogFile).Length < MaxBytes)
        {
            return;
        }

        var previous = Path.Combine(
            LogDirectory,
            "dalmenix-shop.previous.log");

        // The current log overwrites the single previous file and is then deleted, so the next
        // append starts a fresh file and at most two files exist.
        File.Copy(LogFile, previous, overwrite: true);
        File.Delete(LogFile);
    }
}
