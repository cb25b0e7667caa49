/*
 * Writes timestamped, levelled lines to a shared log file under the user's application data
 * folder, rotating it by size. Each write waits up to one second for a named system mutex. It then
 * checks whether the entry would push the file past 2 MiB, shifts the numbered backups if so, and
 * appends the entry as UTF-8 without a byte order mark. If the lock times out, or an IO or access
 * error occurs, the entry goes to the diagnostic trace output instead and does not reach the
 * caller as an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using SwDxfExport.Core;

namespace SwDxfExport.UI;

public sealed class TraceLog : ILog
{
    /// <summary>
    /// Example: a 2,097,100-byte file plus a 200-byte entry makes 2,097,300 bytes, above 2,097,152,
    /// so the file is rotated before the entry is written.
    /// </summary>
    private const long MaximumBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Counts the live log plus its backups .1 to .4.
    /// </summary>
    private const int FileCount = 5;
    /// <summary>
    /// false turns off the byte order mark.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Encoding = new(false);

    public static TraceLog Current { get; } = new();

    /// <summary>
    /// Read from the assembly's informational version attribute; the null-forgiving operator
    /// assumes the attribute is present.
    /// </summary>
    public static string Version { get; } = typeof(TraceLog).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()!
        .InformationalVersion;

    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SwDxfExport",
        "Logs");

    private TraceLog()
    {
    }

    /// <summary>
    /// Calls to this method are compiled away unless the calling code is built with DEBUG defined.
    /// </summary>
    [Conditional("DEBUG")]
    public void Debug(string message) => Write("DEBUG", message);

    public void Info(string message) => Write("INFO", message);

    public void Warning(string message, string? technicalDetails = null)
        => Write("WARN", technicalDetails is null ? message : message + Environment.NewLine + technicalDetails);

    public void Error(string message, Exception? error)
        => Write("ERROR", message + Environment.NewLine + error);

    // The mutex covers every AppDomain and process using this shared log file.
    private static void Write(string level, string message)
    {
        // Uses a UTC round-trip timestamp, and Invariant keeps the formatting independent of the
        // current culture.
        var entry = FormattableString.Invariant(
            $"{DateTimeOffset.UtcNow:O} [{level}] [поток {Thread.CurrentThread.ManagedThreadId}] {message}{Environment.NewLine}");

        try
        {
            using var mutex = new Mutex(false, @"SwDxfExport.Log");
            bool locked;
            try
            {
                locked = mutex.WaitOne(TimeSpan.FromSeconds(1));
            }
            catch (AbandonedMutexException)
            {
                locked = true;
            }

            // After one second without the lock, the entry is traced instead of waiting longer.
            if (!locked)
            {
                Trace.WriteLine(entry);
                return;
            }

            try
            {
                Directory.CreateDirectory(Folder);
                var log = Path.Combine(Folder, "SwDxfExport.log");
                // The check adds the entry's encoded size, so rotation happens before the file
                // would pass the limit; a single entry larger than the limit still lands in a
                // fresh file.
                if (new FileInfo(log).Exists && new FileInfo(log).Length + Encoding.GetByteCount(entry) > MaximumBytes)
                {
                    Rotate(log);
                }

                File.AppendAllText(log, entry, Encoding);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Trace.WriteLine(entry + error);
        }
    }

    /// <summary>
    /// Example with FileCount 5: .4 is deleted, .3 becomes .4, .2 becomes .3, .1 becomes .2, and
    /// the live log becomes .1. Deleting a missing .4 does not throw.
    /// </summary>
    private static void Rotate(string log)
    {
        File.Delete(log + "." + (FileCount - 1));
        for (var index = FileCount - 2; index >= 1; index--)
        {
            var source = log + "." + index;
            if (File.Exists(source))
            {
                File.Move(source, log + "." + (index + 1));
            }
        }

        File.Move(log, log + ".1");
    }
}
