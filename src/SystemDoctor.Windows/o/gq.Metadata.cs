/*
 * Parses a versioned binary blob into an immutable instance, rejecting it by throwing the
 * exception from arv() at the first failed check. Parse first checks the fixed header fields
 * against caps and the caller's expected values. It then verifies a SHA-256 digest and only after
 * that reads the body: a length-prefixed block, the input and output records, the root record, and
 * optionally the entry and binding tables through ReadTables. A counter passed by ref through
 * every reader numbers the records in the order they are built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace o;

internal static partial class gq
{
	internal sealed partial class BC314BB581F21C20D5672079FC690D58
	{
		/// <summary>
		/// Taken from bit 0 of header byte 1; when set, Parse requires at least one input.
		/// </summary>
		private readonly bool hasFlag;

		private readonly gq.gy[] inputs;

		private readonly gq.gy[] outputs;

		/// <summary>
		/// Holds each input's bau byte, in the same order as inputs, filled in the constructor.
		/// </summary>
		private readonly byte[] inputKinds;

		private readonly byte[] outputKinds;

		private readonly int limit;

		private readonly gq.gy root;

		/// <summary>
		/// Parse has already matched this against header byte 5.
		/// </summary>
		private readonly byte rootKind;

		private readonly int entryCount;

		private readonly int bindingCount;

		private readonly AD53B2F63D7800987C572EED2DA52F14[] entries;

		private readonly Binding[] bindings;

		internal bool HasFlag => hasFlag;

		private gq.gy[] Inputs => inputs;

		private gq.gy[] Outputs => outputs;

		internal byte[] InputKinds => inputKinds;

		internal byte[] OutputKinds => outputKinds;

		internal int Limit => limit;

		private gq.gy Root => root;

		internal byte RootKind => rootKind;

		internal int EntryCount => entryCount;

		internal int BindingCount => bindingCount;

		private gq.AD53B2F63D7800987C572EED2DA52F14[] Entries => entries;

		private Binding[] Bindings => bindings;

		/// <summary>
		/// Only Parse calls this, after every check has passed; the arrays are stored by reference
		/// and the kind arrays are derived here.
		/// </summary>
		private BC314BB581F21C20D5672079FC690D58(bool flag, gq.gy[] inputList, gq.gy[] outputList, int limitValue, gq.gy rootNode, int entryTotal, int bindingTotal, gq.AD53B2F63D7800987C572EED2DA52F14[] entryList, Binding[] bindingList)
		{
			hasFlag = flag;
			inputs = inputList;
			outputs = outputList;
			inputKinds = new byte[inputList.Length];
			for (int i = 0; i < inputList.Length; i++)
			{
				InputKinds[i] = inputList[i].bau;
			}
			outputKinds = new byte[outputList.Length];
			for (int j = 0; j < outputList.Length; j++)
			{
				OutputKinds[j] = outputList[j].bau;
			}
			limit = limitValue;
			root = rootNode;
			rootKind = rootNode.bau;
			entryCount = entryTotal;
			bindingCount = bindingTotal;
			entries = entryList;
			bindings = bindingList;
		}

		internal static BC314BB581F21C20D5672079FC690D58 Parse(byte[] data, byte[] expectedHash, byte[] expectedHeader, int expectedEntries, int expectedBindings)
		{
			int length = data.Length;
			// Byte 0 must be 1 and only bit 0 of byte 1 may be set: 0x01 passes, while 0x02 fails
			// because 0x02 & 0xFE is nonzero.
			if (length < 76 || length > F97911DDED69B6045BE5B4547270614A || expectedHash.Length != ACF1935714378A0C2649FC2A251569B4 || data[0] != 1 || (data[1] & 0xFE) != 0)
			{
				throw arv();
			}
			// Header bytes 2 to 7 are single bytes, so each starts in 0 to 255 before the caps
			// below.
			int inputCount = data[2];
			int outputCount = data[3];
			int limitValue = data[4];
			byte expectedRootKind = data[5];
			int entryTotal = data[6];
			int bindingTotal = data[7];
			// The entry and binding totals must equal the caller's expectations here, and
			// ReadTables checks them again against its own stored counts.
			if (inputCount > 16 || outputCount > DA9BD1E73F40099E4ACA00820DF97F02 || limitValue > DA9BD1E73F40099E4ACA00820DF97F02 || entryTotal > 128 || bindingTotal > 128 || entryTotal != expectedEntries || bindingTotal != expectedBindings || !gq.asm(data, 8, expectedHeader, 0, ACF1935714378A0C2649FC2A251569B4) || !aye(expectedRootKind, true))
			{
				throw arv();
			}
			gq.gy[] inputList = System.Array.Empty<gq.gy>();
			gq.gy[] outputList = System.Array.Empty<gq.gy>();
			try
			{
				// The digest is checked before any body parsing, so a blob with a bad digest never
				// reaches the readers.
				if (!VerifyHash(data, expectedHash))
				{
					throw arv();
				}
				// Body parsing starts at 72 because the bytes from 40 up to 72 are left out of the
				// hashed input.
				int offset = 72;
				int blockLength = FE82D2F891D9E2E014BEFC8A79E3428D(data, ref offset);
				// A zero-length block is rejected, as is any block longer than 4096.
				if (blockLength == 0 || blockLength > 4096)
				{
					throw arv();
				}
				AE1A81E87197967AF46F856AAA96D565(data, ref offset, blockLength);
				int counter = 0;
				inputList = BC970C0A76A164C38C241451D07D3F0B(data, ref offset, inputCount, false, ref counter);
				outputList = BC970C0A76A164C38C241451D07D3F0B(data, ref offset, outputCount, false, ref counter);
				gq.gy rootNode = ayb(data, ref offset, 0, true, ref counter);
				AD53B2F63D7800987C572EED2DA52F14[] entryList = System.Array.Empty<AD53B2F63D7800987C572EED2DA52F14>();
				Binding[] bindingList = System.Array.Empty<Binding>();
				// The tables are optional: if the body ends right after the root, both lists stay
				// empty.
				if (offset < data.Length)
				{
					ReadTables(data, ref offset, ref counter, expectedEntries, expectedBindings, out entryList, out bindingList);
				}
				// Every byte must be consumed, so a single trailing byte fails the parse.
				if (offset != data.Length || rootNode.bau != expectedRootKind || (data[1] & 1) != 0 && inputList.Length == 0)
				{
					throw arv();
				}
				return new BC314BB581F21C20D5672079FC690D58((data[1] & 1) != 0, inputList, outputList, limitValue, rootNode, entryTotal, bindingTotal, entryList, bindingList);
			}
			catch
			{
				throw;
			}
		}

		private static void ReadTables(byte[] data, ref int offset, ref int counter, int expectedEntries, int expectedBindings, out AD53B2F63D7800987C572EED2DA52F14[] entryList, out Binding[] bindingList)
		{
			// The tables must open with the marker byte 71.
			if (ayd(data, ref offset) != 71)
			{
				throw arv();
			}
			int entryTotal = FE82D2F891D9E2E014BEFC8A79E3428D(data, ref offset);
			if (entryTotal != expectedEntries || entryTotal > 128)
			{
				throw arv();
			}
			entryList = new AD53B2F63D7800987C572EED2DA52F14[entryTotal];
			// Ids must strictly increase, so duplicates are rejected: the sequence 3, 5, 5 fails
			// at the third entry.
			int previousId = -1;
			for (int i = 0; i < entryList.Length; i++)
			{
				int id = FE82D2F891D9E2E014BEFC8A79E3428D(data, ref offset);
				int slot = FE82D2F891D9E2E014BEFC8A79E3428D(data, ref offset);
				int kind = ayd(data, ref offset);
				if (id <= previousId || id >= 512 || slot >= 128 || kind < 55 || kind > 57)
				{
					throw arv();
				}
				previousId = id;
				byte presence = ayd(data, ref offset);
				// The presence byte must be exactly 0 or 1.
				bool hasPrimary;
				switch (presence)
				{
				case 0:
					hasPrimary = false;
					break;
				case 1:
					hasPrimary = true;
					break;
				default:
					throw arv();
				}
				gq.gy primary = (hasPrimary ? ReadNode(data, ref offset, 0, ref counter) : null);
				int alternateCount = FE82D2F891D9E2E014BEFC8A79E3428D(data, ref offset);
				if (alternateCount > 16)
				{
					throw arv();
				}
				gq.gy[] alternates = new gq.gy[alternateCount];
				for (int j = 0; j < alternates.Length; j++)
				{
					alternates[j] = ReadNode(data, ref offset, 0, ref counter);
				}
				// The last node of each entry is the only one read with allowEmpty set, which is
				// passed through to aye.
				gq.gy checksum = ReadNode(data, ref offset, 0, ref counter, true);
				// Kind 55 forbids a primary node, while kinds 56 and 57 require one.
				if ((kind == 55 && primary != null) || ((kind == 56 || kind == 57) && primary == null))
				{
					throw arv();
				}
				entryList[i] = new AD53B2F63D7800987C572EED2DA52F14(id, slot, kind, primary, alternates, checksum);
			}
			int bindingTotal = FE82D2F891D9E2E014BEFC8A79E3428D(data, ref offset);
			if (bindingTotal != expectedBindings || bindingTotal > 128)
			{
				throw arv();
			}
			bindingList = new Binding[bindingTotal];
			previousId = -1;
			for (int k = 0; k < bindingList.Length; k++)
			{
				int id = FE82D2F891D9E2E014BEFC8A79E3428D(data, ref offset);
				int slot = FE82D2F891D9E2E014BEFC8A79E3428D(data, ref offset);
				int kind = ayd(data, ref offset);
				int flags = ayd(data, ref offset);
				int hasSourceMarker = ayd(data, ref offset);
				// Only the low three flag bits may be set: bit 0 marks detached, bit 1 marks
				// primary and bit 2 marks secondary.
				if (id <= previousId || id >= 512 || slot >= 128 || kind < 58 || kind > 61 || (flags & ~7) != 0 || hasSourceMarker > 1)
				{
					throw arv();
				}
				previousId = id;
				gq.gy source = ((hasSourceMarker == 1) ? ReadNode(data, ref offset, 0, ref counter) : null);
				gq.gy target = ReadNode(data, ref offset, 0, ref counter);
				bool isDetached = (flags & 1) != 0;
				bool requiresPrimary = (flags & 2) != 0;
				bool requiresSecondary = (flags & 4) != 0;
				// Kinds 60 and 61 must be detached and kinds 58 and 59 must not be; for example,
				// kind 60 with flags 0b011 passes this check and the next.
				if ((kind == 60 || kind == 61) != isDetached || (kind == 58 || kind == 59) == isDetached)
				{
					throw arv();
				}
				if ((kind == 58 || kind == 60) && !requiresPrimary)
				{
					throw arv();
				}
				if ((kind == 59 || kind == 61) && !requiresSecondary)
				{
					throw arv();
				}
				// A source node is present exactly when the binding is not detached.
				if ((isDetached && source != null) || (!isDetached && source == null))
				{
					throw arv();
				}
				bindingList[k] = new Binding(id, slot, kind, source, target);
			}
		}

		/// <summary>
		/// Recursion is capped: depths 0 through 8 are allowed, so a chain holds at most nine
		/// nodes.
		/// </summary>
		private static gq.gy ReadNode(byte[] data, ref int offset, int depth, ref int counter, bool allowEmpty = false)
		{
			if (depth > 8)
			{
				throw arv();
			}
			byte kind = ayd(data, ref offset);
			byte[] payload = ayc(data, ref offset, ACF1935714378A0C2649FC2A251569B4);
			int hasChild = ayd(data, ref offset);
			if (!aye(kind, allowEmpty) || hasChild > 1)
			{
				throw arv();
			}
			bool isKeyed = kind == 9;
			bool hasPayload = !gq.ass(payload);
			// Kind 9 must carry a payload that ass reports as non-empty, and kind 10 must have
			// exactly one child.
			if (isKeyed != hasPayload || (kind == 10) != (hasChild == 1))
			{
				throw arv();
			}
			gq.gy child = ((hasChild == 1) ? ReadNode(data, ref offset, depth + 1, ref counter) : null);
			// The child is built before its parent takes counter++, so a child always gets a lower
			// number than its parent.
			return new gq.gy(kind, string.Empty, child, counter++, payload);
		}

		private static bool VerifyHash(byte[] data, byte[] expectedHash)
		{
			// The hashed buffer is the arb prefix, then header bytes 0 to 39, then the body from
			// 72; a 100-byte blob gives arb.Length + 68 bytes.
			byte[] buffer = new byte[checked(gq.arb.Length + 40 + data.Length - 72)];
			byte[] hash = System.Array.Empty<byte>();
			try
			{
				gq.arb.CopyTo(buffer, 0);
				System.Array.Copy(data, 0, buffer, gq.arb.Length, 40);
				System.Array.Copy(data, 72, buffer, gq.arb.Length + 40, data.Length - 72);
				hash = System.Security.Cryptography.SHA256.HashData(buffer);
				// The computed digest must equal the stored one at offset 40, and the stored one
				// must equal expectedHash.
				return gq.asm(hash, 0, data, 40, ACF1935714378A0C2649FC2A251569B4) && gq.asm(data, 40, expectedHash, 0, ACF1935714378A0C2649FC2A251569B4);
			}
			finally
			{
				// This runs in finally, so both buffers are handed to
				// D0B771E6E7437407526905F91E31A862 on every exit, including exceptions.
				gq.D0B771E6E7437407526905F91E31A862(buffer);
				gq.D0B771E6E7437407526905F91E31A862(hash);
			}
		}
	}

	private sealed partial record AD53B2F63D7800987C572EED2DA52F14;

	/// <summary>
	/// Source is null only for the detached kinds 60 and 61, as ReadTables enforces.
	/// </summary>
	private sealed record Binding(int Id, int Slot, int Kind, gq.gy? Source, gq.gy Target);
}
