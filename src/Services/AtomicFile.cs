/*
 * Writes text files by filling a uniquely named temp file beside the target, then replacing or
 * moving it into place, so the target holds either the old or the new contents. One static lock
 * serialises reads, writes and read-modify-write updates within this process.
 */
using System.IO;

namespace DaltaVo.Services;

public static class AtomicFile
{
    private static readonly object Gate = new();

    public static string ReadAllText(string path)
    {
        lock (Gate)
        {
            return File.ReadAllText(path);
        }
    }

    public static void WriteAllText(
        string path, string contents, System.Text.Encoding? encoding = null)
    {
        lock (Gate)
        {
            WriteCore(path, contents, encoding);
        }
    }

    public static void UpdateAllText(string path, Func<string, string> update)
    {
        lock (Gate)
        {
            // update receives null when the file does not exist yet, and its result is written as
            // UTF-8 without BOM.
            string current = File.Exists(path) ? File.ReadAllText(path) : null;
            WriteCore(path, update(current));
        }
    }

    private static void WriteCore(string path, string contents, System.Text.Encoding? encoding = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, contents, encoding ?? new System.Text.UTF8Encoding(false));
            // Retries the swap after an IOException or UnauthorizedAccessException, waiting 10,
            // 20, 30, 40 and then 50 ms; the sixth failure propagates.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        File.Replace(temp, path, null);
                    }
                    else
                    {
                        File.Move(temp, path);
                    }
                    return;
                }
                catch (Exception ex) when (attempt < 5 && (ex is IOException or UnauthorizedAccessException))
                {
                    Thread.Sleep(10 * (attempt + 1));
                }
            }
        }
        finally
        {
            // Removes the temp file if the swap never happened.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }
}
