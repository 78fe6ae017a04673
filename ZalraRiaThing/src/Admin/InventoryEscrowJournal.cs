/*
 * Stores escrow records as binary files in one directory, one file per token, each holding a body
 * followed by the SHA-256 digest of that body. Save checks a record with Validate. When its token
 * already has a file, Save reads that file back and accepts only a forward state move that keeps
 * the item and participants, changing the pickup or receiver only at set points. It then writes a
 * temporary file with write-through and swaps it in. LoadAll reads every record file in ordinal
 * name order through Read, which checks the digest, layout and Validate rules, and keeps the
 * records of one world.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ZalraRia.Thing.Moderation;

namespace ZalraRia.Thing.Admin;

/// <summary>Crash-safe, bounded journal of exact inventory images, one checksummed binary
/// file per token. Every string is stored as a length-prefixed UTF-8 field.</summary>
public sealed class InventoryEscrowJournal
{
    /// <summary>
    /// Caps the number of .escrow files: Save refuses a new token once 4096 files exist, and
    /// LoadAll throws when it finds more than 4096.
    /// </summary>
    public const int MaxRecords = 4096;
    /// <summary>
    /// Limit on the payload string, checked by Validate in characters and used by Read as the byte
    /// limit of that field; base64 text is ASCII, so the two agree.
    /// </summary>
    public const int MaxPayloadBytes = 11000;
    /// <summary>
    /// Read refuses a larger file before reading any bytes, which also keeps the later int cast in
    /// range.
    /// </summary>
    public const int MaxRecordBytes = 32 * 1024;
    /// <summary>
    /// First int of every body; Read rejects a file whose first int differs.
    /// </summary>
    private const int Magic = 0x4D574553;
    /// <summary>
    /// Second int of every body; only this exact value is accepted on read.
    /// </summary>
    private const int Version = 1;
    /// <summary>
    /// Size of the SHA-256 digest appended after the body.
    /// </summary>
    private const int DigestBytes = 32;
    /// <summary>
    /// UTF-8 with no byte-order mark that throws on invalid data. Its DecoderFallbackException is
    /// an ArgumentException, so Read's catch turns a bad string into InvalidDataException instead
    /// of replacing characters silently.
    /// </summary>
    private static readonly System.Text.Encoding Utf8 = new System.Text.UTF8Encoding(false, true);
    private readonly string directory;

    public InventoryEscrowJournal(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("An escrow directory is required.", nameof(path));
        // Resolved once against the current directory, so later changes of the current directory
        // do not move the journal.
        directory = Path.GetFullPath(path);
    }

    /// <summary>Atomically stages and replaces one fixed-width token record. A later receipt
    /// must preserve item/participant identity and can only advance its one-way state.</summary>
    public void Save(EscrowRecord record)
    {
        // Runs before any disk access, so an invalid record leaves the directory untouched.
        Validate(record);
        Directory.CreateDirectory(directory);
        // After Validate the token is 32 lowercase hex characters, so the name has no separators
        // and stays inside the directory.
        var final = Path.Combine(directory, record.Token + ".escrow");
        bool exists = File.Exists(final);
        // An existing token goes through the transition checks below and is swapped in with
        // File.Replace. A new token is refused once 4096 files exist; the count stops after
        // MaxRecords + 1 files.
        if (exists)
        {
            // Read throws on a damaged or mismatched file, so a corrupt record blocks every later
            // write to its token.
            var old = Read(final);
            if (old.World != record.World || old.AdminId != record.AdminId || old.TargetId != record.TargetId ||
                !old.Slot.Same(record.Slot) || old.Payload != record.Payload || old.SourceCharacter != record.SourceCharacter)
                throw new InvalidDataException("An escrow token cannot change its item or participants.");
            // Next allows an unchanged state, so the same receipt can be saved again.
            if (!Next(old.State, record.State)) throw new InvalidDataException(
                "An escrow receipt cannot reverse or skip its commit decision.");
            // Example: on Prepared to CommitRequested an empty pickup may become "p1", but
            // CanBindPickup refuses a later change back to empty.
            if (old.Pickup != record.Pickup && !CanBindPickup(old, record))
                throw new InvalidDataException("An escrow token cannot change its bound pickup.");
            // A receiver character may be supplied exactly once, on the move from
            // Released to ClaimRequested; no later write may change it.
            if (old.ReceiverCharacter != record.ReceiverCharacter &&
                (old.State != EscrowState.Released || record.State != EscrowState.ClaimRequested ||
                old.ReceiverCharacter.Length != 0 || record.ReceiverCharacter.Length == 0))
                throw new InvalidDataException("An escrow token cannot change its bound receiver character.");
        }
        else if (Directory.EnumerateFiles(directory, "*.escrow").Take(MaxRecords + 1).Count() >= MaxRecords)
            throw new InvalidDataException("The escrow journal is full.");

        // Layout: magic, version, world as 8 bytes, then string fields each with an int32 length
        // prefix, with the state int between pickup and source character. Read expects exactly
        // this order.
        byte[] body;
        using (var memory = new MemoryStream())
        using (var writer = new BinaryWriter(memory, Utf8, true))
        {
            writer.Write(Magic);
            writer.Write(Version);
            writer.Write(record.World);
            Write(writer, record.Token);
            Write(writer, record.AdminId);
            Write(writer, record.TargetId);
            Write(writer, record.Slot.Text);
            Write(writer, record.Payload);
            Write(writer, record.Pickup);
            writer.Write((int)record.State);
            Write(writer, record.SourceCharacter);
            Write(writer, record.ReceiverCharacter);
            body = memory.ToArray();
        }
        byte[] digest;
        // The digest covers the body only and is appended after it, matching the split Read uses.
        using (var sha = SHA256.Create()) digest = sha.ComputeHash(body);
        // A random GUID makes each temporary name unique, so concurrent saves of one token do not
        // share a file. The file sits in the journal directory, so the final swap stays within it.
        var temp = Path.Combine(directory, record.Token + "." + Guid.NewGuid().ToString("N") + ".tmp");
        // The finally block deletes the temporary file whenever it still exists, for example after
        // a failed write or a refused swap.
        try
        {
            // CreateNew fails instead of reusing an existing file. WriteThrough together with
            // Flush(true) pushes the bytes to disk before the swap.
            using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                4096, FileOptions.WriteThrough))
            {
                file.Write(body, 0, body.Length);
                file.Write(digest, 0, digest.Length);
                file.Flush(true);
            }
            // File.Move does not overwrite, so a file created for the same token after the exists
            // check makes this throw rather than be lost.
            if (exists) File.Replace(temp, final, null);
            else File.Move(temp, final);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>Loads only the current world and rejects any malformed or checksum-differing record.</summary>
    public IReadOnlyList<EscrowRecord> LoadAll(long world)
    {
        // World 0 is never valid (Validate refuses it), so asking for it is an argument error.
        if (world == 0) throw new ArgumentException("An escrow world is required.", nameof(world));
        // No directory means nothing has been saved yet: an empty list, not an error.
        if (!Directory.Exists(directory)) return Array.Empty<EscrowRecord>();
        // Taking one file past the limit detects an oversized journal without enumerating
        // everything.
        var files = Directory.EnumerateFiles(directory, "*.escrow").Take(MaxRecords + 1).ToArray();
        if (files.Length > MaxRecords) throw new InvalidDataException("The escrow journal exceeds its record limit.");
        var list = new List<EscrowRecord>();
        // Ordinal name order, which is token order, gives the same result list on every load.
        foreach (var path in files.OrderBy(path => path, StringComparer.Ordinal))
        {
            // A single bad file, even one from another world, makes the whole load throw.
            var record = Read(path);
            if (record.World == world) list.Add(record);
        }
        return list;
    }

    private static EscrowRecord Read(string path)
    {
        byte[] bytes;
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // The minimum is 52 bytes: 4 magic + 4 version + 8 world + 4 for the first length
            // prefix + 32 digest.
            if (file.Length < 4 + 4 + 8 + 4 + DigestBytes || file.Length > MaxRecordBytes)
                throw new InvalidDataException("Invalid escrow record length.");
            bytes = new byte[(int)file.Length];
            int offset = 0;
            // FileStream.Read may return fewer bytes than asked, so it loops until the buffer is
            // full. A zero-byte read before that means the file shrank.
            while (offset < bytes.Length)
            {
                int read = file.Read(bytes, offset, bytes.Length - offset);
                if (read == 0) throw new InvalidDataException("Truncated escrow record.");
                offset += read;
            }
        }
        int bodyLength = bytes.Length - DigestBytes;
        byte[] computed;
        using (var sha = SHA256.Create()) computed = sha.ComputeHash(bytes, 0, bodyLength);
        // Any differing digest byte rejects the file before the body is parsed.
        for (int i = 0; i < DigestBytes; i++) if (computed[i] != bytes[bodyLength + i])
            throw new InvalidDataException("The escrow record checksum differs.");
        try
        {
            // The stream covers only the body, so a fully consumed body leaves Position equal to
            // bodyLength.
            using var memory = new MemoryStream(bytes, 0, bodyLength, false);
            using var reader = new BinaryReader(memory, Utf8);
            if (reader.ReadInt32() != Magic || reader.ReadInt32() != Version)
                throw new InvalidDataException("Unknown escrow record version.");
            long world = reader.ReadInt64();
            // Byte limits per field: token 32, ids 640, slot text 1024, payload MaxPayloadBytes,
            // pickup 512, characters 32.
            string token = Read(reader, 32);
            string admin = Read(reader, 640);
            string target = Read(reader, 640);
            if (!ItemSlot.TryParse(Read(reader, 1024), out var item)) throw new InvalidDataException("Invalid escrow item slot.");
            string payload = Read(reader, MaxPayloadBytes);
            string pickup = Read(reader, 512);
            // Any int is accepted here; Validate later rejects values outside the declared states.
            var state = (EscrowState)reader.ReadInt32();
            string sourceCharacter = Read(reader, 32);
            string receiverCharacter = Read(reader, 32);
            var record = new EscrowRecord(world, token, admin, target, item, payload, pickup, state,
                sourceCharacter, receiverCharacter);
            // Refuses trailing bytes after the last field, and a file whose name does not match
            // the token stored inside it.
            if (memory.Position != bodyLength || Path.GetFileName(path) != record.Token + ".escrow")
                throw new InvalidDataException("The escrow token or record boundary differs.");
            // The same rules as Save, so a hand-edited file with a valid digest still has to be a
            // valid record.
            Validate(record);
            return record;
        }
        catch (Exception x) when (x is ArgumentException or FormatException or EndOfStreamException)
        {
            // Argument, format and end-of-stream errors all surface as one InvalidDataException
            // that keeps the cause.
            throw new InvalidDataException("Invalid escrow record.", x);
        }
    }

    private static void Validate(EscrowRecord record)
    {
        if (record == null) throw new ArgumentNullException(nameof(record));
        // Tokens must be exactly 32 characters from 0-9 and a-f; uppercase hex is refused.
        if (record.World == 0 || record.Token == null || record.Token.Length != 32 ||
            !record.Token.All(c => (c is >= '0' and <= '9') || (c is >= 'a' and <= 'f')))
            throw new ArgumentException("Invalid escrow world or token.");
        // The admin may be the literal "host" or "server" or a valid identity. The target must be
        // a valid identity and differ from the admin.
        if (!(record.AdminId == "host" || record.AdminId == "server" ||
              GameListIdentity.Valid(record.AdminId)) ||
            !GameListIdentity.Valid(record.TargetId) || record.AdminId == record.TargetId)
            throw new ArgumentException("Invalid escrow participants.");
        // The slot must survive a round trip through its text. Example: a slot with a digest but
        // the default -1 durability writes "-1" as its eighth field, which TryParse refuses.
        if (!ItemSlot.TryParse(record.Slot.Text, out var parsed) || !parsed.Same(record.Slot))
            throw new ArgumentException("Invalid escrow slot.");
        if (record.Payload == null || record.Payload.Length == 0 || record.Payload.Length > MaxPayloadBytes)
            throw new ArgumentException("Invalid escrow payload length.");
        try
        {
            // Re-encoding must reproduce the text exactly. Base64 with embedded whitespace
            // decodes, but it re-encodes differently and is therefore refused.
            if (Convert.ToBase64String(Convert.FromBase64String(record.Payload)) != record.Payload)
                throw new ArgumentException("The escrow payload must be canonical base64.");
        }
        catch (FormatException x) { throw new ArgumentException("Invalid escrow payload.", x); }
        // An empty pickup is allowed; otherwise it may have at most 128 characters and no control
        // characters.
        if (record.Pickup == null || record.Pickup.Length > 128 || record.Pickup.Any(char.IsControl))
            throw new ArgumentException("Invalid escrow pickup id.");
        // Relies on declaration order: Prepared is 0 and DeleteCancelled is 9.
        if (record.State is < EscrowState.Prepared or > EscrowState.DeleteCancelled)
            throw new ArgumentException("Invalid escrow state.");
        // The source and receiver characters are either empty or a non-zero character id.
        if (record.SourceCharacter == null || record.SourceCharacter.Length > 32 ||
            (record.SourceCharacter.Length != 0 &&
             (!long.TryParse(record.SourceCharacter, NumberStyles.AllowLeadingSign,
                 CultureInfo.InvariantCulture, out long sourceCharacter) ||
              sourceCharacter == 0)))
            throw new ArgumentException("Invalid escrow source character.");
        // Same rule as the source character: empty, or a non-zero signed integer of at most 32
        // characters.
        if (record.ReceiverCharacter == null || record.ReceiverCharacter.Length > 32 ||
            (record.ReceiverCharacter.Length != 0 &&
             (!long.TryParse(record.ReceiverCharacter, NumberStyles.AllowLeadingSign,
                 CultureInfo.InvariantCulture, out long receiverCharacter) ||
              receiverCharacter == 0)))
            throw new ArgumentException("Invalid escrow receiver character.");
        // By declaration order this covers DeleteRequested, Deleted and DeleteCancelled. These
        // need an identity-bearing slot and a source character, and must not have a pickup or
        // receiver.
        if (record.State >= EscrowState.DeleteRequested && (!record.Slot.HasIdentity ||
            record.SourceCharacter.Length == 0 || record.Pickup.Length != 0 ||
            record.ReceiverCharacter.Length != 0))
            throw new ArgumentException("A deletion requires an exact source image and no delivery.");
        // Both claim states require the receiver, which Save lets a record gain only on the move
        // from Released.
        if ((record.State == EscrowState.ClaimRequested || record.State == EscrowState.Claimed) &&
            record.ReceiverCharacter.Length == 0)
            throw new ArgumentException("An escrow claim requires its receiver character.");
    }
    /// <summary>
    /// An int32 byte count followed by the UTF-8 bytes, read back by Read(BinaryReader, int).
    /// </summary>
    private static void Write(BinaryWriter writer, string text)
    { var bytes = Utf8.GetBytes(text); writer.Write(bytes.Length); writer.Write(bytes); }
    /// <summary>
    /// Two separate chains: Prepared to CommitRequested to Committed to Released to ClaimRequested
    /// to Claimed, and DeleteRequested to Deleted or DeleteCancelled. Cancelled, Claimed, Deleted
    /// and DeleteCancelled accept only an unchanged state.
    /// </summary>
    private static bool Next(EscrowState previous, EscrowState next)
    {
        if (previous == next) return true;
        return previous switch
        {
            EscrowState.Prepared => next is EscrowState.CommitRequested or EscrowState.Cancelled,
            EscrowState.CommitRequested => next is EscrowState.Committed or EscrowState.Cancelled,
            EscrowState.Committed => next == EscrowState.Released,
            EscrowState.Released => next == EscrowState.ClaimRequested,
            EscrowState.ClaimRequested => next == EscrowState.Claimed,
            EscrowState.DeleteRequested => next is EscrowState.Deleted or EscrowState.DeleteCancelled,
            _ => false,
        };
    }
    /// <summary>
    /// Called only when the pickup differs. It groups as (Committed from CommitRequested or
    /// Committed) OR (unchanged Released or ClaimRequested). The Prepared to CommitRequested case
    /// is handled first.
    /// </summary>
    private static bool CanBindPickup(EscrowRecord previous, EscrowRecord next)
    {
        // Clearing a pickup is never allowed.
        if (next.Pickup.Length == 0) return false;
        // On the commit request a pickup can be added only when none was set.
        if (previous.State == EscrowState.Prepared && next.State == EscrowState.CommitRequested)
            return previous.Pickup.Length == 0;
        return next.State == EscrowState.Committed &&
            previous.State is EscrowState.CommitRequested or EscrowState.Committed ||
            previous.State == next.State &&
                next.State is EscrowState.Released or EscrowState.ClaimRequested;
    }
    private static string Read(BinaryReader reader, int maximum)
    {
        int length = reader.ReadInt32();
        // The remaining-bytes check stops a large length prefix from reading past the body.
        if (length < 0 || length > maximum || length > reader.BaseStream.Length - reader.BaseStream.Position)
            throw new InvalidDataException("Invalid escrow field length.");
        return Utf8.GetString(reader.ReadBytes(length));
    }
}
