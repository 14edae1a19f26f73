/*
 * Copies sensitive text to the system clipboard and, after an optional delay or on request, clears
 * it only if the clipboard still holds that same text. Each copy keeps a SHA-256 hash of the text
 * and bumps a generation counter under a lock. A clear request carries the generation it was made
 * for, is sent to the UI dispatcher, and does nothing if a newer copy has happened since.
 * Clipboard text the user copied later has a different hash and is left alone. Every hash and
 * temporary byte buffer is zeroed after use.
 */
using System.Security.Cryptography;
using System.Text;
using Windows.ApplicationModel.DataTransfer;

namespace Pritabex.App.Services;

public static class SensitiveClipboardService
{
    /// <summary>
    /// Hash of the text from the latest copy; null once it has been checked and forgotten, which
    /// turns ClearIfOwned into a no-op.
    /// </summary>
    private static byte[]? _lastExpectedHash;
    /// <summary>
    /// Rises by one on each successful copy, so delayed clears from older copies see a mismatch and
    /// return.
    /// </summary>
    private static long _copyGeneration;
    private static readonly object StateLock = new();

    public static void Copy(string value, int clearAfterSeconds)
    {
        ArgumentNullException.ThrowIfNull(value);

        byte[] expectedHash = HashText(value);
        DataPackage package = new();
        package.SetText(value);

        long generation;
        try
        {
            // The shared state changes only after the clipboard accepts the content, so a failed
            // copy leaves the previous copy's hash and generation in place.
            Clipboard.SetContent(package);

            lock (StateLock)
            {
                if (_lastExpectedHash is not null)
                {
                    // The old hash is zeroed before its reference is dropped.
                    CryptographicOperations.ZeroMemory(_lastExpectedHash);
                }

                _lastExpectedHash = expectedHash;
                _copyGeneration++;
            }
        }
        catch
        {
            CryptographicOperations.ZeroMemory(expectedHash);
            throw;
        }

        if (clearAfterSeconds <= 0)
        {
            return;
        }

        lock (StateLock)
        {
            // The generation is read again under the lock and passed by value, which ties the
            // timer to the copy it was started for.
            generation = _copyGeneration;
        }

        _ = ClearAfterDelayAsync(generation, TimeSpan.FromSeconds(clearAfterSeconds));
    }

    public static void ClearIfOwned()
    {
        long generation;
        lock (StateLock)
        {
            if (_lastExpectedHash is null)
            {
                return;
            }

            generation = _copyGeneration;
        }

        QueueClear(generation);
    }

    private static async Task ClearAfterDelayAsync(long generation, TimeSpan delay)
    {
        try
        {
            // Resumes on a thread-pool thread, so QueueClear has to move the clipboard work onto
            // the dispatcher.
            await Task.Delay(delay).ConfigureAwait(false);
            QueueClear(generation);
        }
        catch
        {
        }
    }

    private static void QueueClear(long generation)
    {
        try
        {
            var dispatcher = App.DispatcherQueue;
            // Clipboard calls here are made from the dispatcher thread: directly if already on it,
            // otherwise through TryEnqueue.
            if (dispatcher.HasThreadAccess)
            {
                _ = ClearIfUnchangedAsync(generation);
                return;
            }

            dispatcher.TryEnqueue(async () => await ClearIfUnchangedAsync(generation));
        }
        catch
        {
        }
    }

    private static async Task ClearIfUnchangedAsync(long generation)
    {
        byte[]? expectedHash;
        lock (StateLock)
        {
            if (_lastExpectedHash is null || generation != _copyGeneration)
            {
                return;
            }

            // A private copy lets the lock be released before the await, and a concurrent Copy can
            // zero the stored array without affecting this comparison.
            expectedHash = _lastExpectedHash.ToArray();
        }

        bool ownershipMatched = false;
        try
        {
            var content = Clipboard.GetContent();
            // With no text on the clipboard there is nothing of ours left to clear, so the stored
            // hash is still forgotten.
            if (!content.Contains(StandardDataFormats.Text))
            {
                ownershipMatched = true;
                return;
            }

            string current = await content.GetTextAsync();
            byte[] currentHash = HashText(current);
            try
            {
                ownershipMatched = true;
                // Checked again because a new Copy may have run while GetTextAsync was awaited.
                if (IsCurrentGeneration(generation) &&
                    CryptographicOperations.FixedTimeEquals(expectedHash, currentHash))
                {
                    Clipboard.Clear();
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(currentHash);
            }
        }
        catch
        {
            // Clipboard može biti nedostupan; sljedeća kopija ili ClearIfOwned
            // može pokušati ponovo.
        }
        finally
        {
            CryptographicOperations.ZeroMemory(expectedHash);
            // The hash is forgotten only once the clipboard was actually read; if reading failed
            // it stays for a later attempt.
            if (ownershipMatched)
            {
                ForgetIfCurrent(generation);
            }
        }
    }

    private static bool IsCurrentGeneration(long generation)
    {
        lock (StateLock)
        {
            return _lastExpectedHash is not null && generation == _copyGeneration;
        }
    }

    private static void ForgetIfCurrent(long generation)
    {
        lock (StateLock)
        {
            if (_lastExpectedHash is null || generation != _copyGeneration)
            {
                return;
            }

            CryptographicOperations.ZeroMemory(_lastExpectedHash);
            _lastExpectedHash = null;
        }
    }

    private static byte[] HashText(string value)
    {
        // Worst-case UTF-8 size, e.g. a 10-character string gives (10 + 1) * 3 = 33 bytes, so
        // GetBytes always fits in the rented buffer.
        int maximumBytes = Encoding.UTF8.GetMaxByteCount(value.Length);
        byte[] rented = System.Buffers.ArrayPool<byte>.Shared.Rent(Math.Max(1, maximumBytes));
        try
        {
            int count = Encoding.UTF8.GetBytes(value, rented);
            return SHA256.HashData(rented.AsSpan(0, count));
        }
        finally
        {
            // The whole pooled array is zeroed because it held the plaintext and is reused by
            // other callers after Return.
            CryptographicOperations.ZeroMemory(rented);
            System.Buffers.ArrayPool<byte>.Shared.Return(rented);
        }
    }
}
