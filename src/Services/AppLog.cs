/*
 * Appends error entries to daltavo.log under DirectoryPath, each stamped with the local time and
 * offset and tagged by operation, and serialises writers with one lock. A failure at any step is
 * swallowed, so logging never throws to its caller.
 */
using System.IO;
using System.Windows;

namespace DaltaVo.Services;

public static class AppLog
{
    private static readonly object Gate = new();
    public static string DirectoryPath { get; set; } =
        Path.Combine(AppContext.BaseDirectory, "kaspi_alerts", "logs");

    public static void Error(string operation, Exception error)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(DirectoryPath);
                string file = Path.Combine(DirectoryPath, "daltavo.log");
                // Past 2,000,000 bytes the log is moved to a .1 file, overwriting any older one.
                if (File.Exists(file) && new FileInfo(file).Length > 2_000_000)
                {
                    File.Move(file, file + ".1", true);
                }
                File.AppendAllText(file, $"{DateTimeOffset.Now:O} [{operation}] {error}\n");
            }
            catch
            {
            }
        }
    }
}
