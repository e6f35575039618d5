/*
 * Stores cleanup history as one indented JSON file per plan id, under a subfolder of the given
 * directory. BeginAsync creates the entry, CompleteAsync later rewrites that same file with the
 * report's results, and ReadHistoryAsync loads every file back. Each write goes through
 * WriteAtomic.
 */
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
		// This is checked before scheduling, so an already cancelled token throws at the call
		// itself.
		token.ThrowIfCancellationRequested();
		return Task.Run(delegate
		{
			// The starting entry has no finish time, zero deletions and no outcomes, and
			// PlannedFiles is the plan's candidate count.
			WriteAtomic(HistoryPath(plan.Id), new HistoryEntry(plan.Id, plan.CreatedUtc, null, StringTable.Get(1336), plan.Candidates.Count, 0, 0L, Array.Empty<CleanupOutcome>()));
		}, token);
	}

	public Task CompleteAsync(CleanupReport report, CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		return Task.Run(delegate
		{
			string path = HistoryPath(report.Id);
			// A missing file, unreadable JSON and a stored id that differs from the report all
			// surface as IOException, so callers handle one exception type.
			if (!File.Exists(path))
			{
				throw new IOException(StringTable.Get(1337));
			}
			HistoryEntry historyEntry;
			try
			{
				historyEntry = JsonSerializer.Deserialize<HistoryEntry>(File.ReadAllText(path), JsonOptions) ?? throw new JsonException();
			}
			catch (JsonException innerException)
			{
				throw new IOException(StringTable.Get(1338), innerException);
			}
			if (historyEntry.Id != report.Id)
			{
				throw new IOException(StringTable.Get(1339));
			}
			// The with-copy keeps StartedUtc and PlannedFiles from the stored entry and replaces
			// only the fields known at the end.
			WriteAtomic(path, historyEntry with
			{
				FinishedUtc = report.FinishedUtc,
				State = (report.Cancelled ? StringTable.Get(1341) : StringTable.Get(1340)),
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
			List<string> warnings = new List<string>();
			string path = Path.Combine(directoryPath, StringTable.Get(184));
			// A missing folder means there is no history yet, not an error.
			if (!Directory.Exists(path))
			{
				return new HistoryRead(Array.Empty<HistoryEntry>(), Array.Empty<string>());
			}
			List<HistoryEntry> entries = new List<HistoryEntry>();
			foreach (string file in Directory.EnumerateFiles(path, StringTable.Get(188)))
			{
				token.ThrowIfCancellationRequested();
				// One bad file becomes a warning made of its file name and the message, instead of
				// failing the whole read; cancellation still propagates.
				try
				{
					entries.Add(JsonSerializer.Deserialize<HistoryEntry>(File.ReadAllText(file), JsonOptions) ?? throw new JsonException());
				}
				catch (Exception ex) when (!(ex is OperationCanceledException))
				{
					warnings.Add(Path.GetFileName(file) + StringTable.Get(189) + ex.Message);
				}
			}
			return new HistoryRead(entries.OrderByDescending((HistoryEntry x) => x.StartedUtc).ToArray(), warnings);
		}, token);
	}

	private string HistoryPath(Guid id)
	{
		return Path.Combine(directoryPath, StringTable.Get(184), id.ToString(StringTable.Get(182)) + StringTable.Get(183));
	}

	private static void WriteAtomic<T>(string path, T value)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		string temporary = path + StringTable.Get(185) + Guid.NewGuid().ToString(StringTable.Get(182)) + StringTable.Get(186);
		try
		{
			using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
			{
				JsonSerializer.Serialize(stream, value, JsonOptions);
				// Flush(true) pushes the bytes to disk before the move, so the target is replaced
				// only by complete content.
				stream.Flush(true);
			}
			File.Move(temporary, path, true);
		}
		finally
		{
			// This runs after a failed serialize or move; after a successful move the temporary
			// file no longer exists.
			if (File.Exists(temporary))
			{
				File.Delete(temporary);
			}
		}
	}
}
