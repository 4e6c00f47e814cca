/*
 * Moves a directory between two machines through an ApiClient. The sending side zips the directory
 * to a temp file, splits it into 1 MiB pieces, seals each piece with AES-GCM and uploads it with
 * retries. The receiving side downloads the same number of pieces, opens them back into a temp zip
 * and unpacks it under a new timestamped folder. Both sides need the same key and must agree on
 * the chunk count, because each chunk's index and that count are bound into its tag through
 * ChunkPosition. Upload sets metadata, sends chunks in index order, then completes; download
 * checks readiness first and calls FinishTransferAsync only after extraction succeeds.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace ZenlaNex;

public static class RemoteTransferClient
{
    /// <summary>
    /// Plaintext bytes per chunk (1,048,576). Every chunk but the last is exactly this long, so the
    /// chunk count is the archive length divided by this, rounded up.
    /// </summary>
    private const int PlainChunkSize = 1024 * 1024;
    /// <summary>
    /// Payload layout is nonce, then tag, then ciphertext. The download side slices at these same
    /// offsets, so both constants must stay equal on both ends.
    /// </summary>
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// Counts the first try, so a chunk waits at most four times before the upload gives up.
    /// </summary>
    private const int UploadAttempts = 5;

    public static async Task UploadBundleAsync(ApiClient api, string code, string sourceToken, byte[] key, string bundleDirectory, Action<string, int>? progress = null)
    {
        // A random GUID in the name keeps concurrent uploads from sharing a temp file; the finally
        // block removes it whatever happens.
        string tempZip = Path.Combine(Path.GetTempPath(), $"sysazo-{Guid.NewGuid():N}.zip");
        try
        {
            progress?.Invoke("Preparing encrypted remote package…", 0);
            // Passing true for includeBaseDirectory puts the folder itself at the top of the
            // archive. The synchronous zip runs on the thread pool so the caller is not blocked.
            await Task.Run(() => ZipFile.CreateFromDirectory(bundleDirectory, tempZip, CompressionLevel.Fastest, true));

            var info = new FileInfo(tempZip);
            // Ceiling division: a 2,621,440-byte zip gives (2,621,440 + 1,048,575) / 1,048,576 = 3
            // chunks. The checked cast throws OverflowException rather than wrapping if the count
            // exceeds int.
            int chunks = checked((int)((info.Length + PlainChunkSize - 1L) / PlainChunkSize));
            // Metadata goes out before any chunk; the receiver later reads this count and size
            // back as Transfer_Chunks and Transfer_Size.
            await api.SetTransferMetaAsync(code, sourceToken, Path.GetFileName(tempZip), info.Length, chunks);

            using FileStream input = File.OpenRead(tempZip);
            // One plaintext buffer is reused for every chunk, while ciphertext and payload arrays
            // are new each time because they are handed to the upload.
            var plain = new byte[PlainChunkSize];
            using var aes = new AesGcm(key, TagSize);
            for (int index = 0; index < chunks; index++)
            {
                // ReadAsync may return fewer bytes than asked, so this fills the buffer until it
                // is full or end of file (n == 0); only the last chunk comes up short.
                int read = 0;
                while (read < plain.Length)
                {
                    int n = await input.ReadAsync(plain.AsMemory(read, plain.Length - read));
                    if (n == 0) break;
                    read += n;
                }
                // Only the bytes actually read are sealed, and GCM ciphertext is as long as its
                // plaintext, so a short last chunk stays short.
                Span<byte> clear = plain.AsSpan(0, read);
                byte[] ciphertext = new byte[read];
                // A fresh random nonce per chunk means no nonce is reused under this key; all
                // chunks share one AesGcm instance and key. The chunk's index and the chunk count
                // are authenticated with it, so a chunk moved, repeated or dropped fails to decrypt.
                byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
                byte[] tag = new byte[TagSize];
                aes.Encrypt(nonce, clear, ciphertext, tag, ChunkPosition(index, chunks));
                // Example: a full chunk gives a payload of 12 + 16 + 1,048,576 = 1,048,604 bytes.
                byte[] payload = new byte[NonceSize + TagSize + ciphertext.Length];
                Buffer.BlockCopy(nonce, 0, payload, 0, NonceSize);
                Buffer.BlockCopy(tag, 0, payload, NonceSize, TagSize);
                Buffer.BlockCopy(ciphertext, 0, payload, NonceSize + TagSize, ciphertext.Length);
                // If every retry fails, the IOException propagates, CompleteTransferAsync is never
                // called, and the temp zip is still deleted.
                await UploadChunkWithRetryAsync(api, code, sourceToken, index, payload, chunks, progress);
                // Percent counts chunks done, not bytes; chunk index 0 of 3 reports round(100/3) =
                // 33.
                progress?.Invoke($"Uploading encrypted chunk {index + 1:N0} / {chunks:N0}", (int)Math.Round((index + 1) * 100.0 / chunks));
            }
            // Called only after every chunk has been sent without an exception.
            await api.CompleteTransferAsync(code, sourceToken);
            progress?.Invoke("Encrypted upload complete. Waiting for the destination PC.", 100);
        }
        finally
        {
            try { if (File.Exists(tempZip)) File.Delete(tempZip); } catch { }
        }
    }

    private static async Task UploadChunkWithRetryAsync(ApiClient api, string code, string sourceToken, int index, byte[] payload, int totalChunks, Action<string, int>? progress)
    {
        Exception? last = null;
        for (int attempt = 1; attempt <= UploadAttempts; attempt++)
        {
            try
            {
                await api.UploadChunkAsync(code, sourceToken, index, payload);
                return;
            }
            catch (Exception ex)
            {
                last = ex;
                if (attempt >= UploadAttempts)
                    break;
                // Reports progress as it stood before this chunk; index 2 of 4 gives 50. The zero
                // check avoids dividing by zero.
                int percent = totalChunks > 0 ? (int)Math.Round(index * 100.0 / totalChunks) : 0;
                progress?.Invoke($"Network interruption on chunk {index + 1:N0}; retry {attempt:N0}/{UploadAttempts - 1:N0}…", percent);
                // Waits 2, 4, 6 and 8 seconds after attempts 1–4. The 10-second cap is not
                // reached, because the fifth failure breaks before any delay.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(10, attempt * 2)));
            }
        }
        // The last failure is kept as the inner exception so its cause is not lost.
        throw new IOException($"Encrypted upload failed on chunk {index + 1:N0} after {UploadAttempts:N0} attempts.", last);
    }

    public static async Task<string> DownloadBundleAsync(ApiClient api, string code, string destinationToken, byte[] key, SessionDetails details, string destinationRoot, Action<string, int>? progress = null)
    {
        // Readiness comes only from the details passed in, so the caller must fetch them after the
        // source has completed its upload.
        if (details.Transfer_Ready != 1 || details.Transfer_Chunks < 1)
            throw new InvalidOperationException("The source PC has not finished uploading the encrypted migration yet.");
        Directory.CreateDirectory(destinationRoot);
        string tempZip = Path.Combine(Path.GetTempPath(), $"sysazo-receive-{Guid.NewGuid():N}.zip");
        try
        {
            using var aes = new AesGcm(key, TagSize);
            using (FileStream output = File.Create(tempZip))
            {
                for (int index = 0; index < details.Transfer_Chunks; index++)
                {
                    // Chunks are fetched and written strictly in index order, so appending them
                    // rebuilds the archive byte for byte.
                    byte[] payload = await api.DownloadChunkAsync(code, destinationToken, index);
                    // Anything shorter than nonce plus tag cannot be a valid chunk; a tampered,
                    // wrong-key or misplaced chunk makes Decrypt throw instead of writing bad data.
                    if (payload.Length < NonceSize + TagSize)
                        throw new InvalidDataException($"Encrypted chunk {index} is invalid.");
                    Span<byte> nonce = payload.AsSpan(0, NonceSize);
                    Span<byte> tag = payload.AsSpan(NonceSize, TagSize);
                    Span<byte> ciphertext = payload.AsSpan(NonceSize + TagSize);
                    byte[] clear = new byte[ciphertext.Length];
                    // The associated data uses the receiver's Transfer_Chunks, so if it differs
                    // from the count the source used, every chunk fails authentication.
                    aes.Decrypt(nonce, ciphertext, tag, clear, ChunkPosition(index, details.Transfer_Chunks));
                    await output.WriteAsync(clear);
                    progress?.Invoke($"Receiving encrypted chunk {index + 1:N0} / {details.Transfer_Chunks:N0}", (int)Math.Round((index + 1) * 100.0 / details.Transfer_Chunks));
                }
                // Flushed and closed before the size check below, so FileInfo sees the full
                // length.
                await output.FlushAsync();
            }
            // A Transfer_Size of 0 or less skips this check. Otherwise the rebuilt length must
            // equal the length the source reported.
            if (details.Transfer_Size > 0 && new FileInfo(tempZip).Length != details.Transfer_Size)
                throw new InvalidDataException("The decrypted package size does not match the source metadata.");
            // The local timestamp, down to seconds, names a fresh folder beside anything already
            // in destinationRoot.
            string extractRoot = Path.Combine(destinationRoot, $"Sysazo-Remote-{DateTime.Now:yyyyMMdd-HHmmss}");
            Directory.CreateDirectory(extractRoot);
            await Task.Run(() => ExtractArchiveSafely(tempZip, extractRoot));
            // Runs only after extraction succeeds, so a failed extraction leaves the server-side
            // transfer unfinished.
            await api.FinishTransferAsync(code, destinationToken);
            progress?.Invoke("Remote migration package received and verified.", 100);
            return extractRoot;
        }
        finally
        {
            try { if (File.Exists(tempZip)) File.Delete(tempZip); } catch { }
        }
    }

    // The associated data of a chunk: its index and the chunk count, as "index/count".
    private static byte[] ChunkPosition(int index, int chunks) => System.Text.Encoding.ASCII.GetBytes($"{index}/{chunks}");

    // Sysazo-generated packages contain only ordinary relative paths, but
    // explicit validation keeps the destination secure.
    internal static void ExtractArchiveSafely(string zipPath, string extractRoot)
    {
        // Trailing separators are removed so rootPrefix ends in exactly one separator. For
        // example, with root C:\R, the path C:\R2\x does not start with C:\R\ and is refused.
        string root = Path.GetFullPath(extractRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string rootPrefix = root + Path.DirectorySeparatorChar;
        using ZipArchive zip = ZipFile.OpenRead(zipPath);
        foreach (ZipArchiveEntry entry in zip.Entries)
        {
            // Entries with a blank name are skipped, not rejected.
            if (string.IsNullOrWhiteSpace(entry.FullName))
                continue;
            // Zip entry names use forward slashes; they are converted to the platform separator
            // before the path checks.
            string relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
            if (Path.IsPathRooted(relative))
                throw new InvalidDataException("Archive entry uses an absolute path: " + entry.FullName);
            // High 16 bits of ExternalAttributes hold Unix mode bits; file type 0xA000 marks a
            // symbolic link. The low bits hold the Windows attributes, reparse point among them.
            int mode = (entry.ExternalAttributes >> 16) & 0xF000;
            bool isLink = mode == 0xA000;
            bool reparse = (entry.ExternalAttributes & (int)FileAttributes.ReparsePoint) != 0;
            if (isLink || reparse)
                throw new InvalidDataException("Archive entry is a link/reparse point and was rejected: " + entry.FullName);
            // GetFullPath resolves ".." segments, so a name like a/../../x lands outside root and
            // fails the next test.
            string target = Path.GetFullPath(Path.Combine(root, relative));
            // The comparison ignores case, and a target equal to root itself is allowed.
            if (!target.Equals(root, StringComparison.OrdinalIgnoreCase) &&
                !target.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Archive entry escapes the receive directory: " + entry.FullName);
            // A name ending in a slash is a directory entry; it only creates the folder and has no
            // data to extract.
            if (entry.FullName.EndsWith("/", StringComparison.Ordinal) || entry.FullName.EndsWith("\\", StringComparison.Ordinal))
            {
                Directory.CreateDirectory(target);
                continue;
            }
            string parent = Path.GetDirectoryName(target) ?? "";
            if (string.IsNullOrWhiteSpace(parent))
                throw new InvalidDataException("Archive entry has no valid parent directory: " + entry.FullName);
            Directory.CreateDirectory(parent);
            // With overwrite on, a later entry with the same name replaces a file written by an
            // earlier one.
            entry.ExtractToFile(target, overwrite: true);
        }
    }
}
