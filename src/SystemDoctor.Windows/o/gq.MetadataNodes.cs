/*
 * Reads a tree of typed nodes from a byte buffer and defines the small holder types used alongside
 * it. ReadNodes checks a count prefix and then calls ReadNode once per root, and ReadNode recurses
 * only through kind 10. All readers share one offset, passed by ref and advanced only after a
 * bounds check, and one nextId counter that numbers nodes in the order they finish. Each rejected
 * value throws the exception returned by gq.arv(). KeyMaterial clones the arrays it receives, so
 * each instance owns its own buffers.
 */
using System;
using System.Text;

namespace o;

internal static partial class gq
{
    internal sealed partial class BC314BB581F21C20D5672079FC690D58
    {
        /// <summary>
        /// The count prefix must equal expectedCount exactly, so extra or missing roots are
        /// rejected before any node is read. With expectedCount 0, a zero prefix yields an empty
        /// array.
        /// </summary>
        private static gy[] ReadNodes(byte[] data, ref int offset, int expectedCount, bool allowEmpty, ref int nextId)
        {
            if (ReadLength(data, ref offset) != expectedCount)
            {
                throw gq.arv();
            }

            var nodes = new gy[expectedCount];
            for (var i = 0; i < nodes.Length; i++)
            {
                nodes[i] = ReadNode(
                    data,
                    ref offset,
                    0,
                    allowEmpty,
                    ref nextId);
            }

            return nodes;
        }

        /// <summary>
        /// Each node is laid out as a kind byte, a four-byte length, that many UTF-8 name bytes and
        /// a one-byte child count, followed directly by the child of a kind-10 node. For example,
        /// kind 9 named "ab" takes 1 + 4 + 2 + 1 = 8 bytes.
        /// </summary>
        private static gy ReadNode(byte[] data, ref int offset, int depth, bool allowEmpty, ref int nextId)
        {
            // Roots are at depth 0, so a chain holds at most nine nodes (depths 0 to 8). A kind-10
            // node at depth 8 fails when its child is read.
            if (depth > 8)
            {
                throw gq.arv();
            }

            var kind = ReadByte(data, ref offset);
            var length = ReadLength(data, ref offset);
            // ReadLength accepts any non-negative int, so the name is capped here before ReadBytes
            // runs.
            if (length > 4096)
            {
                throw gq.arv();
            }

            var name = length == 0
                ? string.Empty
                : Encoding.UTF8.GetString(ReadBytes(
                    data,
                    ref offset,
                    length));
            var childCount = ReadByte(data, ref offset);
            if (childCount > 1)
            {
                throw gq.arv();
            }

            var isValueKind = kind is >= 1 and <= 6 or 8;
            // Because && binds tighter than ||, kind 0 is a leaf only when allowEmpty is set,
            // while kinds 1 to 6 and 8 are always leaves. Leaves must have no name and no child.
            if (kind == 0 && allowEmpty || isValueKind)
            {
                if (length != 0 || childCount != 0)
                {
                    throw gq.arv();
                }

                // Post-increment gives this node the current id and leaves the next value for the
                // following node.
                return new gy(kind, string.Empty, null, nextId++, null);
            }

            // Kind 9 is the only kind that carries a name, and that name must not be empty.
            if (kind == 9)
            {
                if (length == 0 || childCount != 0)
                {
                    throw gq.arv();
                }

                return new gy(kind, name, null, nextId++, null);
            }

            if (kind == 10)
            {
                if (length != 0 || childCount != 1)
                {
                    throw gq.arv();
                }

                // The child is read with allowEmpty false and is numbered before its parent. For
                // example, with nextId 5, a kind-10 node wrapping a kind-9 node gives the child 5
                // and the wrapper 6, leaving nextId at 7.
                var child = ReadNode(
                    data,
                    ref offset,
                    checked(depth + 1),
                    false,
                    ref nextId);
                return new gy(kind, string.Empty, child, nextId++, null);
            }

            // Kind 7, kinds above 10 and kind 0 without allowEmpty all end up here.
            throw gq.arv();
        }

        private static byte[] ReadBytes(byte[] data, ref int offset, int count)
        {
            // Once offset is known to be non-negative, comparing data.Length - offset with count
            // cannot overflow, whereas offset + count could.
            if (count < 0 || offset < 0 || data.Length - offset < count)
            {
                throw gq.arv();
            }

            var bytes = gq.asj(data, offset, count);
            offset = checked(offset + count);
            return bytes;
        }

        private static byte ReadByte(byte[] data, ref int offset)
        {
            // Casting to uint turns a negative offset into a huge value, so this single comparison
            // rejects both negative and past-the-end offsets.
            if ((uint)offset >= (uint)data.Length)
            {
                throw gq.arv();
            }

            return data[offset++];
        }

        /// <summary>
        /// Four bytes must be available at offset, and a negative decoded value is rejected, so
        /// every length falls between 0 and int.MaxValue.
        /// </summary>
        private static int ReadLength(byte[] data, ref int offset)
        {
            if (offset < 0 || data.Length - offset < 4)
            {
                throw gq.arv();
            }

            var value = gq.asn(data, offset);
            if (value < 0)
            {
                throw gq.arv();
            }

            offset = checked(offset + 4);
            return value;
        }

        /// <summary>
        /// Advances offset under the same bounds rule as ReadBytes, without producing the skipped
        /// bytes.
        /// </summary>
        private static void Skip(byte[] data, ref int offset, int count)
        {
            if (count < 0 || offset < 0 || data.Length - offset < count)
            {
                throw gq.arv();
            }

            offset = checked(offset + count);
        }

        /// <summary>
        /// Accepts the same kinds as ReadNode (0 only with allowEmpty, 1 to 6 and 8 to 10) but does
        /// not apply the length or child-count rules.
        /// </summary>
        private static bool IsKnownKind(byte kind, bool allowEmpty)
        {
            return (allowEmpty && kind == 0)
                || kind is >= 1 and <= 6 or >= 8 and <= 10;
        }
    }

    /// <summary>
    /// Groups a byte buffer, its entries, a start and length, and a parser. The arrays are stored
    /// by reference, not copied.
    /// </summary>
    private sealed class Section
    {
        private readonly byte[] data;
        private readonly Entry[] entries;
        private readonly int start;
        private readonly int length;
        private readonly gq.BC314BB581F21C20D5672079FC690D58 parser;

        public Section(byte[] data, Entry[] entries, int start, int length, gq.BC314BB581F21C20D5672079FC690D58 parser)
        {
            this.data = data;
            this.entries = entries;
            this.start = start;
            this.length = length;
            this.parser = parser;
        }

        internal byte[] Data => data;

        internal Entry[] Entries => entries;

        internal int Start => start;

        internal int Length => length;

        internal gq.BC314BB581F21C20D5672079FC690D58 Parser => parser;
    }

    private sealed class Entry
    {
        private readonly int id;
        private readonly int[] indices;
        private readonly Marker[] markers;

        public Entry(int id, int[] indices, Marker[] markers)
        {
            this.id = id;
            this.indices = indices;
            this.markers = markers;
        }

        internal int Id => id;

        internal int[] Indices => indices;

        internal Marker[] Markers => markers;
    }

    private readonly record struct Marker(int Id, long Offset);

    private sealed class SectionSet
    {
        private readonly Section[] sections;

        public SectionSet(Section[] sections) => this.sections = sections;

        internal Section[] Sections => sections;
    }

    /// <summary>
    /// Kinds 1 and 2 use Number, with an int32 widened to long, and kind 3 uses Value with Number
    /// 0. A default Constant has kind 0, which none of the factories produce.
    /// </summary>
    internal readonly struct Constant
    {
        private readonly byte kind;
        private readonly long number;
        private readonly object? value;

        private Constant(byte kind, long number, object? value)
        {
            this.kind = kind;
            this.number = number;
            this.value = value;
        }

        internal byte Kind => kind;

        internal long Number => number;

        internal object? Value => value;

        internal static Constant FromInt32(int number) => new(1, number, null);

        internal static Constant FromInt64(long number) => new(2, number, null);

        internal static Constant FromObject(object value) => new(3, 0L, value);
    }

    /// <summary>
    /// A default Slot has kind 0, which keeps it distinct from both ForIndex and Empty().
    /// </summary>
    private readonly record struct Slot(byte Kind, int Index)
    {
        internal static Slot ForIndex(int index) => new(1, index);

        internal static Slot Empty() => new(2, 0);
    }

    private sealed class KeyMaterial
    {
        private readonly byte[] primaryBytes;
        private readonly byte[] secondaryBytes;
        private readonly string primaryName;
        private readonly Guid primaryId;
        private readonly string secondaryName;
        private readonly Guid secondaryId;
        private readonly byte[][] primaryChunks;
        private readonly byte[][] secondaryChunks;
        private readonly byte[][] tertiaryChunks;

        internal KeyMaterial(
            byte[] primaryBytes,
            byte[] secondaryBytes,
            string primaryName,
            Guid primaryId,
            string secondaryName,
            Guid secondaryId,
            byte[][] primaryChunks,
            byte[][] secondaryChunks,
            byte[][] tertiaryChunks)
        {
            gq.DD49BE71075885A35E7727217B8CF6EE(
                primaryBytes,
                secondaryBytes,
                primaryName,
                primaryId,
                secondaryName,
                secondaryId,
                primaryChunks,
                secondaryChunks,
                tertiaryChunks);

            gq.atz();

            this.primaryBytes = (byte[])primaryBytes.Clone();
            gq.atz();
            this.secondaryBytes = (byte[])secondaryBytes.Clone();
            // Strings and Guids cannot change, so they are assigned rather than cloned.
            this.primaryName = primaryName;
            this.primaryId = primaryId;
            this.secondaryName = secondaryName;
            this.secondaryId = secondaryId;

            this.primaryChunks = new byte[primaryChunks.Length][];
            this.secondaryChunks = new byte[secondaryChunks.Length][];
            this.tertiaryChunks = new byte[tertiaryChunks.Length][];
            // The outer arrays are allocated fresh and each inner chunk is cloned, because
            // Array.Clone on a jagged array copies only the outer level.
            for (var i = 0; i < primaryChunks.Length; i++)
            {
                gq.atz();
                PrimaryChunks[i] = (byte[])primaryChunks[i].Clone();
                gq.atz();
                SecondaryChunks[i] = (byte[])secondaryChunks[i].Clone();
                gq.atz();
                TertiaryChunks[i] = (byte[])tertiaryChunks[i].Clone();
            }
        }

        internal byte[] PrimaryBytes => primaryBytes;

        internal byte[] SecondaryBytes => secondaryBytes;

        internal string PrimaryName => primaryName;

        internal Guid PrimaryId => primaryId;

        internal string SecondaryName => secondaryName;

        internal Guid SecondaryId => secondaryId;

        internal byte[][] PrimaryChunks => primaryChunks;

        internal byte[][] SecondaryChunks => secondaryChunks;

        internal byte[][] TertiaryChunks => tertiaryChunks;

        /// <summary>
        /// The constructor clones this instance's arrays again, so the copy shares no buffer with
        /// the original and clearing one leaves the other intact.
        /// </summary>
        internal KeyMaterial Copy()
        {
            return new KeyMaterial(
                PrimaryBytes,
                SecondaryBytes,
                PrimaryName,
                PrimaryId,
                SecondaryName,
                SecondaryId,
                PrimaryChunks,
                SecondaryChunks,
                TertiaryChunks);
        }

        /// <summary>
        /// Hands both byte arrays and every chunk from the three sets to
        /// gq.D0B771E6E7437407526905F91E31A862. Names and GUIDs are left untouched, and the
        /// instance keeps its array references.
        /// </summary>
        internal void Clear()
        {
            gq.D0B771E6E7437407526905F91E31A862(PrimaryBytes);
            gq.D0B771E6E7437407526905F91E31A862(SecondaryBytes);

            foreach (var chunk in PrimaryChunks)
            {
                gq.D0B771E6E7437407526905F91E31A862(chunk);
            }

            foreach (var chunk in SecondaryChunks)
            {
                gq.D0B771E6E7437407526905F91E31A862(chunk);
            }

            foreach (var chunk in TertiaryChunks)
            {
                gq.D0B771E6E7437407526905F91E31A862(chunk);
            }
        }
    }
}
