/*
 * Keeps alerts in a JSON Lines file, one serialized AlertRecord per line, behind the IAlertStore
 * contract. Append and ReadRecent share one lock per instance, so a read from this store never
 * sees a half-written line from the same store.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelveFen.Core.Alerts;

public sealed record AlertRecord(DateTimeOffset TimestampUtc, string Kind, string Source, string Message);

public interface IAlertStore
{
    void Append(AlertRecord record);
    IReadOnlyList<AlertRecord> ReadRecent(int max);
}

/// <summary>
/// JSONL alert log on disk.
/// </summary>
public sealed class FileAlertStore : IAlertStore
{
    /// <summary>
    /// A null naming policy keeps property names exactly as declared in the record.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = null };
    private readonly string _filePath;
    private readonly object _gate = new();

    public FileAlertStore(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("Alert log file path must not be empty.", nameof(filePath));
        _filePath = Path.GetFullPath(filePath);
        EnsureDirectory();
    }

    public string FilePath => _filePath;

    public void Append(AlertRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // The record is serialized before the lock is taken, so the lock covers only the file
        // write.
        var line = JsonSerializer.Serialize(record, JsonOptions);
        lock (_gate)
        {
            // The folder is recreated on each append in case it was removed after construction.
            EnsureDirectory();
            File.AppendAllText(_filePath, line + "\n");
        }
    }

    public IReadOnlyList<AlertRecord> ReadRecent(int max)
    {
        if (max <= 0) return Array.Empty<AlertRecord>();
        lock (_gate)
        {
            if (!File.Exists(_filePath)) return Array.Empty<AlertRecord>();
            var all = new List<AlertRecord>();
            foreach (var line in File.ReadLines(_filePath))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                AlertRecord? rec;
                try
                {
                    rec = JsonSerializer.Deserialize<AlertRecord>(line, JsonOptions);
                }
                catch (JsonException)
                {
                    // Malformed lines are skipped, so one bad line does not hide the rest of the
                    // log.
                    continue;
                }
                if (rec is not null) all.Add(rec);
            }
            // Keeps the newest max records in file order, oldest first: with 10 records and max 3,
            // the first 7 are removed.
            if (all.Count > max) all.RemoveRange(0, all.Count - max);
            return all;
        }
    }

    private void EnsureDirectory()
    {
        var dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
    }
}

/// <summary>
/// Named-pipe channel name and default alert log file name.
/// </summary>
public static class AlertChannels
{
    public const string PipeName = "SelveFen.Alerts.v1";
    public const string DefaultLogFileName = "alerts.jsonl";
}
