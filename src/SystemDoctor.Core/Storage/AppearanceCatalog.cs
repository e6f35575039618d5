using System;
using System.Collections.Generic;
using System.Linq;

namespace SystemDoctor.Core.Storage;

public static class AppearanceCatalog
{
	public static IReadOnlyList<string> All { get; } = Array.AsReadOnly(new string[] { k.s.z(149), k.s.z(150), k.s.z(151), k.s.z(148), k.s.z(152), k.s.z(153), k.s.z(154), k.s.z(155), k.s.z(156), k.s.z(157), k.s.z(158), k.s.z(159) });

	public static string Normalize(string name)
	{
		if (name == k.s.z(147))
		{
			return k.s.z(148);
		}
		return name;
	}

	public static bool IsSupported(string name)
	{
		if (name == null)
		{
			return false;
		}
		return All.Contains(Normalize(name), StringComparer.Ordinal);
	}
}
