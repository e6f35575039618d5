using System.Collections.Generic;

namespace SystemDoctor.Core.Storage;

public sealed record AppSettings(string Appearance = "System", IReadOnlyList<string> Exclusions = null);
