/*
 * Holds the fixed list of supported appearance names and checks a name against it, after Normalize
 * maps one accepted alias onto a listed name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SystemDoctor.Core.Storage;

public static class AppearanceCatalog
{
	public static IReadOnlyList<string> All { get; } = Array.AsReadOnly(new string[] { StringTable.Get(149), StringTable.Get(150), StringTable.Get(151), StringTable.Get(148), StringTable.Get(152), StringTable.Get(153), StringTable.Get(154), StringTable.Get(155), StringTable.Get(156), StringTable.Get(157), StringTable.Get(158), StringTable.Get(159) });

	public static string Normalize(string name)
	{
		if (name == StringTable.Get(147))
		{
			return StringTable.Get(148);
		}
		return name;
	}

	public static bool IsSupported(string name)
	{
		// Null is rejected here; other names are compared ordinally, so case must match exactly.
		if (name == null)
		{
			return false;
		}
		return All.Contains(Normalize(name), StringComparer.Ordinal);
	}
}
