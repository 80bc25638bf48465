/*
 * Keeps crash-recovery state for one display in two files: a JSON snapshot with the original ramp
 * and a journal id, and a binary frames journal that receives each later applied ramp. The first
 * Save writes the JSON and creates the journal. Each later Save overwrites one of two checksummed
 * slots, taking them in turn. Read starts from the JSON and replaces Applied and PreviousApplied
 * with the newest slot whose hash and journal id check out. Clear closes the journal and deletes
 * both files, so the next Save starts a new journal.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NightLightMonitor;

internal sealed record GammaRecovery(
    ushort[] Original,
    ushort[] Applied,
    ushort[]? PreviousApplied = null,
    Guid? JournalId = null);

internal sealed class GammaRecoveryStore : IGammaRecoveryStore, IDisposable
{
    private readonly string path;
    private readonly string framesPath;
    /// <summary>
    /// A slot's payload is an 8-byte sequence number followed by two ramps of 768 two-byte entries:
    /// 8 + 1536 + 1536 = 3080 bytes. The slot adds a 32-byte SHA-256 of that payload, for 3112
    /// bytes.
    /// </summary>
    internal const int PayloadSize = sizeof(long) + 768 * sizeof(ushort) * 2;
    internal const int SlotSize = PayloadSize + 32;
    /// <summary>
    /// Read and Save share this one slot of scratch space, so calls on one instance must not
    /// overlap.
    /// </summary>
    private readonly byte[] buffer = new byte[SlotSize];
    private FileStream? stream;
    /// <summary>
    /// Holds a copy of the Original ramp the open journal started with; Save refuses any state
    /// whose Original differs.
    /// </summary>
    private ushort[]? baseline;
    private long sequence;

    public GammaRecoveryStore(string path)
    {
        this.path = path;
        framesPath = path + ".frames";
    }

    public static string PathFor(string directory, string displayId)
    {
        // The id is upper-cased before hashing, so ids that differ only in letter case share a
        // file. The name keeps the first 24 hex characters of the SHA-256.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(displayId.ToUpperInvariant())))[..24];
        return Path.Combine(directory, $"display-{hash}.json");
    }

    public GammaRecovery? Read()
    {
        try
        {
            if (!File.Exists(path))
                return null;
            var read = JsonSerializer.Deserialize<GammaRecovery>(File.ReadAllText(path));
            if (read?.Original?.Length != 768 || read.Applied?.Length != 768 ||
                read.PreviousApplied is not null && read.PreviousApplied.Length != 768)
                throw new InvalidOperationException("Ongeldige herstelinformatie voor dit scherm.");
            // With no journal id or no frames file, the JSON alone is the latest state.
            if (read.JournalId is not Guid current || !File.Exists(framesPath))
                return read;

            using var journal = new FileStream(framesPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            byte[] header = new byte[16];
            // A short or different header means the frames file does not belong to this snapshot,
            // so the JSON state stands.
            if (journal.Read(header) != header.Length || new Guid(header) != current)
                return read;
            GammaRecovery recovery = read;
            long found = 0;
            // Picks the slot with the highest sequence number among slots with a valid hash. A
            // partly written slot fails the hash, so the other slot is used instead. For example,
            // slots holding frames 4 and 5 yield frame 5.
            for (int slot = 0; slot < 2; slot++)
            {
                journal.Position = 16 + slot * SlotSize;
                if (journal.Length - journal.Position < SlotSize) continue;
                journal.ReadExactly(buffer);
                long frame = BinaryPrimitives.ReadInt64LittleEndian(buffer);
                if (frame <= found || !SHA256.HashData(buffer.AsSpan(0, PayloadSize)).AsSpan().SequenceEqual(buffer.AsSpan(PayloadSize))) continue;
                var applied = new ushort[768];
                var previous = new ushort[768];
                Buffer.BlockCopy(buffer, 8, applied, 0, 1536);
                Buffer.BlockCopy(buffer, 1544, previous, 0, 1536);
                // Original always comes from the JSON; the journal supplies only the two applied
                // ramps.
                recovery = read with { Applied = applied, PreviousApplied = previous };
                found = frame;
            }
            return recovery;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new InvalidOperationException("Herstelinformatie voor dit scherm is niet leesbaar.", ex);
        }
    }

    public void Save(GammaRecovery state)
    {
        try
        {
            if (stream is null)
                OpenJournal(state);
            // Original must stay the one the journal was opened with; a new base needs Clear
            // first.
            if (!baseline!.AsSpan().SequenceEqual(state.Original))
                throw new InvalidOperationException("De kalibratiebasis wijzigde zonder eerst te herstellen.");
            // The sequence number alternates the slots: frame 1 goes to slot 1 and frame 2 to slot
            // 0. The newest write therefore never overwrites the last complete frame.
            BinaryPrimitives.WriteInt64LittleEndian(buffer, ++sequence);
            Buffer.BlockCopy(state.Applied, 0, buffer, 8, 1536);
            // When there is no previous ramp, the original is stored in its place, so the slot
            // always holds two full ramps.
            Buffer.BlockCopy(state.PreviousApplied ?? state.Original, 0, buffer, 1544, 1536);
            SHA256.HashData(buffer.AsSpan(0, PayloadSize)).CopyTo(buffer.AsSpan(PayloadSize));
            stream!.Position = 16 + (sequence % 2) * SlotSize;
            stream.Write(buffer);
            // Flush(false) hands the bytes to the operating system without asking for a flush to
            // disk.
            stream.Flush(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException("Herstelinformatie kon niet worden opgeslagen; schermkleuren niet aangepast.", ex);
        }
    }

    private void OpenJournal(GammaRecovery state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        Guid id = Guid.NewGuid();
        // The JSON is written to a temporary file and moved over the target, so it is replaced by
        // one move rather than rewritten in place.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(state with { JournalId = id }));
        File.Move(path + ".tmp", path, true);
        // FileMode.Create truncates any earlier frames file. Until the new id header is written,
        // Read finds no matching header and falls back to the JSON written just above.
        var opened = new FileStream(framesPath, FileMode.Create, FileAccess.Write, FileShare.Read, 1, FileOptions.RandomAccess);
        try
        {
            // Sizes the file for the 16-byte id header plus both slots: 16 + 2 × 3112 = 6240
            // bytes. Read's length check then passes for slots not yet written, and their zero
            // bytes carry no matching hash.
            opened.SetLength(16 + SlotSize * 2);
            opened.Write(id.ToByteArray());
            opened.Flush(false);
            // The fields are set only after the header is written. A failure leaves the store
            // unopened, so the next Save starts over.
            stream = opened;
            baseline = (ushort[])state.Original.Clone();
            sequence = 0;
        }
        catch
        {
            opened.Dispose();
            throw;
        }
    }

    public void Clear()
    {
        try
        {
            // Closes the journal handle before its file is deleted and resets the fields, so the
            // next Save opens a new journal with a new id.
            stream?.Dispose();
            stream = null;
            baseline = null;
            sequence = 0;
            File.Delete(framesPath);
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException("Herstelinformatie kon niet worden afgerond.", ex);
        }
    }

    public void Dispose()
    {
        stream?.Dispose();
        stream = null;
    }
}
