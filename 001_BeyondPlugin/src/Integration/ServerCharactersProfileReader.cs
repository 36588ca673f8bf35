/*
 * Parses a serialized native player payload strictly in order, skipping fixed-size fields and
 * length-prefixed strings, and throwing on any unexpected version number, bound or truncation. It
 * returns the trailing custom-data key/value map and, through an out parameter, a copy of the
 * inventory section's raw bytes. Every count and length is checked against the remaining bytes
 * before use, so a corrupt payload fails without large allocations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Beyond.Plugin.Integration
{
    internal static class ServerCharactersProfileReader
    {
        private const int MaximumBytes = 16 * 1024 * 1024;
        internal static Dictionary<string, string> Read(byte[] data, out byte[] inventory)
        {
            if (data == null || data.Length == 0 || data.Length > MaximumBytes)
                throw new InvalidDataException("Unsupported native player payload size.");
            using (var stream = new MemoryStream(data, false))
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                // The first int32 must be exactly 34; any other serialization version throws
                // instead of being guessed at.
                if (reader.ReadInt32() != 34)
                    throw new NotSupportedException("This native player serialization version needs a compatibility review.");
                Skip(reader, 16);
                NativeString(reader);
                Skip(reader, 4);

                // The inventory slice starts at its own version int32, so the copied bytes include
                // that version number.
                int inventoryStart = checked((int)stream.Position);
                if (reader.ReadInt32() != 110)
                    throw new NotSupportedException("This native inventory serialization version needs a compatibility review.");
                // The item count is unsigned 16-bit, so at most 65,535 items are walked.
                int items = reader.ReadUInt16();
                for (int i = 0; i < items; i++)
                {
                    Skip(reader, 7);
                    // Each set flag bit adds an optional field of known size after the 7 fixed
                    // bytes; bits 1 and 2 add nothing here.
                    byte flags = reader.ReadByte();
                    if ((flags & 4) != 0) Skip(reader, 2);
                    if ((flags & 8) != 0) Skip(reader, 2);
                    if ((flags & 16) != 0) Skip(reader, 4);
                    if ((flags & 32) != 0) { Skip(reader, 8); NativeString(reader); }
                    if ((flags & 64) != 0) Skip(reader, 4);
                    if ((flags & 128) != 0)
                    {
                        int extended = reader.ReadByte();
                        // A count byte with its high bit set continues into a second byte as a
                        // 15-bit big-endian value; for example 0x81 0x02 gives (1 << 8) | 2 = 258.
                        if ((extended & 0x80) != 0) extended = ((extended & 0x7f) << 8) | reader.ReadByte();
                        // Each metadata pair needs at least two bytes (two one-byte string
                        // lengths), so a count above half the remaining bytes is impossible.
                        if (extended > (stream.Length - stream.Position) / 2L)
                            throw new InvalidDataException("Invalid native item metadata count.");
                        for (int metadata = 0; metadata < extended; metadata++)
                        {
                            NativeString(reader);
                            NativeString(reader);
                        }
                    }
                    Skip(reader, 1);
                }
                // Copies from inventoryStart up to the current position, which is the end of the
                // last item.
                inventory = new byte[checked((int)stream.Position - inventoryStart)];
                Buffer.BlockCopy(data, inventoryStart, inventory, 0, inventory.Length);

                Strings(reader);
                // The second argument to Count is the smallest possible encoded size of one entry,
                // here a one-byte string length plus 4 bytes.
                int recipes = Count(reader, 5);
                for (int i = 0; i < recipes; i++) { NativeString(reader); Skip(reader, 4); }
                for (int i = 0; i < 5; i++) Strings(reader);
                int food = Count(reader, 2);
                for (int i = 0; i < food; i++) { NativeString(reader); NativeString(reader); }
                NativeString(reader); NativeString(reader);
                Skip(reader, 28);
                int items2 = Count(reader, 5);
                for (int i = 0; i < items2; i++) { NativeString(reader); Skip(reader, 4); }
                if (reader.ReadInt32() != 2)
                    throw new NotSupportedException("This native skill serialization version needs a compatibility review.");
                // Skill entries are exactly 12 bytes each; Count caps them at 65,536, so the
                // product stays within int range.
                Skip(reader, Count(reader, 12) * 12);
                int entries = Count(reader, 2);
                var attributes = new Dictionary<string, string>(StringComparer.Ordinal);
                for (int i = 0; i < entries; i++)
                {
                    string key = NativeString(reader), value = NativeString(reader);
                    // TryAdd makes a repeated custom-data key an error instead of letting a later
                    // value overwrite an earlier one.
                    if (!attributes.TryAdd(key, value))
                        throw new InvalidDataException(
                            "The native character repeats a custom-data key.");
                }
                return attributes;
            }
        }
        private static void Skip(BinaryReader reader, int bytes)
        {
            // Rejects a negative count or any skip past the end, instead of letting the stream
            // position run beyond the data.
            if (bytes < 0 || bytes > reader.BaseStream.Length - reader.BaseStream.Position)
                throw new EndOfStreamException("The native player payload is incomplete.");
            reader.BaseStream.Position += bytes;
        }
        /// <summary>
        /// Limits a collection count to 65,536 and to what the remaining bytes could hold; for
        /// example, 20 remaining bytes with a minimum of 5 allow at most 4 entries.
        /// </summary>
        private static int Count(BinaryReader reader, int minimumBytes)
        {
            int value = reader.ReadInt32();
            if (value < 0 || value > 65536 ||
                value > (reader.BaseStream.Length - reader.BaseStream.Position) / minimumBytes)
                throw new InvalidDataException("The native player collection exceeds its supported bound.");
            return value;
        }
        private static void Strings(BinaryReader reader)
        {
            for (int value = Count(reader, 1), i = 0; i < value; i++) NativeString(reader);
        }
        /// <summary>
        /// Reads the 7-bit variable-length prefix used by BinaryWriter strings: low 7 bits first,
        /// with the high bit meaning that another byte follows. For example 0x85 0x01 gives 5 + (1
        /// &lt;&lt; 7) = 133.
        /// </summary>
        private static string NativeString(BinaryReader reader)
        {
            uint length = 0; int shift = 0;
            for (int i = 0; i < 5; i++)
            {
                byte part = reader.ReadByte();
                // The fifth byte may use only its low 4 bits, since 4 × 7 + 4 = 32 bits; more
                // would overflow a 32-bit length.
                if (i == 4 && (part & 0xf0) != 0)
                    throw new InvalidDataException("Invalid native string length.");
                length |= (uint)(part & 0x7f) << shift;
                if ((part & 0x80) == 0)
                {
                    if (length > MaximumBytes ||
                        length > reader.BaseStream.Length - reader.BaseStream.Position)
                        throw new InvalidDataException("The native string exceeds its payload bound.");
                    // The strict UTF8Encoding throws on invalid byte sequences instead of
                    // substituting replacement characters.
                    return new UTF8Encoding(false, true).GetString(reader.ReadBytes((int)length));
                }
                shift += 7;
            }
            throw new InvalidDataException("Invalid native string length.");
        }
    }
}
