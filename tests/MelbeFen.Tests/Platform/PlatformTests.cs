using System.Text.Json;
using MelbeFen.Platform;

namespace MelbeFen.Tests.Platform;

// SupportDiagnostics is process-wide; this collection runs alone so no other test re-initializes it meanwhile.
[CollectionDefinition(nameof(SupportDiagnosticsTests), DisableParallelization = true)]
public sealed class SupportDiagnosticsCollection;

[Collection(nameof(SupportDiagnosticsTests))]
public sealed class SupportDiagnosticsTests
{
    /// <summary>
    /// The path carries a user name and a file title, and every check below looks for those two
    /// words so that neither reaches a log line.
    /// </summary>
    private const string PersonalPath = "/home/alice/Music/Secret Song.wav";

    [Fact]
    public async Task LogRecordsKeepTheEventAndMeasurementsButNoPersonalText()
    {
        // Each test gets a fresh data folder, so the file named by CurrentLogPath holds this run's
        // records only.
        var data = Directory.CreateTempSubdirectory("melbefen-diagnostics-").FullName;
        SupportDiagnostics.Initialize("Pro", "1.4.2", data);
        // The path is in the message, in both exception messages and in one data field. Only the
        // event name, the exception types and the non-personal fields may survive.
        var id = SupportDiagnostics.Failure("stems.creation-failed", "Could not create stems for " + PersonalPath,
            new IOException("Access denied: " + PersonalPath, new UnauthorizedAccessException(PersonalPath)),
            new { sampleRate = 44100, path = PersonalPath, action = DayOfWeek.Friday, edition = "Pro" });
        // This event name is not in the accepted set, so it is expected to be written as
        // event.unknown, as the last assertion checks.
        SupportDiagnostics.Warning("not.an.approved-event", PersonalPath);
        // The file is read only after the flush, so every record written above is in it.
        await SupportDiagnostics.FlushAsync();

        Assert.StartsWith(Path.Combine(data, "logs", "MelbeFenoratory-Pro-"), SupportDiagnostics.CurrentLogPath);
        var lines = File.ReadAllLines(SupportDiagnostics.CurrentLogPath!);
        Assert.DoesNotContain(lines, line => line.Contains("alice") || line.Contains("Secret"));
        // The returned id picks out this record, and Single also fails if the record was written
        // twice.
        using var record = JsonDocument.Parse(lines.Single(line => line.Contains(id)));
        var root = record.RootElement;
        Assert.Equal("stems.creation-failed", root.GetProperty("event").GetString());
        Assert.Equal("Failure", root.GetProperty("severity").GetString());
        Assert.Equal("System.IO.IOException", root.GetProperty("exception").GetProperty("type").GetString());
        Assert.Equal("System.UnauthorizedAccessException", root.GetProperty("exception").GetProperty("inner")[0].GetProperty("type").GetString());
        var fields = root.GetProperty("data");
        // Numbers and enum values both come back as JSON numbers, so both are read with GetDouble.
        // Friday is 5.
        Assert.Equal(44100, fields.GetProperty("sampleRate").GetDouble());
        Assert.Equal((double)DayOfWeek.Friday, fields.GetProperty("action").GetDouble());
        Assert.Equal("Pro", fields.GetProperty("edition").GetString());
        Assert.False(fields.TryGetProperty("path", out _));
        Assert.Contains(lines, line => line.Contains("\"event\":\"event.unknown\""));
    }

    [Fact]
    public async Task SupportBundleRewritesOlderLogsWithoutTheirPersonalFields()
    {
        var data = Directory.CreateTempSubdirectory("melbefen-diagnostics-").FullName;
        var logs = Directory.CreateDirectory(Path.Combine(data, "logs")).FullName;
        // The same value is used as eventId and sessionId, so the rewritten record can be matched
        // by its eventId.
        var session = Guid.NewGuid().ToString("N");
        // An older, unprojected record as earlier versions wrote it.
        File.WriteAllText(Path.Combine(logs, "MelbeFenoratory-Free-20260101-120000-4242.jsonl"), JsonSerializer.Serialize(new
        {
            timestampUtc = "2026-01-01T12:00:00Z", eventId = session, sessionId = session, severity = "Warning",
            eventName = "audio.track-open-failed", message = "Could not open " + PersonalPath,
            exception = new { type = "System.IO.FileNotFoundException", hResult = -2147024894, message = PersonalPath, frames = new[] { PersonalPath, "MelbeFen.Platform.SupportDiagnostics.Write" } },
            data = new { path = PersonalPath, channels = 2, os = "Linux", version = "/home/alice" }
        }) + "\nnot json\n");
        // Initialize runs after the older file is already in the logs folder that the bundle
        // gathers from.
        SupportDiagnostics.Initialize("Free", "2.0.0", data);
        SupportDiagnostics.Warning("free.open-file-failed", "Could not open " + PersonalPath);
        await SupportDiagnostics.FlushAsync();

        var bundle = SupportDiagnostics.PrepareSupportBundle();
        var text = string.Join("\n", bundle.Entries.Select(entry => entry.Contents));
        Assert.DoesNotContain("alice", text);
        Assert.DoesNotContain("Secret", text);
        var legacy = bundle.Entries.Where(entry => entry.Name.StartsWith("logs/"))
            .SelectMany(entry => entry.Contents.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            .Select(line => JsonDocument.Parse(line).RootElement)
            .Single(line => line.GetProperty("event").GetString() == "audio.track-open-failed");
        Assert.Equal(session, legacy.GetProperty("eventId").GetString());
        Assert.Equal("System.IO.FileNotFoundException", legacy.GetProperty("exception").GetProperty("type").GetString());
        // Of the two frames, only the one naming a code location is kept; the path frame is
        // dropped.
        Assert.Equal(["MelbeFen.Platform.SupportDiagnostics.Write"], legacy.GetProperty("exception").GetProperty("frames").EnumerateArray().Select(frame => frame.GetString()));
        Assert.Equal(2, legacy.GetProperty("data").GetProperty("channels").GetDouble());
        Assert.Equal("Linux", legacy.GetProperty("data").GetProperty("os").GetString());
        // In the older record, version held a home path, so it is dropped while channels and os
        // remain.
        Assert.False(legacy.GetProperty("data").TryGetProperty("version", out _));
        Assert.Contains("\"event\":\"free.open-file-failed\"", text);
        using var manifest = JsonDocument.Parse(bundle.Entries.Single(entry => entry.Name == "bundle-manifest.json").Contents);
        // The trailing "not json" line cannot be rewritten, so it is counted as skipped and does
        // not fail the bundle.
        Assert.True(manifest.RootElement.GetProperty("skippedRecordCount").GetInt32() >= 1);
    }
}
