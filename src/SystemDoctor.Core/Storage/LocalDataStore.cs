using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SystemDoctor.Core.Cleanup;

namespace SystemDoctor.Core.Storage;

public sealed class LocalDataStore : ICleanupHistory
{
	private string directoryPath;

	private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
	{
		WriteIndented = true
	};

	public string DirectoryPath => directoryPath;

	public LocalDataStore(string directory)
	{
		directoryPath = directory;
	}

	public Task BeginAsync(CleanupPlan plan, CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		return Task.Run(delegate
		{
			WriteAtomic(HistoryPath(plan.Id), new HistoryEntry(plan.Id, plan.CreatedUtc, null, k.s.z(1336), plan.Candidates.Count, 0, 0L, Array.Empty<CleanupOutcome>()));
		}, token);
	}

	public Task CompleteAsync(CleanupReport report, CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		return Task.Run(delegate
		{
			string text = HistoryPath(report.Id);
			if (!File.Exists(text))
			{
				throw new IOException(k.s.z(1337));
			}
			HistoryEntry historyEntry;
			try
			{
				historyEntry = JsonSerializer.Deserialize<HistoryEntry>(File.ReadAllText(text), JsonOptions) ?? throw new JsonException();
			}
			catch (JsonException innerException)
			{
				throw new IOException(k.s.z(1338), innerException);
			}
			if (historyEntry.Id != report.Id)
			{
				throw new IOException(k.s.z(1339));
			}
			WriteAtomic(text, historyEntry with
			{
				FinishedUtc = report.FinishedUtc,
				State = (report.Cancelled ? k.s.z(1341) : k.s.z(1340)),
				DeletedFiles = report.DeletedCount,
				DeletedBytes = report.DeletedBytes,
				Outcomes = report.Outcomes
			});
		}, token);
	}

	public Task<HistoryRead> ReadHistoryAsync(CancellationToken token = default(CancellationToken))
	{
		return Task.Run(delegate
		{
			List<string> list = new List<string>();
			string path = Path.Combine(directoryPath, k.s.z(184));
			if (!Directory.Exists(path))
			{
				return new HistoryRead(Array.Empty<HistoryEntry>(), Array.Empty<string>());
			}
			List<HistoryEntry> list2 = new List<HistoryEntry>();
			foreach (string item2 in Directory.EnumerateFiles(path, k.s.z(188)))
			{
				token.ThrowIfCancellationRequested();
				try
				{
					HistoryEntry item = JsonSerializer.Deserialize<HistoryEntry>(File.ReadAllText(item2), JsonOptions) ?? throw new JsonException();
					list2.Add(item);
				}
				catch (Exception ex) when (!(ex is OperationCanceledException))
				{
					list.Add(Path.GetFileName(item2) + k.s.z(189) + ex.Message);
				}
			}
			return new HistoryRead(list2.OrderByDescending((HistoryEntry x) => x.StartedUtc).ToArray(), list);
		}, token);
	}

	private string HistoryPath(Guid id)
	{
		return Path.Combine(directoryPath, k.s.z(184), id.ToString(k.s.z(182)) + k.s.z(183));
	}

	private static void WriteAtomic<T>(string path, T value)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		string path2 = path + k.s.z(185) + Guid.NewGuid().ToString(k.s.z(182)) + k.s.z(186);
		try
		{
			using (FileStream stream = new FileStream(path2, FileMode.CreateNew, FileAccess.Write, FileShare.None))
			{
				JsonSerializer.Serialize(stream, value, JsonOptions);
				stream.Flush(true);
			}
			File.Move(path2, path, true);
		}
		finally
		{
			if (File.Exists(path2))
			{
				File.Delete(path2);
			}
		}
	}
}
