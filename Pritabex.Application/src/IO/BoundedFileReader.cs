namespace Pritabex.Application.IO;

public static class BoundedFileReader
{
    /// <summary>
    /// Refuses a missing or empty file, or one larger than maximumBytes, before any of it is read.
    /// </summary>
    public static FileInfo CheckSize(string path, long maximumBytes, string missingMessage, string sizeMessage)
    {
        var file = new FileInfo(Path.GetFullPath(path));
        if (!file.Exists)
        {
            throw new FileNotFoundException(missingMessage, file.FullName);
        }
        if (file.Length <= 0 || file.Length > maximumBytes)
        {
            throw new InvalidDataException(sizeMessage);
        }
        return file;
    }

    /// <summary>
    /// Reads a whole file but never more than maximumBytes: the read stops at one byte past the
    /// limit and throws, so a file that grew after its size was checked cannot fill memory.
    /// </summary>
    public static async Task<byte[]> ReadAllBytesAsync(string path, long maximumBytes, CancellationToken cancellationToken = default)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 16 * 1024, useAsync: true);
        using var target = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
        {
            if (target.Length + read > maximumBytes)
            {
                throw new InvalidDataException($"Datoteka je veća od {maximumBytes} bajtova.");
            }

            target.Write(buffer, 0, read);
        }

        return target.ToArray();
    }
}
