/*
 * Opens a bundle of encrypted profiles and returns them only after every layer checks out. Open
 * validates the fixed 100-byte header, then derives a table key from masterKey and the bundle id
 * and decrypts the descriptor table with AES-GCM. ParseDescriptors turns that table into
 * per-profile entries laid end to end over the rest of the buffer. Each profile is decrypted with
 * its own derived key, and ParseProfile then checks its inner hashes and derived id. Finally the
 * bundle id must equal a digest over the context and all profiles, and the stored order must match
 * a keyed order. Any failure throws the exception built by arv(), and intermediate key and
 * plaintext buffers are zeroed in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SystemDoctor.Windows;

internal static partial class SignedProfileBundle
{
    /// <summary>
    /// Upper bound on the whole bundle buffer, 262,144 bytes, checked before any field is read.
    /// </summary>
    private const int MaximumBundleBytes = 256 * 1024;
    private const int MaximumProfiles = 16;
    /// <summary>
    /// Fixed header length. The header field at offset 12 must equal it, and the descriptor table
    /// must begin right after it.
    /// </summary>
    private const int HeaderSize = 100;

    /// <summary>
    /// Header fields are little-endian (see ReadUInt16). Bytes 8 and 10 hold a version and a zero
    /// word, 12 the header size, 16 the total length, 20 the profile count, 22 a zero word, 24/28
    /// the table offset and cipher length, 36 the data offset, 40 a 12-byte nonce, 52 a 16-byte
    /// tag, and 68 the bundle id.
    /// </summary>
    private static gs Open(
        byte[] bundleBytes,
        EF1535C7CF99CF439018FC07D847A147 context,
        byte[] contextBinding,
        byte[] masterKey)
    {
        int length = bundleBytes.Length;
        bool lengthInvalid = false;
        if (length < HeaderSize || length > MaximumBundleBytes)
        {
            lengthInvalid = true;
        }

        // The length test runs first and short-circuits the rest, so no header read happens on a
        // buffer shorter than 100 bytes.
        if (lengthInvalid
            || !Equal(bundleBytes, 0, aqw, 0, aqw.Length)
            || ReadUInt16(bundleBytes, 8) != 1
            || ReadUInt16(bundleBytes, 10) != 0
            || ReadUInt32(bundleBytes, 12) != HeaderSize
            || (long)ReadUInt32(bundleBytes, 16) != bundleBytes.Length
            || ReadUInt16(bundleBytes, 22) != 0)
        {
            throw arv();
        }

        // The count must be between 1 and 16. An empty bundle is rejected here, and the limit also
        // matches DeriveProfileNonce's index bound.
        int profileCount = ReadUInt16(bundleBytes, 20);
        if (profileCount < 1 || profileCount > MaximumProfiles)
        {
            lengthInvalid = true;
        }

        if (lengthInvalid)
        {
            throw arv();
        }

        // The table is a 16-byte table header followed by one fixed-size entry per profile. It is
        // checked so that an oversized product throws instead of wrapping.
        int tableSize = checked(16 + (profileCount * D069B758BB83BC7CEC9BA08E57AE546D));
        int tableOffset = ReadInt32(bundleBytes, 24);
        int tableCipherLength = ReadInt32(bundleBytes, 28);
        int tablePlainLength = ReadInt32(bundleBytes, ACF1935714378A0C2649FC2A251569B4);
        int dataOffset = ReadInt32(bundleBytes, 36);
        // Plain and cipher lengths must both equal tableSize, because AES-GCM keeps lengths
        // unchanged. Profile data must start exactly where the table ends.
        if (tableOffset != HeaderSize
            || tableCipherLength != tableSize
            || tablePlainLength != tableSize
            || dataOffset != checked(HeaderSize + tableSize)
            || dataOffset > bundleBytes.Length)
        {
            throw arv();
        }

        byte[] bundleId = Slice(bundleBytes, 68, ACF1935714378A0C2649FC2A251569B4);
        byte[] tableNonce = Slice(bundleBytes, 40, 12);
        byte[] tableTag = Slice(bundleBytes, 52, 16);
        // The table nonce is not free: it must equal the value rebuilt from the bundle id. The
        // stored nonce is compared against it below.
        byte[] expectedTableNonce = DeriveTableNonce(bundleId);
        byte[] tableKey = Array.Empty<byte>();
        byte[] tableAdditionalData = Array.Empty<byte>();
        byte[] table = new byte[tableSize];
        var profiles = new List<gt>(profileCount);
        try
        {
            if (ass(bundleId) || !FixedTimeEquals(tableNonce, expectedTableNonce))
            {
                throw arv();
            }

            // The table key is an HMAC of the bundle id under masterKey, so each bundle id yields
            // a different table key.
            tableKey = ComputeDomainHmac(masterKey, ard, bundleId);
            // The additional data ties the table's authentication to the header bytes and to the
            // caller's context. Changing either makes Decrypt fail.
            tableAdditionalData = BuildTableAdditionalData(bundleBytes, context, contextBinding);
            Decrypt(
                tableKey,
                tableNonce,
                Slice(bundleBytes, tableOffset, tableSize),
                tableTag,
                table,
                tableAdditionalData);

            // ParseDescriptors has already checked offsets and lengths against the buffer, so the
            // Slice calls below stay in range.
            foreach (gr descriptor in ParseDescriptors(table, profileCount, dataOffset, bundleBytes.Length))
            {
                byte[] profileKey = Array.Empty<byte>();
                byte[] profileAdditionalData = Array.Empty<byte>();
                byte[] profileBytes = new byte[descriptor.BE335A5E930FD10A94518D1A91FC3503];
                try
                {
                    // Each profile key mixes the bundle id, the descriptor id, the 4-byte index
                    // and the descriptor's metadata hash. A ciphertext moved to another slot or
                    // another bundle therefore fails authentication.
                    profileKey = ComputeDomainHmac(
                        masterKey,
                        are,
                        bundleId,
                        descriptor.baa,
                        UInt32Bytes(descriptor.E363B3F44FEFE7D662F854F53015C5DF),
                        descriptor.bae);
                    profileAdditionalData = BuildProfileAdditionalData(context, contextBinding, bundleId, descriptor);
                    Decrypt(
                        profileKey,
                        descriptor.bag,
                        Slice(bundleBytes, descriptor.bab, descriptor.bac),
                        descriptor.bah,
                        profileBytes,
                        profileAdditionalData);
                    // ParseProfile receives profileBytes, which the finally below zeroes. Any data
                    // kept in the returned profile must come from its own slices.
                    profiles.Add(ParseProfile(profileBytes, descriptor, bundleId, masterKey));
                }
                finally
                {
                    Clear(profileKey);
                    Clear(profileAdditionalData);
                    Clear(profileBytes);
                }
            }

            // Pairwise check over all profiles: any two with equal bak values reject the bundle.
            // This is quadratic, but the count is capped at 16.
            for (int first = 0; first < profiles.Count; first++)
            {
                for (int second = first + 1; second < profiles.Count; second++)
                {
                    if (SameBytes(profiles[first].bak, profiles[second].bak))
                    {
                        throw arv();
                    }
                }
            }

            // The bundle id in the header must equal this digest. Together with the table key
            // derivation, this binds the header to the exact set of decrypted profiles.
            byte[] bundleDigest = ComputeBundleDigest(context, contextBinding, profiles);
            try
            {
                if (!FixedTimeEquals(bundleId, bundleDigest) || !VerifyProfileOrder(profiles, masterKey, bundleId))
                {
                    throw arv();
                }
            }
            finally
            {
                Clear(bundleDigest);
            }

            return new gs(profiles.ToArray());
        }
        catch
        {
            // On any failure, profiles already parsed get DA93A2C3480780E981E964EDCAAD2239 called
            // on them before the exception is rethrown.
            foreach (gt profile in profiles)
            {
                profile.DA93A2C3480780E981E964EDCAAD2239();
            }

            throw;
        }
        finally
        {
            Clear(bundleId);
            Clear(tableNonce);
            Clear(tableTag);
            Clear(expectedTableNonce);
            Clear(tableKey);
            Clear(tableAdditionalData);
            Clear(table);
        }
    }

    /// <summary>
    /// Validates the decrypted table and returns one descriptor per entry. Within each entry, bytes
    /// 0–15 hold the id, 16 the index, 18 a zero word, 20/24/28 the offset and lengths, then the
    /// revision, three hashes, a 12-byte nonce and a 16-byte tag.
    /// </summary>
    private static gr[] ParseDescriptors(byte[] table, int profileCount, int dataOffset, int bundleLength)
    {
        // The table header repeats the version, the profile count and the entry size. A table
        // decrypted under the right key but built for a different count is still rejected.
        if (!Equal(table, 0, D0756FC99D9BCE05699BFF87343CBDC1, 0, D0756FC99D9BCE05699BFF87343CBDC1.Length)
            || ReadUInt16(table, 8) != 1
            || ReadUInt16(table, 10) != 0
            || ReadUInt16(table, 12) != profileCount
            || ReadUInt16(table, 14) != D069B758BB83BC7CEC9BA08E57AE546D)
        {
            throw arv();
        }

        var descriptors = new gr[profileCount];
        // Ids and nonces are tracked as hex strings with ordinal comparison, so byte-identical
        // duplicates collide in the sets.
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        var seenNonces = new HashSet<string>(StringComparer.Ordinal);
        // Profiles must be contiguous and in index order. For example, with dataOffset 500 and
        // cipher lengths 300 and 400, the offsets must be 500 and 800, and the bundle must end at
        // 1200.
        int expectedOffset = dataOffset;
        for (int index = 0; index < descriptors.Length; index++)
        {
            int entry = 16 + (index * D069B758BB83BC7CEC9BA08E57AE546D);
            byte[] profileId = Slice(table, entry, 16);
            int profileIndex = ReadUInt16(table, entry + 16);
            int offset = ReadInt32(table, entry + 20);
            int cipherLength = ReadInt32(table, entry + 24);
            int plainLength = ReadInt32(table, entry + 28);
            int revision = ReadInt32(table, entry + ACF1935714378A0C2649FC2A251569B4);
            byte[] bindingHash = Slice(table, entry + 36, ACF1935714378A0C2649FC2A251569B4);
            byte[] metadataHash = Slice(table, entry + 68, ACF1935714378A0C2649FC2A251569B4);
            byte[] contentHash = Slice(table, entry + 100, ACF1935714378A0C2649FC2A251569B4);
            byte[] nonce = Slice(table, entry + 132, 12);
            byte[] tag = Slice(table, entry + 144, 16);
            // The checked addition throws if offset plus length passes int.MaxValue, rather than
            // wrapping.
            int end = checked(offset + cipherLength);
            byte[] expectedNonce = DeriveProfileNonce(profileId, profileIndex);
            try
            {
                // HashSet.Add returns false on a repeat, so a repeated id or nonce sets invalid.
                // Each entry's nonce must also equal the one derived from its id and index.
                bool invalid = profileIndex != index
                    || ReadUInt16(table, entry + 18) != 0
                    || ass(profileId)
                    || ass(bindingHash)
                    || ass(metadataHash)
                    || ass(contentHash)
                    || !seenIds.Add(Convert.ToHexString(profileId))
                    || !seenNonces.Add(Convert.ToHexString(nonce))
                    || !FixedTimeEquals(nonce, expectedNonce)
                    || offset != expectedOffset
                    || cipherLength != plainLength
                    || plainLength < 297
                    || plainLength > 66344
                    || revision < 1
                    || revision > 10000000;
                if (invalid || end > bundleLength)
                {
                    throw arv();
                }
            }
            finally
            {
                Clear(expectedNonce);
            }

            expectedOffset = end;
            descriptors[index] = new gr(
                profileId,
                profileIndex,
                offset,
                cipherLength,
                plainLength,
                revision,
                bindingHash,
                metadataHash,
                contentHash,
                nonce,
                tag);
        }

        // After the last entry the running offset must land exactly on the buffer end, so no
        // trailing bytes are accepted.
        if (expectedOffset != bundleLength)
        {
            throw arv();
        }

        return descriptors;
    }

    /// <summary>
    /// The plaintext header holds the magic at 0, the version at 8, flags at 10, the index at 12, a
    /// zero word at 14 and the id at 16. Counts sit at 36 and 38, eight fixed-size hash or key
    /// fields start at 40, and range pairs begin at 296.
    /// </summary>
    private static gt ParseProfile(byte[] profileBytes, gr descriptor, byte[] bundleId, byte[] masterKey)
    {
        if (profileBytes.Length != descriptor.BE335A5E930FD10A94518D1A91FC3503
            || !Equal(profileBytes, 0, aqx, 0, aqx.Length)
            || ReadUInt16(profileBytes, 8) != 1
            || ReadUInt16(profileBytes, 14) != 0
            || ReadUInt16(profileBytes, 12) != descriptor.E363B3F44FEFE7D662F854F53015C5DF
            || !FixedTimeEquals(profileBytes, 16, descriptor.baa, 0, 16))
        {
            throw arv();
        }

        // Only bit 0 is defined, and it enables rules. Any other set bit rejects the profile.
        ushort flags = ReadUInt16(profileBytes, 10);
        if ((flags & 0xFFFE) != 0)
        {
            throw arv();
        }

        bool hasRules = (flags & 1) != 0;
        int contentLength = ReadInt32(profileBytes, ACF1935714378A0C2649FC2A251569B4);
        int primaryCount = ReadUInt16(profileBytes, 36);
        int secondaryCount = ReadUInt16(profileBytes, 38);
        // Total size is the 296-byte fixed part, plus 8 bytes per range, plus the content. For
        // example, 2 primary ranges, 1 secondary range and 100 content bytes give 296 + 24 + 100 =
        // 420.
        int expectedLength = checked(296 + ((primaryCount + secondaryCount) * 8) + contentLength);
        if (contentLength < 1
            || contentLength > E7CC7C33D7138C558B09E816FCF76FA2
            || primaryCount > ACF1935714378A0C2649FC2A251569B4
            || secondaryCount > ACF1935714378A0C2649FC2A251569B4
            || expectedLength != profileBytes.Length)
        {
            throw arv();
        }

        byte[] identitySeed = Slice(profileBytes, 40, ACF1935714378A0C2649FC2A251569B4);
        byte[] contentHash = Slice(profileBytes, 72, ACF1935714378A0C2649FC2A251569B4);
        byte[] sourceHash = Slice(profileBytes, 104, ACF1935714378A0C2649FC2A251569B4);
        byte[] scratchHash = Slice(profileBytes, 136, ACF1935714378A0C2649FC2A251569B4);
        byte[] ruleKeyA = Slice(profileBytes, 168, ACF1935714378A0C2649FC2A251569B4);
        byte[] ruleKeyB = Slice(profileBytes, 200, ACF1935714378A0C2649FC2A251569B4);
        byte[] bindingHash = Slice(profileBytes, 232, ACF1935714378A0C2649FC2A251569B4);
        byte[] metadataHash = Slice(profileBytes, 264, ACF1935714378A0C2649FC2A251569B4);
        // The rule keys are tested only when rules are enabled. Without rules, they are checked
        // separately further down.
        if (ass(identitySeed)
            || ass(contentHash)
            || ass(sourceHash)
            || ass(scratchHash)
            || ass(bindingHash)
            || ass(metadataHash)
            || (hasRules && (ass(ruleKeyA) || ass(ruleKeyB)))
            || !FixedTimeEquals(bindingHash, descriptor.BF8E22DE19663DF889D57FF8FA891F98)
            || !FixedTimeEquals(metadataHash, descriptor.bae)
            || !FixedTimeEquals(contentHash, descriptor.baf))
        {
            throw arv();
        }

        byte[] indexBytes = UInt32Bytes(descriptor.E363B3F44FEFE7D662F854F53015C5DF);
        byte[] derivedId = Array.Empty<byte>();
        try
        {
            // The profile id is not arbitrary: its 16 bytes must be the first half of an HMAC over
            // the bundle id, the identity seed and the index.
            derivedId = ComputeDomainHmac(masterKey, arg, bundleId, identitySeed, indexBytes);
            if (!FixedTimeEquals(derivedId, 0, descriptor.baa, 0, 16))
            {
                throw arv();
            }
        }
        finally
        {
            Clear(indexBytes);
            Clear(derivedId);
        }

        // Ranges begin straight after the fixed part, and content follows them. The earlier
        // expectedLength check guarantees both slices fit.
        int rangeOffset = 296;
        byte[] ranges = Slice(profileBytes, rangeOffset, (primaryCount + secondaryCount) * 8);
        ValidateRanges(ranges, primaryCount, secondaryCount, hasRules);
        int contentOffset = rangeOffset + ranges.Length;
        byte[] content = Slice(profileBytes, contentOffset, contentLength);
        byte[] computedContentHash = SHA256.HashData(content);
        byte[] computedMetadataHash = ComputeMetadataHash(
            identitySeed,
            contentHash,
            sourceHash,
            scratchHash,
            ruleKeyA,
            ruleKeyB,
            bindingHash,
            descriptor.bad,
            hasRules,
            ranges,
            primaryCount,
            secondaryCount);
        try
        {
            // The content hash and the recomputed metadata hash both have to match. The metadata
            // hash covers the rule keys, the revision and the ranges, none of which the other
            // fields authenticate.
            if (!FixedTimeEquals(computedContentHash, contentHash)
                || !FixedTimeEquals(computedMetadataHash, metadataHash))
            {
                throw arv();
            }

            // A profile without rules must have zero ranges and both rule key fields must pass
            // ass. ValidateRanges has already rejected any range in this case.
            if (!hasRules)
            {
                if (primaryCount != 0 || secondaryCount != 0 || !ass(ruleKeyA) || !ass(ruleKeyB))
                {
                    throw arv();
                }
            }

            // Ownership of content and the header slices passes to the returned profile, so they
            // are not zeroed in the finally. The id is cloned so the descriptor's array stays
            // separate.
            return new gt(
                descriptor.E363B3F44FEFE7D662F854F53015C5DF,
                descriptor.bad,
                (byte[])descriptor.baa.Clone(),
                identitySeed,
                contentHash,
                sourceHash,
                bindingHash,
                metadataHash,
                content,
                primaryCount,
                secondaryCount);
        }
        catch
        {
            // On failure, content never reaches a profile, so it is zeroed here. scratchHash, the
            // rule keys, the ranges and the computed hashes are zeroed on every path because the
            // profile does not keep them.
            Clear(content);
            throw;
        }
        finally
        {
            Clear(computedContentHash);
            Clear(computedMetadataHash);
            Clear(ranges);
            Clear(scratchHash);
            Clear(ruleKeyA);
            Clear(ruleKeyB);
        }
    }

    /// <summary>
    /// The range pairs hold primaryCount entries followed by secondaryCount entries, 8 bytes each.
    /// The first value must lie in 0–511 and the second in 0–127.
    /// </summary>
    private static void ValidateRanges(byte[] ranges, int primaryCount, int secondaryCount, bool rulesEnabled)
    {
        int position = 0;
        for (int group = 0; group < 2; group++)
        {
            int count = group == 0 ? primaryCount : secondaryCount;
            // The ordering restarts per group: within a group, first values must strictly
            // increase. Sequences such as 3,7,9 pass, while 3,3 or 7,3 throw.
            int previous = -1;
            for (int index = 0; index < count; index++)
            {
                int first = asn(ranges, position);
                int second = asn(ranges, position + 4);
                position += 8;
                // A rule-free profile may not carry any range, so the first entry seen with
                // rulesEnabled false throws.
                bool invalid = !rulesEnabled
                    || first < 0
                    || first >= 512
                    || second < 0
                    || second >= 128;
                if (invalid || first <= previous)
                {
                    throw arv();
                }

                previous = first;
            }
        }
    }

    /// <summary>
    /// Builds a fixed byte layout and hashes it with SHA-256. Counts are written before each range
    /// group, so moving a range between groups changes the hash.
    /// </summary>
    private static byte[] ComputeMetadataHash(
        byte[] identitySeed,
        byte[] contentHash,
        byte[] sourceHash,
        byte[] scratchHash,
        byte[] ruleKeyA,
        byte[] ruleKeyB,
        byte[] bindingHash,
        int revision,
        bool hasRules,
        byte[] ranges,
        int primaryCount,
        int secondaryCount)
    {
        using var stream = new MemoryStream();
        WriteRaw(stream, ara);
        WriteRaw(stream, identitySeed);
        WriteRaw(stream, contentHash);
        WriteRaw(stream, sourceHash);
        WriteRaw(stream, scratchHash);
        WriteRaw(stream, ruleKeyA);
        WriteRaw(stream, ruleKeyB);
        WriteRaw(stream, bindingHash);
        WriteInt32(stream, revision);
        stream.WriteByte(hasRules ? (byte)1 : (byte)0);
        WriteInt32(stream, primaryCount);
        stream.Write(ranges, 0, primaryCount * 8);
        WriteInt32(stream, secondaryCount);
        stream.Write(ranges, primaryCount * 8, secondaryCount * 8);
        return SHA256.HashData(stream.ToArray());
    }

    /// <summary>
    /// Hashes a version, the context fields, contextBinding, and then every profile's bak and ban
    /// in sorted order. The result must equal the header's bundle id.
    /// </summary>
    private static byte[] ComputeBundleDigest(
        EF1535C7CF99CF439018FC07D847A147 context,
        byte[] contextBinding,
        List<gt> profiles)
    {
        using var stream = new MemoryStream();
        WriteRaw(stream, aqz);
        WriteUInt16(stream, 1);
        WriteRaw(stream, Encoding.ASCII.GetBytes(context.bbx.ToString("D")));
        WriteRaw(stream, Encoding.ASCII.GetBytes(context.bbz.ToString("D")));
        WriteRaw(stream, Convert.FromHexString(context.bby));
        WriteRaw(stream, contextBinding);
        // The profiles are sorted with gv.bar before hashing, so the digest does not depend on the
        // order in which profiles appear in the bundle.
        gt[] sorted = profiles.ToArray();
        Array.Sort(sorted, gv.bar);
        WriteUInt16(stream, checked((ushort)sorted.Length));
        foreach (gt profile in sorted)
        {
            WriteRaw(stream, profile.bak);
            WriteRaw(stream, profile.ban);
        }

        return SHA256.HashData(stream.ToArray());
    }

    /// <summary>
    /// Returns true only if the stored order equals an order chosen by keyed HMACs. The profiles
    /// are sorted with gv.bar, each gets an HMAC of its bak under masterKey, and the list is
    /// re-sorted by those values with ABA600F6363CD6E5AEA8EA8550197664.bas.
    /// </summary>
    private static bool VerifyProfileOrder(List<gt> profiles, byte[] masterKey, byte[] bundleId)
    {
        gt[] sorted = profiles.ToArray();
        Array.Sort(sorted, gv.bar);
        var keyed = new List<gw>(sorted.Length);
        try
        {
            foreach (gt profile in sorted)
            {
                keyed.Add(new gw(profile, ComputeDomainHmac(masterKey, arf, bundleId, profile.bak)));
            }

            keyed.Sort(ABA600F6363CD6E5AEA8EA8550197664.bas);
            bool matchesSortedOrder = keyed.Count == sorted.Length;
            for (int index = 0; matchesSortedOrder && index < sorted.Length; index++)
            {
                matchesSortedOrder = ReferenceEquals(keyed[index].D7990F9F2EB4F40932A2EC858B431166, sorted[index]);
            }

            // If the keyed order happens to equal the gv.bar order, the first entry is rotated to
            // the end. For example, sorted A,B,C with keyed order A,B,C must be stored as B,C,A. A
            // single profile is never rotated.
            if (keyed.Count > 1 && matchesSortedOrder)
            {
                gw first = keyed[0];
                keyed.RemoveAt(0);
                keyed.Add(first);
            }

            if (profiles.Count != keyed.Count)
            {
                return false;
            }

            // Comparison is by reference, since each gw wraps the same gt instance that appears in
            // profiles.
            for (int index = 0; index < profiles.Count; index++)
            {
                if (!ReferenceEquals(profiles[index], keyed[index].D7990F9F2EB4F40932A2EC858B431166))
                {
                    return false;
                }
            }

            return true;
        }
        finally
        {
            // The per-profile HMAC values are zeroed whether the check passes, fails or throws.
            foreach (gw entry in keyed)
            {
                Clear(entry.F6D2ED543425051FDD119B6D4187AA92);
            }
        }
    }

    /// <summary>
    /// Checks a 256-entry byte map. Every entry not equal to the B838C0C3BEBD9A4F9E4F7F119DCC92F8
    /// marker must be a distinct value from 0 to 61, position 0 must hold the marker, and all 62
    /// values must appear. A hash of each value's position must match expectedHash.
    /// </summary>
    private static byte[] VerifyDecodeTable(byte[] table, byte[] expectedHash)
    {
        if (table.Length != 256)
        {
            throw arv();
        }

        byte[] copy = (byte[])table.Clone();
        byte[] positions = new byte[62];
        bool[] seen = new bool[62];
        // The loop works on a clone, so the caller's array is never modified, and the returned
        // copy is zeroed if validation fails.
        for (int position = 0; position < copy.Length; position++)
        {
            int value = copy[position];
            if (value != B838C0C3BEBD9A4F9E4F7F119DCC92F8)
            {
                if (position == 0 || value < 0 || value > 61 || seen[value])
                {
                    throw arv();
                }

                positions[value] = checked((byte)position);
                seen[value] = true;
            }
        }

        for (int value = 0; value < seen.Length; value++)
        {
            if (!seen[value])
            {
                throw arv();
            }
        }

        // The hash input is version 1 followed by a 4-byte value and a 1-byte position for each of
        // the 62 values, so the hash depends only on where each value sits.
        using var stream = new MemoryStream();
        WriteUInt16(stream, 1);
        for (int value = 0; value < positions.Length; value++)
        {
            WriteInt32(stream, value);
            stream.WriteByte(positions[value]);
        }

        byte[] hash = SHA256.HashData(stream.ToArray());
        try
        {
            if (!FixedTimeEquals(hash, expectedHash))
            {
                throw arv();
            }

            return copy;
        }
        catch
        {
            Clear(copy);
            throw;
        }
        finally
        {
            Clear(hash);
            Clear(positions);
        }
    }

    /// <summary>
    /// Derives a key by taking an HMAC with context.bbw over length-prefixed fields: a domain
    /// constant, the purpose, the context fields and a two-byte version.
    /// </summary>
    private static byte[] DeriveContextKey(EF1535C7CF99CF439018FC07D847A147 context, byte[] purpose)
    {
        using var stream = new MemoryStream();
        WriteLengthPrefixed(stream, arc);
        WriteLengthPrefixed(stream, purpose);
        WriteLengthPrefixed(stream, Encoding.ASCII.GetBytes(context.bbx.ToString("D")));
        WriteLengthPrefixed(stream, Convert.FromHexString(context.bby));
        WriteLengthPrefixed(stream, Encoding.ASCII.GetBytes(context.bbz.ToString("D")));
        byte[] version = [1, 0];
        WriteLengthPrefixed(stream, version);
        byte[] material = stream.ToArray();
        try
        {
            return HMACSHA256.HashData(context.bbw, material);
        }
        finally
        {
            Clear(material);
            Clear(version);
        }
    }

    /// <summary>
    /// Each part is written with a 4-byte length before it, so part boundaries are unambiguous.
    /// Parts "ab","c" and "a","bc" produce different material and so different HMACs.
    /// </summary>
    private static byte[] ComputeDomainHmac(byte[] key, byte[] domain, params byte[][] parts)
    {
        using var stream = new MemoryStream();
        WriteLengthPrefixed(stream, domain);
        foreach (byte[] part in parts)
        {
            WriteLengthPrefixed(stream, part);
        }

        byte[] material = stream.ToArray();
        try
        {
            return HMACSHA256.HashData(key, material);
        }
        finally
        {
            Clear(material);
        }
    }

    /// <summary>
    /// Covers header bytes 0–51 (magic through nonce) and the bundle id at 68, but skips the tag at
    /// 52–67, which is produced by the encryption itself. The context is appended last.
    /// </summary>
    private static byte[] BuildTableAdditionalData(
        byte[] bundleBytes,
        EF1535C7CF99CF439018FC07D847A147 context,
        byte[] contextBinding)
    {
        using var stream = new MemoryStream();
        WriteRaw(stream, DDEDDB77F7221E55870D8CD6516DBDD9);
        stream.Write(bundleBytes, 0, 52);
        stream.Write(bundleBytes, 68, ACF1935714378A0C2649FC2A251569B4);
        WriteContext(stream, context, contextBinding);
        return stream.ToArray();
    }

    /// <summary>
    /// Covers the context, the bundle id and every descriptor field, including the nonce. A profile
    /// ciphertext only authenticates together with the descriptor entry it was sealed with.
    /// </summary>
    private static byte[] BuildProfileAdditionalData(
        EF1535C7CF99CF439018FC07D847A147 context,
        byte[] contextBinding,
        byte[] bundleId,
        gr descriptor)
    {
        using var stream = new MemoryStream();
        WriteRaw(stream, aqy);
        WriteContext(stream, context, contextBinding);
        WriteRaw(stream, bundleId);
        WriteRaw(stream, descriptor.baa);
        WriteInt32(stream, descriptor.E363B3F44FEFE7D662F854F53015C5DF);
        WriteInt32(stream, descriptor.bab);
        WriteInt32(stream, descriptor.bac);
        WriteInt32(stream, descriptor.BE335A5E930FD10A94518D1A91FC3503);
        WriteInt32(stream, descriptor.bad);
        WriteRaw(stream, descriptor.BF8E22DE19663DF889D57FF8FA891F98);
        WriteRaw(stream, descriptor.bae);
        WriteRaw(stream, descriptor.baf);
        WriteRaw(stream, descriptor.bag);
        return stream.ToArray();
    }

    /// <summary>
    /// Writes version 1, the binding, two D-formatted context fields and the hex-decoded bby. Any
    /// change to this order or encoding changes the additional data and makes every existing tag
    /// fail.
    /// </summary>
    private static void WriteContext(Stream stream, EF1535C7CF99CF439018FC07D847A147 context, byte[] contextBinding)
    {
        WriteUInt16(stream, 1);
        WriteRaw(stream, contextBinding);
        WriteRaw(stream, Encoding.ASCII.GetBytes(context.bbx.ToString("D")));
        WriteRaw(stream, Encoding.ASCII.GetBytes(context.bbz.ToString("D")));
        WriteRaw(stream, Convert.FromHexString(context.bby));
    }

    /// <summary>
    /// The nonce is a fixed 4-byte constant, then four bytes from asq with uint.MaxValue, then the
    /// first 4 bytes of the bundle id.
    /// </summary>
    private static byte[] DeriveTableNonce(byte[] bundleId)
    {
        byte[] nonce = new byte[12];
        asq(nonce, 0, 3516843940u);
        asq(nonce, 4, uint.MaxValue);
        Array.Copy(bundleId, 0, nonce, 8, 4);
        return nonce;
    }

    /// <summary>
    /// The nonce layout is a different fixed constant, the profile index, then the first 4 bytes of
    /// the profile id. The table and profile nonces differ in their first word.
    /// </summary>
    private static byte[] DeriveProfileNonce(byte[] profileId, int profileIndex)
    {
        // The unsigned cast makes negative indices wrap to large values, so a single comparison
        // rejects both negatives and values of 16 or more.
        if (profileId.Length != 16 || (uint)profileIndex >= 16u)
        {
            throw arv();
        }

        byte[] nonce = new byte[12];
        asq(nonce, 0, 2764545745u);
        asq(nonce, 4, checked((uint)profileIndex));
        Array.Copy(profileId, 0, nonce, 8, 4);
        return nonce;
    }

    /// <summary>
    /// Runs AES-GCM with a 16-byte tag. The keys passed in are 32-byte HMAC-SHA256 outputs.
    /// </summary>
    private static void Decrypt(
        byte[] key,
        byte[] nonce,
        byte[] ciphertext,
        byte[] tag,
        byte[] plaintext,
        byte[] additionalData)
    {
        try
        {
            using var gcm = new AesGcm(key, 16);
            gcm.Decrypt(nonce, ciphertext, tag, plaintext, additionalData);
        }
        catch (CryptographicException)
        {
            // A failed authentication becomes the same arv() exception as every other format
            // error, after any partial plaintext is zeroed.
            Clear(plaintext);
            throw arv();
        }
    }

    /// <summary>
    /// Little-endian: bytes 0x34,0x12 read as 0x1234. The subtraction form of the bounds test
    /// avoids overflow when offset is close to int.MaxValue.
    /// </summary>
    private static ushort ReadUInt16(byte[] buffer, int offset)
    {
        if (offset < 0 || buffer.Length - offset < 2)
        {
            throw arv();
        }

        return (ushort)(buffer[offset] | (buffer[offset + 1] << 8));
    }

    /// <summary>
    /// Values above int.MaxValue, such as 0x80000000, are rejected, so lengths and offsets read
    /// here are never negative.
    /// </summary>
    private static int ReadInt32(byte[] buffer, int offset)
    {
        uint value = ReadUInt32(buffer, offset);
        if (value > int.MaxValue)
        {
            throw arv();
        }

        return (int)value;
    }

    private static uint ReadUInt32(byte[] buffer, int offset)
    {
        if (offset < 0 || buffer.Length - offset < 4)
        {
            throw arv();
        }

        return unchecked((uint)asn(buffer, offset));
    }

    /// <summary>
    /// The int's bit pattern is reinterpreted as uint without a range check and written with asq.
    /// </summary>
    private static byte[] UInt32Bytes(int value)
    {
        byte[] bytes = new byte[4];
        asq(bytes, 0, unchecked((uint)value));
        return bytes;
    }

    private static void WriteInt32(Stream stream, int value)
    {
        byte[] bytes = new byte[4];
        asq(bytes, 0, unchecked((uint)value));
        WriteRaw(stream, bytes);
        Clear(bytes);
    }

    private static void WriteUInt16(Stream stream, ushort value)
    {
        byte[] bytes = new byte[2];
        bytes[0] = (byte)value;
        bytes[1] = (byte)(value >> 8);
        WriteRaw(stream, bytes);
        Clear(bytes);
    }

    private static void WriteLengthPrefixed(Stream stream, byte[] value)
    {
        WriteInt32(stream, value.Length);
        WriteRaw(stream, value);
    }

    private static void WriteRaw(Stream stream, byte[] value)
    {
        stream.Write(value, 0, value.Length);
    }

    /// <summary>
    /// Zero-length arrays are skipped, so the Array.Empty placeholders used before a key is derived
    /// go through finally blocks untouched.
    /// </summary>
    private static void Clear(byte[] buffer)
    {
        if (buffer.Length != 0)
        {
            Array.Clear(buffer);
        }
    }

    /// <summary>
    /// Returns a new array, so callers can zero their slice without touching the source buffer. An
    /// out-of-range request throws arv() instead of an index error.
    /// </summary>
    private static byte[] Slice(byte[] buffer, int offset, int length)
    {
        if (offset < 0 || length < 0 || offset > buffer.Length - length)
        {
            throw arv();
        }

        byte[] slice = new byte[length];
        Array.Copy(buffer, offset, slice, 0, length);
        return slice;
    }

    /// <summary>
    /// Equal checks left.Length bytes, which fails when right is shorter. The length test then
    /// rules out a longer right.
    /// </summary>
    private static bool SameBytes(byte[] left, byte[] right)
    {
        return Equal(left, 0, right, 0, left.Length) && left.Length == right.Length;
    }

    /// <summary>
    /// Exits on the first mismatch and returns false for any out-of-range request. It is used for
    /// magic-value comparisons.
    /// </summary>
    private static bool Equal(byte[] left, int leftOffset, byte[] right, int rightOffset, int count)
    {
        if (leftOffset < 0
            || rightOffset < 0
            || count < 0
            || leftOffset > left.Length - count
            || rightOffset > right.Length - count)
        {
            return false;
        }

        for (int position = 0; position < count; position++)
        {
            if (left[leftOffset + position] != right[rightOffset + position])
            {
                return false;
            }
        }

        return true;
    }

    private static bool FixedTimeEquals(byte[] left, byte[] right)
    {
        return left.Length == right.Length && FixedTimeEquals(left, 0, right, 0, left.Length);
    }

    /// <summary>
    /// Returns false for any out-of-range request, just as Equal does.
    /// </summary>
    private static bool FixedTimeEquals(byte[] left, int leftOffset, byte[] right, int rightOffset, int count)
    {
        if (leftOffset < 0
            || rightOffset < 0
            || count < 0
            || leftOffset > left.Length - count
            || rightOffset > right.Length - count)
        {
            return false;
        }

        // Every byte pair is combined into the difference with no early exit, so run time does not
        // depend on where the first mismatch is.
        int difference = 0;
        for (int position = 0; position < count; position++)
        {
            difference |= left[leftOffset + position] ^ right[rightOffset + position];
        }

        return difference == 0;
    }
}
