/*
 * Carries positions of map markers for a visit as frames tagged with a scope and a sequence
 * number. A frame is checked with Valid, packed with Encode into a little-endian binary block of
 * at most 2048 bytes, and rebuilt and re-checked by TryDecode. VisitMapInbox keeps the newest
 * frame for one scope, drops older or repeated sequences, and treats a frame as fresh for five
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Beyond.Core
{
    /// <summary>
    /// Valid rejects id 0 and any mark whose byte value is above 2.
    /// </summary>
    public readonly struct VisitMapDot
    {
        public readonly ushort Id;
        public readonly float X, Y, Z;
        public readonly VisitMapMark Mark;
        public VisitMapDot(ushort id, float x, float y, float z, VisitMapMark mark = VisitMapMark.Live)
        { Id = id; X = x; Y = y; Z = z; Mark = mark; }
    }

    public readonly struct VisitMapScope
    {
        public readonly long World;
        public readonly int Area, Slot;
        public readonly string Run, Support, Content;
        public VisitMapScope(long world, int area, int slot, string run, string support, string content)
        { World = world; Area = area; Slot = slot; Run = run; Support = support; Content = content; }
        /// <summary>
        /// Areas up to 20 allow slots 0 to 3, and all other areas allow only slot 0. Run and
        /// Support must be 32-hex-digit GUIDs, and Content must be 1 to 16 printable ASCII
        /// characters.
        /// </summary>
        public bool Valid => VisitMapLayout.ValidArea(Area) && Slot >= 0
            && Slot < (Area <= 20 ? 4 : 1)
            && Guid.TryParseExact(Run, "N", out _) && Guid.TryParseExact(Support, "N", out _)
            && Content != null && Content.Length > 0 && Content.Length <= 16 && Ascii(Content);
        static bool Ascii(string value) { foreach (char c in value) if (c < 32 || c > 126) return false; return true; }
        /// <summary>
        /// A default scope has null strings, so it matches only another default scope.
        /// </summary>
        public bool Matches(VisitMapScope other) =>
            World == other.World && Area == other.Area && Slot == other.Slot && Run == other.Run
            && Support == other.Support && Content == other.Content;
    }

    public sealed class VisitMapFrame
    {
        public const int MaximumDots = 64;
        public const int MaximumBytes = 2048;
        const int Magic = 0x424D5031;
        public readonly VisitMapScope Scope;
        public readonly long Sequence;
        public readonly VisitMapDot[] Dots;
        public VisitMapFrame(VisitMapScope scope, long sequence, VisitMapDot[] dots)
        { Scope = scope; Sequence = sequence; Dots = dots; }

        public bool Valid()
        {
            // All the frame-level checks run before any per-dot work.
            if (!Scope.Valid || Sequence <= 0 || (Dots == null || Dots.Length > MaximumDots)) return false;
            var ids = new HashSet<ushort>();
            var layout = VisitMapLayout.For(Scope.Area);
            foreach (var dot in Dots)
            {
                // Ids must be nonzero and unique (HashSet.Add returns false on a repeat), and each
                // position must lie inside the area layout's envelope.
                if (dot.Id == 0 || !ids.Add(dot.Id) || (byte)dot.Mark > 2
                    || !layout.InEnvelope(dot.X, dot.Y, dot.Z)) return false;
            }
            return true;
        }

        public byte[] Encode()
        {
            if (!Valid()) throw new InvalidDataException("Invalid Beyond map frame.");
            // The writer leaves the stream open, and ToArray runs after Flush inside the writer
            // block so every byte is present.
            using var stream = new MemoryStream();
            using (var output = new BinaryWriter(stream, Encoding.ASCII, true))
            {
            // Layout: int32 magic, int64 world, int64 sequence, then area and slot as bytes, then
            // three length-prefixed ASCII strings and a dot count byte.
            output.Write(Magic); output.Write(Scope.World); output.Write(Sequence);
            output.Write((byte)Scope.Area); output.Write((byte)Scope.Slot);
            Write(output, Scope.Run); Write(output, Scope.Support); Write(output, Scope.Content);
            output.Write((byte)Dots.Length);
            foreach (var dot in Dots)
            {
                // Each dot takes 9 bytes: ushort id, mark byte and three int16 coordinates in
                // tenths. An X of 12.34 is stored as 123 and decodes to 12.3.
                output.Write(dot.Id); output.Write((byte)dot.Mark);
                output.Write((short)Math.Round(dot.X * 10));
                output.Write((short)Math.Round(dot.Y * 10));
                output.Write((short)Math.Round(dot.Z * 10));
            }
            output.Flush();
            // With two 32-character ids and a full 16-character content, a 64-dot frame comes to
            // 682 bytes.
            if (stream.Length > MaximumBytes) throw new InvalidDataException("Beyond map byte budget exceeded.");
            return stream.ToArray();
            }
        }

        static void Write(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length); writer.Write(Encoding.ASCII.GetBytes(text));
        }
        static string Read(BinaryReader reader, int maximum)
        {
            // Reads a one-byte length, then rejects lengths over the maximum, lengths past the
            // remaining data, and any byte outside printable ASCII.
            int count = reader.ReadByte();
            if (count > maximum || reader.BaseStream.Length - reader.BaseStream.Position < count)
                throw new InvalidDataException();
            var bytes = reader.ReadBytes(count);
            foreach (var b in bytes) if (b < 32 || b > 126) throw new InvalidDataException();
            return Encoding.ASCII.GetString(bytes);
        }

        public static bool TryDecode(byte[] data, out VisitMapFrame frame)
        {
            frame = null;
            // No frame shorter than 32 bytes is accepted, since the fixed header fields alone take
            // 22.
            if (data == null || data.Length > MaximumBytes || data.Length < 32) return false;
            try
            {
                using var stream = new MemoryStream(data, false);
                using (var input = new BinaryReader(stream, Encoding.ASCII, true))
                {
                if (input.ReadInt32() != Magic) return false;
                long world = input.ReadInt64();
                long sequence = input.ReadInt64();
                int area = input.ReadByte();
                int slot = input.ReadByte();
                var scope = new VisitMapScope(world, area, slot, Read(input, 32), Read(input, 32), Read(input, 16));
                if (!scope.Valid || sequence <= 0) return false;
                int count = input.ReadByte();
                // The dot bytes must exactly fill the rest of the data, so both trailing and
                // truncated input are rejected.
                if (count > MaximumDots || stream.Length - stream.Position != count * 9) return false;
                var dots = new VisitMapDot[count];
                for (int i = 0; i < count; i++)
                {
                    var id = input.ReadUInt16();
                    var mark = (VisitMapMark)input.ReadByte();
                    // C# evaluates arguments left to right, so the three reads fill X, Y and Z in
                    // order.
                    dots[i] = new VisitMapDot(id, input.ReadInt16() / 10f, input.ReadInt16() / 10f,
                        input.ReadInt16() / 10f, mark);
                }
                var decoded = new VisitMapFrame(scope, sequence, dots);
                // Decoding rebuilds the frame and runs Valid again to check ids, marks and
                // envelope on the decoded values.
                if (!decoded.Valid()) return false;
                frame = decoded;
                return true;
                }
            }
            catch (Exception e) when (e is IOException || e is ArgumentException) { return false; }
        }
    }

    /// <summary>
    /// Holds the single newest accepted frame for the scope it is bound to.
    /// </summary>
    public sealed class VisitMapInbox
    {
        VisitMapScope _scope;
        public VisitMapFrame Frame { get; private set; }
        public double Received { get; private set; }
        public void Bind(VisitMapScope scope)
        {
            // Rebinding to the same scope keeps the stored frame; a different scope discards it.
            if (_scope.Matches(scope)) return;
            _scope = scope; Frame = null; Received = 0;
        }
        public bool Accept(VisitMapFrame frame, VisitMapScope expected, double now)
        {
            if (!expected.Valid || !frame.Scope.Matches(expected) || !frame.Valid() || double.IsNaN(now)
                || double.IsInfinity(now)) return false;
            Bind(expected);
            // Only strictly higher sequences replace the stored frame. After 5 arrives, another 5
            // or a 4 is refused, but a scope change starts over.
            if (Frame != null && frame.Sequence <= Frame.Sequence) return false;
            Frame = frame; Received = now; return true;
        }
        /// <summary>
        /// Fresh means less than 5 s since receipt; a time earlier than the receipt also counts as
        /// not fresh.
        /// </summary>
        public bool Fresh(double now) => Frame != null && now >= Received && now - Received < 5.0;
        public void Clear() { _scope = default; Frame = null; Received = 0; }
    }
}
