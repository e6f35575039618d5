/*
 * Keeps each FileAccessRecord as an indented JSON file named after its Id in one directory. Save
 * writes to a temporary file and then moves it over the target, so a later save replaces an
 * earlier one. Load checks each file before returning it. Timeline loads every file, oldest first,
 * and counts unreadable ones in Notice. Read builds on Timeline to return newest-first pages and
 * updates Page and PageCount.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SystemDoctor.Core.FileTools
{
    public sealed record FileAccessRecord(
        int Schema,
        Guid Id,
        string Operator,
        string Machine,
        FileAction Action,
        string Original,
        string? Destination,
        FileSnapshot? Before,
        FileSnapshot? After,
        FileIdentity? Parent,
        DateTime StartedUtc,
        FileAccessState State,
        string Message);

    /// <summary>The saved File tools records: one JSON file per record, newest first in pages.</summary>
    public sealed class FileAccessJournal
    {
        /// <summary>
        /// Load accepts only records with this Schema value, and Read returns at most PageSize
        /// records per page.
        /// </summary>
        public const int Schema = 1, PageSize = 50;
        /// <summary>
        /// Enums are written as names, and Save and Load share these options.
        /// </summary>
        static readonly JsonSerializerOptions Options = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
        readonly string directory;

        public FileAccessJournal(string directory) => this.directory = directory;
        public int Page { get; private set; }
        public int PageCount { get; private set; } = 1;
        public string Notice { get; private set; } = "";

        /// <summary>
        /// The "N" format is 32 hex digits with no hyphens, which Timeline parses back with
        /// ParseExact.
        /// </summary>
        string PathOf(Guid id) => Path.Combine(directory, id.ToString("N") + ".json");

        public void Save(FileAccessRecord record)
        {
            Directory.CreateDirectory(directory);
            var path = PathOf(record.Id);
            // A fresh Guid in the temporary name keeps concurrent saves apart, and CreateNew fails
            // rather than reusing a file.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // If serializing or moving fails, finally deletes the temporary file. After a
            // successful move it no longer exists.
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream, record, Options);
                    // Flush(true) forces the bytes to disk before the move.
                    stream.Flush(true);
                }
                File.Move(temporary, path, true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        public FileAccessRecord Load(Guid id)
        {
            var path = PathOf(id);
            if (!File.Exists(path)) throw new FileNotFoundException("The saved record does not exist.");
            FileAccessRecord? record;
            // Only JSON errors are turned into InvalidDataException here. IO errors from reading
            // pass through unchanged.
            try { record = JsonSerializer.Deserialize<FileAccessRecord>(File.ReadAllText(path), Options); }
            catch (JsonException e) { throw new InvalidDataException("The saved record is damaged.", e); }
            // A file whose content Id differs from its name is rejected. Before is required, while
            // After and Destination may be null.
            if (record is null || record.Schema != Schema || record.Id != id || string.IsNullOrWhiteSpace(record.Original) ||
                !Enum.IsDefined(record.Action) || !Enum.IsDefined(record.State) || record.Before is null)
                throw new InvalidDataException("The saved record is damaged.");
            return record;
        }

        /// <summary>Every readable record, oldest first; damaged ones are counted in <see cref="Notice"/> and left in place.</summary>
        public IReadOnlyList<FileAccessRecord> Timeline(CancellationToken token = default)
        {
            List<FileAccessRecord> records = [];
            var damaged = 0;
            if (Directory.Exists(directory))
                foreach (var file in Directory.EnumerateFiles(directory, "*.json"))
                {
                    token.ThrowIfCancellationRequested();
                    try { records.Add(Load(Guid.ParseExact(Path.GetFileNameWithoutExtension(file), "N"))); }
                    catch (Exception e) when (e is InvalidDataException or FormatException or IOException) { damaged++; }
                }
            // Notice is rewritten on every call, including reset to empty.
            Notice = damaged == 0 ? "" : $"{damaged} saved record(s) could not be read and were left unchanged.";
            return records.OrderBy(r => r.StartedUtc).ToArray();
        }

        public IReadOnlyList<FileAccessRecord> Read(int page, CancellationToken token = default)
        {
            var all = Timeline(token);
            // This is ceiling division: 101 records give (101+49)/50 = 3 pages, and zero records
            // still give 1.
            PageCount = Math.Max(1, (all.Count + PageSize - 1) / PageSize);
            // An out-of-range page is clamped. With 3 pages, page 7 becomes 2 and -1 becomes 0.
            Page = Math.Clamp(page, 0, PageCount - 1);
            // Reversing the oldest-first timeline makes page 0 hold the newest 50 records.
            return all.Reverse().Skip(Page * PageSize).Take(PageSize).ToArray();
        }
    }
}
