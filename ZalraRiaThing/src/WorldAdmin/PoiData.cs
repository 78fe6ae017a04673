/*
 * Filters, serializes and reads back named points of interest, held as (name, x, y, z, trader)
 * tuples. Select keeps only rows with a known name and finite coordinates within 20000, resolves
 * trader duplicates, sorts the rows and checks the size limits. Encode writes a versioned binary
 * payload with BinaryWriter and checks those limits again. Decode reads the payload back strictly
 * and rejects an unknown version, a bad count, an invalid row or leftover bytes.
 */
namespace ZalraRia.Thing.WorldAdmin
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    public static class PoiData
    {
        public const string CapabilityId = "cyribex.thing.poi";
        public const string OperationId = "cyribex.thing.poi_locations";
        public static readonly Version Version = new Version(1, 0);
        public const int MaximumLocations = 512;
        public const int MaximumBytes = 16 * 1024;
        /// <summary>
        /// Ordinal, case-sensitive set of the eleven accepted names; Trader singles out three of
        /// them.
        /// </summary>
        static readonly HashSet<string> names = new HashSet<string>(StringComparer.Ordinal)
        {
            "Eikthyrnir", "GDKing", "Bonemass", "Dragonqueen", "GoblinKing",
            "Mistlands_DvergrBossEntrance1", "FaderLocation", "DN_Bossroom",
            "Vendor_BlackForest", "Hildir_camp", "BogWitch_Camp"
        };

        public static bool Known(string name) { return name != null && names.Contains(name); }
        public static bool Trader(string name)
        {
            return name == "Vendor_BlackForest" || name == "Hildir_camp" || name == "BogWitch_Camp";
        }

        static bool Coordinate(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= 20000f;
        }

        static bool Valid(Tuple<string, float, float, float, bool> row)
        {
            return row != null && Known(row.Item1) &&
                Coordinate(row.Item2) && Coordinate(row.Item3) && Coordinate(row.Item4);
        }

        public static IReadOnlyList<Tuple<string, float, float, float, bool>> Select(IEnumerable<Tuple<string, float, float, float, bool>> source)
        {
            Tuple<string, float, float, float, bool>[] supplied = source.Where(Valid).ToArray();
            // For a trader name, once any row carries the trader flag, rows of that name without
            // the flag are dropped; if none carries it, all of its rows stay.
            HashSet<string> confirmed = new HashSet<string>(supplied.Where(row => Trader(row.Item1) && row.Item5)
                .Select(row => row.Item1), StringComparer.Ordinal);
            // Distinct removes rows equal in all five items; the sort goes by name, then x, then
            // z, and y is not used.
            Tuple<string, float, float, float, bool>[] selected = supplied
                .Where(row => !Trader(row.Item1) || row.Item5 || !confirmed.Contains(row.Item1))
                .Distinct()
                .OrderBy(row => row.Item1, StringComparer.Ordinal)
                .ThenBy(row => row.Item2)
                .ThenBy(row => row.Item4)
                .ToArray();
            // The estimate follows Encode's layout: 5 header bytes (version and count), then 14
            // bytes per row plus the name, made of a one-byte length prefix, three 4-byte floats
            // and a bool byte, which holds while names are under 128 bytes.
            if (selected.Length > MaximumLocations ||
                5 + selected.Sum(row => 4 + 10 + Encoding.UTF8.GetByteCount(row.Item1)) > MaximumBytes)
                throw new InvalidOperationException("PoiLimit");
            return Array.AsReadOnly(selected);
        }

        // Private bounded payload: version, count, then (name,x,y,z,trader).
        public static byte[] Encode(IReadOnlyList<Tuple<string, float, float, float, bool>> rows)
        {
            if (rows == null || rows.Count > MaximumLocations || rows.Any(row => !Valid(row)))
                throw new ArgumentException("Invalid POI rows.");
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                // Layout: version byte 1, Int32 count, then per row a length-prefixed UTF-8 name,
                // three Single values and one Boolean byte.
                writer.Write((byte)1);
                writer.Write(rows.Count);
                foreach (Tuple<string, float, float, float, bool> row in rows)
                {
                    writer.Write(row.Item1); writer.Write(row.Item2); writer.Write(row.Item3);
                    writer.Write(row.Item4); writer.Write(row.Item5);
                }
                // The size is checked after writing, so an oversize list throws instead of
                // returning shortened bytes.
                if (stream.Length > MaximumBytes) throw new ArgumentException("POI reply too large.");
                return stream.ToArray();
            }
        }

        // This is Thing's private marked payload, not Core frame encoding. Every
        // field is bounded/finite and every count/row must be consumed exactly.
        public static IReadOnlyList<Tuple<string, float, float, float, bool>> Decode(byte[] bytes)
        {
            // Five bytes is the smallest payload: the version byte plus the count.
            if (bytes == null || bytes.Length < 5 || bytes.Length > MaximumBytes)
                throw new FormatException("Invalid POI payload length.");
            using (MemoryStream stream = new MemoryStream(bytes, false))
            using (BinaryReader reader = new BinaryReader(stream, new UTF8Encoding(false, true)))
            {
                if (reader.ReadByte() != 1) throw new FormatException("Unsupported POI payload.");
                int count = reader.ReadInt32();
                // The count is checked before it sizes the list; a count larger than the rows
                // actually present makes the reader throw at end of stream.
                if (count < 0 || count > MaximumLocations) throw new FormatException("Invalid POI count.");
                List<Tuple<string, float, float, float, bool>> rows = new List<Tuple<string, float, float, float, bool>>(count);
                for (int i = 0; i < count; i++)
                {
                    string name = reader.ReadString();
                    float x = reader.ReadSingle();
                    float y = reader.ReadSingle();
                    float z = reader.ReadSingle();
                    byte traderByte = reader.ReadByte();
                    var row = Tuple.Create(name, x, y, z, traderByte == 1);
                    // Only 0 and 1 are accepted for the trader byte, and each row gets the same
                    // validation as Select's input.
                    if (traderByte > 1 || !Valid(row)) throw new FormatException("Invalid POI row.");
                    rows.Add(row);
                }
                // Any bytes left after the counted rows make the payload invalid.
                if (stream.Position != stream.Length) throw new FormatException("Trailing POI payload.");
                return rows.AsReadOnly();
            }
        }
    }
}
