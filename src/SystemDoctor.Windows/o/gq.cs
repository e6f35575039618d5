/*
 * Parses a binary module of numbered nodes, each holding a list of opcode/operand entries, and
 * rejects any malformed input by throwing the exception that arv() returns. ast reads and checks
 * the header against the supplied metadata, decodes every node and operand, and checks each
 * operand with asv. It then runs three whole-module passes in order: asw checks each node's final
 * entry and successor list, F060996542FD9EC5E01C2E3D67A1266B matches call and member entries to
 * the metadata tables by instruction position, and asx simulates the typed operand stack across
 * the node graph through EC4A4E09200F785330E9D6DA557C88F6. The remaining helpers read and write
 * fixed-width integers and test strings and byte arrays.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace o
{
    internal static partial class gq
    {
        /// <summary>
        /// Reads a little-endian 32-bit integer at offset, after the same bounds check the other
        /// 32-bit helpers use.
        /// </summary>
        private static int asn(byte[] buffer, int offset)
        {
            // The bound is written as Length - 4 rather than offset + 4 so a huge offset cannot
            // overflow. A buffer shorter than 4 bytes gives a negative limit, so every offset
            // fails.
            if (offset < 0 ||
                offset > buffer.Length - 4)
            {
                throw arv();
            }
            // Bytes 01 00 00 00 yield 1. A top byte of 0x80 or more yields a negative int.
            return buffer[offset] |
                buffer[offset + 1] << 8 |
                buffer[offset + 2] << 16 |
                buffer[offset + 3] << 24;
        }

        /// <summary>
        /// Big-endian counterpart of asn. The first byte becomes the most significant.
        /// </summary>
        private static int B5B3E126C8AFE0F9377F9FEBCA479236(byte[] buffer, int offset)
        {
            if (offset < 0 || offset > buffer.Length - 4)
            {
                throw arv();
            }
            // Bytes 00 00 01 02 yield 258.
            return buffer[offset] << 24 | buffer[offset + 1] << 16 | buffer[offset + 2] << 8 | buffer[offset + 3];
        }

        /// <summary>
        /// Builds a little-endian 64-bit value from two 32-bit reads. The low word comes from
        /// offset and the high word from offset + 4, so the range check covers all eight bytes.
        /// </summary>
        private static long aso(byte[] buffer, int offset)
        {
            int low = asn(buffer, offset);
            uint high = unchecked((uint)asn(buffer, offset + 4));
            // The low word is cast to uint before widening so a negative half such as -1
            // contributes 0xFFFFFFFF instead of sign-extending over the high word.
            return unchecked((uint)low) | (long)high << ACF1935714378A0C2649FC2A251569B4;
        }

        /// <summary>
        /// Big-endian 64-bit read. The high word is taken first from offset, and the low word from
        /// offset + 4.
        /// </summary>
        private static long asp(byte[] buffer, int offset)
        {
            int high = B5B3E126C8AFE0F9377F9FEBCA479236(buffer, offset);
            uint low = unchecked((uint)B5B3E126C8AFE0F9377F9FEBCA479236(buffer, offset + 4));
            // Both halves are widened through uint, so neither sign bit spreads into the other
            // half.
            return (long)(uint)high << ACF1935714378A0C2649FC2A251569B4 | low;
        }

        /// <summary>
        /// Writes value as four little-endian bytes after the usual bounds check. 0x01020304 is
        /// stored as 04 03 02 01.
        /// </summary>
        private static void asq(byte[] buffer, int offset, uint value)
        {
            if (offset < 0 || offset > buffer.Length - 4)
            {
                throw arv();
            }
            buffer[offset] = unchecked((byte)value);
            buffer[offset + 1] = unchecked((byte)(value >> 8));
            buffer[offset + 2] = unchecked((byte)(value >> 16));
            buffer[offset + 3] = unchecked((byte)(value >> 24));
        }

        /// <summary>
        /// Returns true as soon as any character is a control character. An empty string returns
        /// false.
        /// </summary>
        private static bool D5AE032BCFF56A8581ABAC416CD0C0B4(string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                if (char.IsControl(text[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Accepts only strings of exactly the length DA9BD1E73F40099E4ACA00820DF97F02 made of
        /// uppercase hexadecimal digits, with at least one digit other than '0'.
        /// </summary>
        private static bool asr(string value)
        {
            if (value.Length != DA9BD1E73F40099E4ACA00820DF97F02)
            {
                return false;
            }

            bool hasNonZero = false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // Lowercase 'a' to 'f' fall outside both ranges and cause rejection.
                if ((c < '0' || c > '9') && (c < 'A' || c > 'F'))
                {
                    return false;
                }
                hasNonZero |= c != '0';
            }
            // A string made only of '0' characters passes the digit test but returns false here.
            return hasNonZero;
        }

        /// <summary>
        /// Returns true when every byte is zero, and also for an empty array. It ORs all bytes
        /// together with no early exit, so the loop always runs the full length.
        /// </summary>
        private static bool ass(byte[] data)
        {
            byte accumulated = 0;
            foreach (byte value in data)
            {
                accumulated |= value;
            }
            return accumulated == 0;
        }

        /// <summary>
        /// Decodes and fully checks a module, then wraps it with a clone of payload, moduleIndex
        /// and metadata. Every check throws on failure, so a caller gets either a fully checked
        /// object or an exception.
        /// </summary>
        private static gq.A3380086579F3BAC067210286780DA75 ast(
            byte[] data,
            int moduleIndex,
            byte[] opcodeMap,
            gq.BC314BB581F21C20D5672079FC690D58 metadata,
            byte[] payload)
        {
            gq.gx reader = new gq.gx(data);
            // The first four bytes must equal a fixed signature, and the following integer must be
            // 1.
            byte[] magic = reader.avy(4);
            if (magic[0] != 77 || magic[1] != 73 || magic[2] != 86 || magic[3] != 77)
            {
                throw arv();
            }
            if (reader.avz() != 1)
            {
                throw arv();
            }

            // The flag byte may only be 0 or 1, and the byte after it must be zero.
            byte flags = reader.DE5393D3BAD823954BA52EC4661E928D();
            if (flags > 1 || reader.DE5393D3BAD823954BA52EC4661E928D() != 0)
            {
                throw arv();
            }

            // The flag is stored on the reader before any counts are read, so all later reads see
            // it.
            reader.D44C9B55596BF6A5C10759AFAC8F775C = flags == 1;
            int nodeCount = reader.avz();
            int entryNode = reader.avz();
            int totalEntries = reader.awa();
            int maxStackDepth = reader.avz();
            int localCount = reader.avz();
            int argumentCount = reader.avz();
            // Sixteen header bytes are read and discarded.
            reader.avy(16);
            // Header limits: at least one node, entry node 0, 1 to 512 entries, at most 16 of the
            // A7C6 count, and maxStackDepth and the two slot counts must equal the metadata's bbi
            // and array lengths exactly.
            if (nodeCount < 1 || nodeCount > DA9BD1E73F40099E4ACA00820DF97F02 || entryNode != 0 || totalEntries < 1 || totalEntries > 512 ||
                maxStackDepth > DA9BD1E73F40099E4ACA00820DF97F02 || localCount > 16 || argumentCount > DA9BD1E73F40099E4ACA00820DF97F02 ||
                maxStackDepth != metadata.bbi || localCount != metadata.A7C6FC346D4D5ADD41B9310FF18553C6.Length ||
                argumentCount != metadata.BA48910960429932D4B86BE01B1F6D59.Length)
            {
                throw arv();
            }

            gq.A305A29CFB8D8D30760AFEF7B3EDBD8F[] nodes = new gq.A305A29CFB8D8D30760AFEF7B3EDBD8F[nodeCount];
            int entriesRead = 0;
            for (int i = 0; i < nodeCount; i++)
            {
                // Node records may arrive in any order. Each index may appear once only, because a
                // filled slot is rejected.
                int nodeIndex = reader.avz();
                int entryCount = reader.awa();
                int childCount = reader.DE5393D3BAD823954BA52EC4661E928D();
                // The entry budget is cumulative. If entriesRead is 500, any entryCount above 12
                // is rejected, so the total can never pass 512.
                if (nodeIndex >= nodeCount || nodes[nodeIndex] != null || entryCount < 1 || entryCount > 512 - entriesRead || childCount > 2)
                {
                    throw arv();
                }

                // A node lists zero, one or two successor indices, and each must be below
                // nodeCount.
                int[] targets = new int[childCount];
                for (int j = 0; j < targets.Length; j++)
                {
                    targets[j] = reader.avz();
                    if (targets[j] >= nodeCount)
                    {
                        throw arv();
                    }
                }

                gq.gz[] entries = new gq.gz[entryCount];
                for (int k = 0; k < entries.Length; k++)
                {
                    byte rawOpcode = reader.DE5393D3BAD823954BA52EC4661E928D();
                    // The raw byte is translated through opcodeMap before any check, so validation
                    // applies to the mapped value.
                    int opcode = opcodeMap[(int)rawOpcode];
                    int hasOperand = reader.DE5393D3BAD823954BA52EC4661E928D();
                    int operandKind = asu(opcode);
                    // hasOperand must be exactly 1 when asu gives the opcode an operand kind and 0
                    // when it gives -1. Any other byte value is rejected.
                    if (opcode < 0 || opcode > 61 || hasOperand != ((operandKind >= 0) ? 1 : 0))
                    {
                        throw arv();
                    }

                    long operand = 0L;
                    if (hasOperand == 1)
                    {
                        // The encoding byte must repeat the kind asu assigned, which selects which
                        // reader method decodes the operand.
                        int encoding = reader.DE5393D3BAD823954BA52EC4661E928D();
                        if (encoding != operandKind)
                        {
                            throw arv();
                        }

                        operand = encoding switch
                        {
                            0 or 1 or 2 or 4 => (long)reader.awb(),
                            3 => reader.awc(),
                            5 or 6 => reader.awd(),
                            _ => throw arv(),
                        };
                    }

                    // The operand is checked against metadata and nodeCount as soon as it is read,
                    // before the entry is stored.
                    asv(opcode, operand, metadata, nodeCount);
                    entries[k] = new gq.gz(opcode, operand);
                }

                entriesRead += entries.Length;
                nodes[nodeIndex] = new gq.A305A29CFB8D8D30760AFEF7B3EDBD8F(nodeIndex, targets, entries);
            }

            // The per-node counts must add up to the header total, and the reader's bat flag must
            // be set.
            if (entriesRead != totalEntries || !reader.bat)
            {
                throw arv();
            }

            for (int l = 0; l < nodes.Length; l++)
            {
                if (nodes[l] == null)
                {
                    throw arv();
                }
            }

            // Shape checks run on all nodes before the reference pass and the stack simulation.
            // EC4A4E09200F785330E9D6DA557C88F6 relies on the call and member lookups that asv has
            // already confirmed.
            foreach (gq.A305A29CFB8D8D30760AFEF7B3EDBD8F node in nodes)
            {
                asw(node, nodeCount);
            }

            F060996542FD9EC5E01C2E3D67A1266B(nodes, metadata);
            asx(nodes, entryNode, metadata);
            // The payload is cloned, so later writes to the caller's array do not reach the
            // returned object.
            return new gq.A3380086579F3BAC067210286780DA75((byte[])payload.Clone(), nodes, entryNode, moduleIndex, metadata);
        }

        /// <summary>
        /// Maps an opcode to the operand kind it requires, or -1 for no operand. For example, 36
        /// gives kind 4 and 0 gives -1.
        /// </summary>
        private static int asu(int opcode)
        {
            return (opcode switch
            {
                >= 2 and <= 3 => 0,
                >= 4 and <= 5 => 1,
                6 => 2,
                7 => 3,
                >= 34 and <= 46 => 4,
                >= 55 and <= 57 => 5,
                >= 58 and <= 61 => 6,
                _ => -1,
            });
        }

        /// <summary>
        /// Range-checks one operand by opcode group. Opcodes 6 and 7, and those without operands,
        /// pass unchecked.
        /// </summary>
        private static void asv(int opcode, long operand, gq.BC314BB581F21C20D5672079FC690D58 metadata, int nodeCount)
        {
            // Opcodes 2 and 3 index the A7C6 array, and 4 and 5 index the BA48 array. The operand
            // must lie in [0, Length).
            bool invalid = opcode is 2 or 3
                ? operand < 0L || !(operand < metadata.A7C6FC346D4D5ADD41B9310FF18553C6.Length)
                : opcode is 4 or 5 && (operand < 0L || !(operand < metadata.BA48910960429932D4B86BE01B1F6D59.Length));

            // Opcodes 34 to 46 must name an existing node, and 55 to 61 must match some metadata
            // entry by opcode and operand, at any position.
            if (invalid ||
                (opcode >= 34 && opcode <= 46 && (operand < 0L || operand >= nodeCount)) ||
                (opcode >= 55 && opcode <= 57 && (operand < 0L || !CF94F9A9848DF722D336B9133AD8DC3D(metadata, opcode, operand))) ||
                (opcode >= 58 && opcode <= 61 && (operand < 0L || !asy(metadata, opcode, operand))))
            {
                throw arv();
            }
        }

        /// <summary>
        /// Checks a node's entry list and successor list together. The node's last entry decides
        /// how many successors it must have and which ones.
        /// </summary>
        private static void asw(gq.A305A29CFB8D8D30760AFEF7B3EDBD8F node, int nodeCount)
        {
            // No entry except the last may be one for which atf reports true.
            for (int i = 0; i < node.bbr.Length - 1; i++)
            {
                if (atf(node.bbr[i].bbs))
                {
                    throw arv();
                }
            }

            gq.gz last = node.bbr[node.bbr.Length - 1];
            int opcode = last.bbs;
            // Opcode 47 ends a node with no successors.
            if (opcode == 47)
            {
                if (node.bbq.Length != 0)
                {
                    throw arv();
                }
            }
            else if (opcode == 34)
            {
                // Opcode 34 has exactly one successor, which must equal its operand.
                if (node.bbq.Length != 1 || node.bbq[0] != last.D54F72531C7FFF44DB40E3E8ED18E08E)
                {
                    throw arv();
                }
            }
            else if (opcode >= 35 && opcode <= 46)
            {
                // Opcodes 35 to 46 need two successors in a fixed order: the operand first, then
                // node bbp + 1. For node 3 of 5 ending in opcode 40 with operand 1, the list must
                // be [1, 4].
                if (node.bbp + 1 >= nodeCount || node.bbq.Length != 2 ||
                    node.bbq[0] != last.D54F72531C7FFF44DB40E3E8ED18E08E || node.bbq[1] != node.bbp + 1)
                {
                    throw arv();
                }
            }
            else if (node.bbp + 1 >= nodeCount || node.bbq.Length != 1 || node.bbq[0] != node.bbp + 1)
            {
                throw arv();
            }
        }

        /// <summary>
        /// Walks the node graph breadth-first from entryNode, carrying a stack of gy types. It
        /// records the stack each node starts with and requires every path into a node to bring the
        /// same stack.
        /// </summary>
        private static void asx(gq.A305A29CFB8D8D30760AFEF7B3EDBD8F[] nodes, int entryNode, gq.BC314BB581F21C20D5672079FC690D58 metadata)
        {
            gq.gy[][] stackStates = new gq.gy[nodes.Length][];
            Queue<int> pending = new Queue<int>();
            // The entry node starts with an empty stack. A null slot marks a node not yet reached.
            stackStates[entryNode] = Array.Empty<gq.gy>();
            pending.Enqueue(entryNode);
            int visited = 0;
            int maxDepth = 0;
            while (pending.Count > 0)
            {
                int current = pending.Dequeue();
                visited++;
                // Works on a copy, so the recorded entry state of the current node is never
                // changed.
                List<gq.gy> stack = new List<gq.gy>(stackStates[current]);
                gq.A305A29CFB8D8D30760AFEF7B3EDBD8F node = nodes[current];
                gq.gz[] entries = node.bbr;
                foreach (gq.gz entry in entries)
                {
                    EC4A4E09200F785330E9D6DA557C88F6(entry, stack, metadata);
                    if (stack.Count > maxDepth)
                    {
                        maxDepth = stack.Count;
                    }
                }

                int[] targets = node.bbq;
                foreach (int target in targets)
                {
                    // Each successor gets its own array, so no two recorded states share storage.
                    gq.gy[] snapshot = stack.ToArray();
                    if (stackStates[target] == null)
                    {
                        // A node is queued only the first time it is reached, so each node is
                        // simulated at most once.
                        stackStates[target] = snapshot;
                        pending.Enqueue(target);
                    }
                    else if (!C33CB55B881AB9DFDB4B690384F82E42(stackStates[target], snapshot))
                    {
                        throw arv();
                    }
                }
            }

            if (visited > nodes.Length)
            {
                throw arv();
            }
            // Any node left with a null state was never reached from the entry node, and the
            // module is rejected.
            for (int l = 0; l < stackStates.Length; l++)
            {
                if (stackStates[l] == null)
                {
                    throw arv();
                }
            }
            // The deepest stack seen must equal bbi exactly. With bbi 3 and a peak of 2, the
            // module fails even though nothing overflowed.
            if (maxDepth != metadata.bbi)
            {
                throw arv();
            }
        }

        /// <summary>
        /// Checks that the call and member tables and the call and member entries match one to one.
        /// It pairs each opcode 55 to 61 entry with an unused table row carrying the same position,
        /// opcode and operand.
        /// </summary>
        private static void F060996542FD9EC5E01C2E3D67A1266B(gq.A305A29CFB8D8D30760AFEF7B3EDBD8F[] nodes, gq.BC314BB581F21C20D5672079FC690D58 metadata)
        {
            int referenceCount = 0;
            foreach (gq.A305A29CFB8D8D30760AFEF7B3EDBD8F node in nodes)
            {
                gq.gz[] entries = node.bbr;
                foreach (gq.gz entry in entries)
                {
                    int opcode = entry.bbs;
                    if (opcode >= 55 && opcode <= 61)
                    {
                        referenceCount++;
                    }
                }
            }

            // Because the totals must match and each entry marks a different unused row, every
            // table row ends up consumed exactly once.
            int expectedCount = metadata.FF493BFE73AD0612611A8C8197A7157F.Length + metadata.A383E13F47DB48920B0686422B121AE9.Length;
            if (referenceCount != expectedCount)
            {
                throw arv();
            }

            bool[] usedCalls = new bool[metadata.FF493BFE73AD0612611A8C8197A7157F.Length];
            bool[] usedMembers = new bool[metadata.A383E13F47DB48920B0686422B121AE9.Length];
            // Position counts every entry across all nodes, in node array order and not in
            // execution order. If node 0 has 3 entries, the second entry of node 1 is position 4.
            int position = 0;
            for (int i = 0; i < nodes.Length; i++)
            {
                foreach (gq.gz entry in nodes[i].bbr)
                {
                    int opcode = entry.bbs;
                    if (opcode >= 55 && opcode <= 57)
                    {
                        // An entry with no unused row at its position is rejected, even if an
                        // identical row exists at another position.
                        int callIndex = ata(metadata, usedCalls, position, entry.bbs, entry.D54F72531C7FFF44DB40E3E8ED18E08E);
                        if (callIndex < 0)
                        {
                            throw arv();
                        }
                        usedCalls[callIndex] = true;
                    }
                    else
                    {
                        opcode = entry.bbs;
                        if (opcode >= 58 && opcode <= 61)
                        {
                            int memberIndex = atb(metadata, usedMembers, position, entry.bbs, entry.D54F72531C7FFF44DB40E3E8ED18E08E);
                            if (memberIndex < 0)
                            {
                                throw arv();
                            }
                            usedMembers[memberIndex] = true;
                        }
                    }
                    // Incremented for every entry, not only for references, so positions line up
                    // with the full instruction sequence.
                    position++;
                }
            }
        }

        /// <summary>
        /// True when some call row has this opcode and operand, whatever its position.
        /// </summary>
        private static bool CF94F9A9848DF722D336B9133AD8DC3D(gq.BC314BB581F21C20D5672079FC690D58 metadata, int opcode, long operand)
        {
            return CAD0553B4464D08CB0EF822BA669CF17(metadata, opcode, operand) >= 0;
        }

        /// <summary>
        /// Member-table counterpart of CF94F9A9848DF722D336B9133AD8DC3D.
        /// </summary>
        private static bool asy(gq.BC314BB581F21C20D5672079FC690D58 metadata, int opcode, long operand)
        {
            return B0A2222DB3555DA035B8C32B1F494453(metadata, opcode, operand) >= 0;
        }

        /// <summary>
        /// Returns the first call row matching opcode and operand, or throws. If rows share an
        /// opcode and operand, the first one is always chosen.
        /// </summary>
        private static gq.AD53B2F63D7800987C572EED2DA52F14 E9F8E8403A293F506C80075F86827CF3(gq.BC314BB581F21C20D5672079FC690D58 metadata, int opcode, long operand)
        {
            int index = CAD0553B4464D08CB0EF822BA669CF17(metadata, opcode, operand);
            if (index < 0)
            {
                throw arv();
            }
            return metadata.FF493BFE73AD0612611A8C8197A7157F[index];
        }

        /// <summary>
        /// Returns the first matching member row, or throws.
        /// </summary>
        private static gq.C5E5F079A6811632FFD2C2C4704C195B asz(gq.BC314BB581F21C20D5672079FC690D58 metadata, int opcode, long operand)
        {
            int index = B0A2222DB3555DA035B8C32B1F494453(metadata, opcode, operand);
            if (index < 0)
            {
                throw arv();
            }
            return metadata.A383E13F47DB48920B0686422B121AE9[index];
        }

        /// <summary>
        /// Linear search that ignores position and used flags. Returns -1 when nothing matches.
        /// </summary>
        private static int CAD0553B4464D08CB0EF822BA669CF17(gq.BC314BB581F21C20D5672079FC690D58 metadata, int opcode, long operand)
        {
            for (int i = 0; i < metadata.FF493BFE73AD0612611A8C8197A7157F.Length; i++)
            {
                if (metadata.FF493BFE73AD0612611A8C8197A7157F[i].CBD4FA379B2B58987E6D6C7AD8A4BF66 == opcode && metadata.FF493BFE73AD0612611A8C8197A7157F[i].bbb == operand)
                {
                    return i;
                }
            }
            return -1;
        }

        private static int B0A2222DB3555DA035B8C32B1F494453(gq.BC314BB581F21C20D5672079FC690D58 metadata, int opcode, long operand)
        {
            for (int i = 0; i < metadata.A383E13F47DB48920B0686422B121AE9.Length; i++)
            {
                if (metadata.A383E13F47DB48920B0686422B121AE9[i].bbd == opcode && metadata.A383E13F47DB48920B0686422B121AE9[i].DAA87E54715DA378C402F785B882F2AF == operand)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Finds the first call row not yet used whose recorded position, opcode and operand all
        /// match. Returns -1 otherwise.
        /// </summary>
        private static int ata(gq.BC314BB581F21C20D5672079FC690D58 metadata, bool[] used, int position, int opcode, long operand)
        {
            for (int i = 0; i < metadata.FF493BFE73AD0612611A8C8197A7157F.Length; i++)
            {
                if (!used[i] && metadata.FF493BFE73AD0612611A8C8197A7157F[i].bba == position &&
                    metadata.FF493BFE73AD0612611A8C8197A7157F[i].CBD4FA379B2B58987E6D6C7AD8A4BF66 == opcode &&
                    metadata.FF493BFE73AD0612611A8C8197A7157F[i].bbb == operand)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Member-table version of ata, matching the B67F position field together with opcode and
        /// operand.
        /// </summary>
        private static int atb(gq.BC314BB581F21C20D5672079FC690D58 metadata, bool[] used, int position, int opcode, long operand)
        {
            for (int i = 0; i < metadata.A383E13F47DB48920B0686422B121AE9.Length; i++)
            {
                if (!used[i] && metadata.A383E13F47DB48920B0686422B121AE9[i].B67FD9DE39404C1089E759C889539DDB == position &&
                    metadata.A383E13F47DB48920B0686422B121AE9[i].bbd == opcode && metadata.A383E13F47DB48920B0686422B121AE9[i].DAA87E54715DA378C402F785B882F2AF == operand)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Applies one entry's effect to the simulated type stack. Pops go through atc, which
        /// rejects an empty stack, and pushes go through atd, which enforces the bbi limit. Values
        /// are checked against expected types with ate.
        /// </summary>
        private static void EC4A4E09200F785330E9D6DA557C88F6(gq.gz instruction, List<gq.gy> stack, gq.BC314BB581F21C20D5672079FC690D58 metadata)
        {
            int opcode = instruction.bbs;
            switch (opcode)
            {
                // Opcode 0 and the unconditional opcode 34 leave the stack unchanged.
                case 0:
                case 34:
                    break;
                case 1:
                    atd(stack, new gq.gy(8, string.Empty, null, -1, null), metadata);
                    return;
                case 2:
                    // Opcodes 2 and 4 push the type stored in bbh or AB7F at the operand index.
                    // Opcodes 3 and 5 pop a value and check it against that type.
                    atd(stack, metadata.bbh[(int)instruction.D54F72531C7FFF44DB40E3E8ED18E08E], metadata);
                    return;
                case 3:
                    ate(atc(stack), metadata.bbh[(int)instruction.D54F72531C7FFF44DB40E3E8ED18E08E]);
                    return;
                case 4:
                    atd(stack, metadata.AB7FD6811903D4B23BA41C6925680712[(int)instruction.D54F72531C7FFF44DB40E3E8ED18E08E], metadata);
                    return;
                case 5:
                    ate(atc(stack), metadata.AB7FD6811903D4B23BA41C6925680712[(int)instruction.D54F72531C7FFF44DB40E3E8ED18E08E]);
                    return;
                case 6:
                    atd(stack, new gq.gy(3, string.Empty, null, -1, null), metadata);
                    return;
                case 7:
                    atd(stack, new gq.gy(5, string.Empty, null, -1, null), metadata);
                    return;
                case 8:
                    {
                        // Duplicates the top type. This needs one free slot under bbi, since the
                        // pop frees one slot and two pushes follow.
                        gq.gy top = atc(stack);
                        atd(stack, top, metadata);
                        atd(stack, top, metadata);
                        return;
                    }
                case 9:
                    atc(stack);
                    return;
                case >= 10 and <= 19:
                    {
                        // The right operand is on top and is popped first. The left must satisfy
                        // bax and be compatible with the right through awo or awm, and the result
                        // takes the left's type.
                        gq.gy right = atc(stack);
                        gq.gy left = atc(stack);
                        if (!left.bax || (!left.awo(right) && !left.awm(right)))
                        {
                            throw arv();
                        }
                        atd(stack, left, metadata);
                        break;
                    }
                case >= 20 and <= 22:
                    {
                        // The shift amount is on top and must satisfy E414. The shifted value must
                        // satisfy bax and keeps its type.
                        gq.gy shift = atc(stack);
                        gq.gy value = atc(stack);
                        if (!shift.E414C3B4560B7172EAB1FF6C6C5CB34D || !value.bax)
                        {
                            throw arv();
                        }
                        atd(stack, value, metadata);
                        break;
                    }
                case 23:
                case 24:
                    {
                        gq.gy value = atc(stack);
                        if (!value.bax)
                        {
                            throw arv();
                        }
                        atd(stack, value, metadata);
                        break;
                    }
                case >= 25 and <= 28:
                    {
                        if (!atc(stack).bax)
                        {
                            throw arv();
                        }
                        // Conversions 25 to 28 pop a bax value and push kinds 3, 4, 5 and 6 in
                        // that order.
                        byte kind = (byte)(opcode switch
                        {
                            25 => 3,
                            26 => 4,
                            27 => 5,
                            _ => 6,
                        });
                        atd(stack, new gq.gy(kind, string.Empty, null, -1, null), metadata);
                        break;
                    }
                case >= 29 and <= 33:
                    {
                        gq.gy right = atc(stack);
                        gq.gy left = atc(stack);
                        bool compatible = left.awo(right);
                        bool numeric = left.bax & compatible;
                        // Opcode 29 accepts any awo-compatible pair. Opcode 31 accepts a
                        // bax-compatible pair. Both also accept two baw values. Opcodes 30, 32 and
                        // 33 accept only compatible bax pairs. All of them push kind 3.
                        bool bothNullable = (opcode == 29 || opcode == 31) && left.baw && right.baw;
                        if (!((opcode == 29) ? (compatible | bothNullable) : (numeric | bothNullable)))
                        {
                            throw arv();
                        }
                        atd(stack, new gq.gy(3, string.Empty, null, -1, null), metadata);
                        break;
                    }
                case 35:
                case 36:
                    {
                        // Opcodes 35 and 36 pop one value, which must satisfy E8BD, and push
                        // nothing.
                        if (atc(stack).E8BDA6CFB025268CEF34B8D90D6F0A3D)
                        {
                            break;
                        }
                        throw arv();
                    }
                case >= 37 and <= 46:
                    {
                        gq.gy right = atc(stack);
                        gq.gy left = atc(stack);
                        bool compatible = left.awo(right);
                        bool numeric = left.bax & compatible;
                        // Opcodes 37 and 38 use opcode 29's rule, and 39 to 46 need a compatible
                        // bax pair. Nothing is pushed because these end a node as branches.
                        bool equality = opcode == 37 || opcode == 38;
                        bool bothNullable = equality && left.baw && right.baw;
                        if (!(equality ? (compatible | bothNullable) : numeric))
                        {
                            throw arv();
                        }
                        break;
                    }
                case 47:
                    {
                        // When bbj has a non-zero kind, the top value is popped and checked
                        // against it. Either way, the stack must then be empty.
                        if (metadata.bbj.bau != 0)
                        {
                            ate(atc(stack), metadata.bbj);
                        }
                        if (stack.Count != 0)
                        {
                            throw arv();
                        }
                        break;
                    }
                case 48:
                    {
                        // Pops a kind 10 value and pushes kind 6.
                        if (atc(stack).bau != 10)
                        {
                            throw arv();
                        }
                        atd(stack, new gq.gy(6, string.Empty, null, -1, null), metadata);
                        break;
                    }
                case >= 49 and <= 51:
                    {
                        gq.gy key = atc(stack);
                        gq.gy container = atc(stack);
                        // The key must satisfy bay, and the container must be kind 10 with a
                        // non-null element type. The element type is pushed as the result.
                        if (!key.bay || container.bau != 10 || container.C5B60E01098BD1ED53E95205A215B1A1 == null)
                        {
                            throw arv();
                        }
                        D27D1542676A911BAAECDAC6E74D0A7C(container.C5B60E01098BD1ED53E95205A215B1A1, opcode);
                        atd(stack, container.C5B60E01098BD1ED53E95205A215B1A1, metadata);
                        break;
                    }
                case >= 52 and <= 54:
                    {
                        gq.gy value = atc(stack);
                        gq.gy key = atc(stack);
                        gq.gy container = atc(stack);
                        if (!key.bay || container.bau != 10 || container.C5B60E01098BD1ED53E95205A215B1A1 == null)
                        {
                            throw arv();
                        }
                        // Subtracting 3 maps 52 to 54 onto 49 to 51, so each store shares its
                        // load's D27D check. The stored value must match the element type.
                        D27D1542676A911BAAECDAC6E74D0A7C(container.C5B60E01098BD1ED53E95205A215B1A1, opcode - 3);
                        ate(value, container.C5B60E01098BD1ED53E95205A215B1A1);
                        break;
                    }
                case >= 55 and <= 57:
                    {
                        gq.AD53B2F63D7800987C572EED2DA52F14 call = E9F8E8403A293F506C80075F86827CF3(metadata, opcode, instruction.D54F72531C7FFF44DB40E3E8ED18E08E);
                        // Arguments are popped last first, because the final argument is on top.
                        // The receiver, if any, sits below them, and a non-zero return kind is
                        // pushed.
                        for (int i = call.B46AF8CAAA67986196071AEFF9FF9481.Length - 1; i >= 0; i--)
                        {
                            ate(atc(stack), call.B46AF8CAAA67986196071AEFF9FF9481[i]);
                        }
                        if (call.F08323782CDFC8815DE0A6ECDB17FCFD != null)
                        {
                            ate(atc(stack), call.F08323782CDFC8815DE0A6ECDB17FCFD);
                        }
                        if (call.bbc.bau != 0)
                        {
                            atd(stack, call.bbc, metadata);
                        }
                        break;
                    }
                case >= 58 and <= 61:
                    {
                        gq.C5E5F079A6811632FFD2C2C4704C195B member = asz(metadata, opcode, instruction.D54F72531C7FFF44DB40E3E8ED18E08E);
                        // Opcodes 59 and 61 pop a value checked against bbf before an instance is
                        // popped when bbe is set. Opcodes 58 and 60 push bbf afterwards.
                        if (opcode == 59 || opcode == 61)
                        {
                            ate(atc(stack), member.bbf);
                        }
                        if (member.bbe != null)
                        {
                            ate(atc(stack), member.bbe);
                        }
                        if (opcode == 58 || opcode == 60)
                        {
                            atd(stack, member.bbf, metadata);
                        }
                        break;
                    }
                default:
                    // Reached only for values outside 0 to 61, since every opcode in that range
                    // has a case.
                    throw arv();
            }
        }

        /// <summary>
        /// Pops and returns the top type. An empty stack throws instead of underflowing.
        /// </summary>
        private static gq.gy atc(List<gq.gy> stack)
        {
            if (stack.Count == 0)
            {
                throw arv();
            }
            int index = stack.Count - 1;
            gq.gy result = stack[index];
            stack.RemoveAt(index);
            return result;
        }

        /// <summary>
        /// Pushes a type, throwing when the stack already holds bbi items. With bbi 2 and two items
        /// present, the push fails.
        /// </summary>
        private static void atd(List<gq.gy> stack, gq.gy value, gq.BC314BB581F21C20D5672079FC690D58 metadata)
        {
            if (stack.Count >= metadata.bbi)
            {
                throw arv();
            }
            stack.Add(value);
        }

        /// <summary>
        /// Accepts actual when expected is awo-compatible with it, or when expected has kind 8 and
        /// actual satisfies baw. Otherwise it throws.
        /// </summary>
        private static void D2598DFF0A03A2CDD0ADD8F4FDCEA3DA(gq.gy expected, gq.gy actual)
        {
            if (!expected.awo(actual) && (expected.bau != 8 || !actual.baw))
            {
                throw arv();
            }
        }
    }
}
