/*
 * Turns live diagnostic events, exceptions and older stored records into fixed-shape JSON that
 * keeps only allow-listed values. Serialize builds a record from a live event and SanitizeLegacy
 * rebuilds one from a parsed record. Both replace the message with fixed text, map the event name
 * through Event and pass data through the same projection. A data value survives only when its
 * name is in one of four name sets and its value has the matching kind and range, checked by
 * AddMetadata and AddNumber. Exceptions shrink to listed type names, HResult codes and method
 * names of stack frames.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Reflection;

namespace MelbeFen.Platform;

internal static class DiagnosticPrivacy
{
    /// <summary>
    /// Exact, case-sensitive event names that Event passes through unchanged; any other name
    /// becomes a generic placeholder.
    /// </summary>
    private static readonly HashSet<string> Events = new(StringComparer.Ordinal)
    {
        "application.start",
        "application.unhandled-exception",
        "application.unobserved-task-exception",
        "audio.buffer-underrun",
        "audio.calibration-settings-invalid",
        "audio.capture-stopped",
        "audio.device-refresh-failed",
        "audio.input-meter-start-failed",
        "audio.latency-detection-failed",
        "audio.latency-detection-rejected",
        "audio.latency-detection-succeeded",
        "audio.latency-detection-unavailable",
        "audio.loop-export-failed",
        "audio.recording-finalize-failed",
        "audio.recording-normalize-failed",
        "audio.new-song-state-failed",
        "audio.recording-history-restore-failed",
        "audio.recording-recovery-failed",
        "audio.recording-clear-recovery-failed",
        "audio.recording-start-failed",
        "audio.recording-lane-load-failed",
        "audio.settings-apply-failed",
        "audio.startup-route-fallback",
        "audio.stem-normalize-failed",
        "audio.track-normalize-failed",
        "audio.track-open-failed",
        "avalonia.warning",
        "external-control.save-failed",
        "free.help-open-failed",
        "free.open-file-failed",
        "free.startup-failed",
        "free.update-check-failed",
        "free.update-download-failed",
        "history.save-failed",
        "licensing.deactivation-failed",
        "licensing.request-failed",
        "midi.action-dispatched",
        "midi.binding-modifier-conflict",
        "midi.continuous-dispatched",
        "midi.cs18-control-dispatched",
        "midi.cs18-duplex-connected",
        "midi.cs18-extender-deferred",
        "midi.cs18-feedback-failed",
        "midi.cs18-feedback-snapshot",
        "midi.cs18-modifier-toggled",
        "midi.cs18-output-failed",
        "midi.cs18-output-unavailable",
        "midi.cs18-received",
        "midi.device-connected",
        "midi.device-connection-failed",
        "midi.device-discovery-failed",
        "midi.discovery-failed",
        "midi.endpoint-discovered",
        "midi.lane-control-dispatched",
        "midi.learn-capture-failed",
        "midi.learn-device-unavailable",
        "midi.message-received",
        "midi.modifier-learn-capture-failed",
        "midi.modifier-learn-device-unavailable",
        "midi.modifier-remove-in-use",
        "midi.monitor-start-failed",
        "midi.monitor-started",
        "midi.profile-export-failed",
        "midi.profile-import-failed",
        "model-cache.clear-failed",
        "new-song.audition-start-failed",
        "new-song.delete-selection-failed",
        "new-song.recording-discard-failed",
        "new-song.recording-finalize-failed",
        "new-song.recording-save-failed",
        "new-song.recording-start-failed",
        "playlist.recent-open-failed",
        "playlist.save-failed",
        "playlist.startup-load-failed",
        "settings.backup-failed",
        "settings.restore-failed",
        "song-editor.open-failed",
        "stems.cache-load-failed",
        "stems.cache-selection-failed",
        "stems.folder-open-failed",
        "stems.creation-cancelled",
        "stems.creation-failed",
        "stems.pending-load-failed",
        "stems.storage-move-failed",
        "support.bundle-failed",
        "support.bundle-requested",
        "support.log-folder-failed",
        "ui.warning"
    };
    /// <summary>
    /// Names of numeric values kept as plain numbers from 0 to 1,000,000,000; matching ignores
    /// case, so "SampleRate" also passes.
    /// </summary>
    private static readonly HashSet<string> Measurements = new(StringComparer.OrdinalIgnoreCase)
    {
        "bufferFrames", "bufferMilliseconds", "sampleRate", "channels", "frames", "underruns",
        "droppedFrames", "completed", "total", "elapsedMilliseconds", "durationMilliseconds",
        "processId", "lane", "value"
    };
    /// <summary>
    /// Names of values kept only when they are real booleans.
    /// </summary>
    private static readonly HashSet<string> Flags = new(StringComparer.OrdinalIgnoreCase) { "IsTerminating", "IsRelative" };
    /// <summary>
    /// Names of values kept as small codes from 0 to 255: defined enum values from objects, or
    /// plain numbers from JSON.
    /// </summary>
    private static readonly HashSet<string> Categories = new(StringComparer.OrdinalIgnoreCase)
    {
        "action", "sourceAction", "target", "sourceTarget", "Kind", "ButtonTarget", "ContinuousTarget"
    };
    /// <summary>
    /// Names of string values checked one by one by AddMetadata; unlike the other sets, matching
    /// here is case-sensitive.
    /// </summary>
    private static readonly HashSet<string> Metadata = new(StringComparer.Ordinal)
    {
        "edition", "version", "os", "osVersion", "architecture", "framework"
    };
    /// <summary>
    /// Exception type names reported as they are; ExceptionType reports any other type, including a
    /// subclass of one listed here, as System.Exception.
    /// </summary>
    private static readonly HashSet<string> ExceptionTypes = new(StringComparer.Ordinal)
    {
        "System.Exception", "System.InvalidOperationException", "System.ArgumentException",
        "System.ArgumentNullException", "System.ArgumentOutOfRangeException",
        "System.NotSupportedException", "System.PlatformNotSupportedException",
        "System.UnauthorizedAccessException", "System.ObjectDisposedException",
        "System.OutOfMemoryException", "System.TimeoutException", "System.OperationCanceledException",
        "System.Threading.Tasks.TaskCanceledException", "System.IO.IOException",
        "System.IO.InvalidDataException", "System.IO.FileNotFoundException",
        "System.IO.DirectoryNotFoundException", "System.IO.PathTooLongException",
        "System.Net.Http.HttpRequestException", "System.Text.Json.JsonException",
        "System.ComponentModel.Win32Exception", "System.Security.Cryptography.CryptographicException"
    };

    /// <summary>
    /// Only the exact strings "Pro" and "Free" pass, so "pro" becomes "Unknown".
    /// </summary>
    internal static string Edition(string value) => value is "Pro" or "Free" ? value : "Unknown";

    internal static string Version(string value) => value.Length <= 40
        && Regex.IsMatch(value,
            @"^\d{1,4}\.\d{1,4}\.\d{1,4}(?:-(?:alpha|beta|rc)\.\d{1,4})?$",
            RegexOptions.CultureInvariant)
        ? value
        : "Unknown";

    /// <summary>
    /// The timestamp is taken at serialization, not when the event happened, and a severity outside
    /// the enum's defined values is written as "Unknown".
    /// </summary>
    internal static string Serialize(
        DiagnosticSeverity severity,
        string eventName,
        string eventId,
        string sessionId,
        Exception? exception,
        object? data) => JsonSerializer.Serialize(
            new
            {
                schemaVersion = 1,
                timestampUtc = DateTimeOffset.UtcNow,
                eventId,
                sessionId,
                severity = Enum.IsDefined(severity) ? severity.ToString() : "Unknown",
                @event = Event(eventName),
                message = "Private free-form diagnostic text omitted.",
                exception = exception is null ? null : DescribeException(exception),
                data = ProjectData(data)
            });

    /// <summary>
    /// Rebuilds one stored record with the current schema; anything other than a JSON object throws
    /// InvalidDataException.
    /// </summary>
    internal static string SanitizeLegacy(JsonElement entry)
    {
        if (entry.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Unsupported diagnostic record.");
        // Severity, event name and IDs are read only when they are JSON strings, so numbers or
        // nulls fall back to the defaults below.
        string? severity = Text(entry, "severity");
        object? exception = entry.TryGetProperty("exception", out var raw)
            && raw.ValueKind == JsonValueKind.Object
            ? ProjectException(raw) : null;
        // An unparsable timestamp becomes null, the event name comes from "eventName" with "event"
        // as fallback, and a missing "data" yields an empty object.
        return JsonSerializer.Serialize(new
        {
            schemaVersion = 1,
            timestampUtc = DateTimeOffset.TryParse(Text(entry, "timestampUtc"), out var timestamp)
                ? timestamp.ToUniversalTime() : (DateTimeOffset?)null,
            eventId = Correlation(Text(entry, "eventId")),
            sessionId = Correlation(Text(entry, "sessionId")),
            severity = severity is "Information" or "Warning" or "Failure" ? severity : "Unknown",
            @event = Event(Text(entry, "eventName") ?? Text(entry, "event")),
            message = "Private free-form diagnostic text omitted.",
            exception,
            data = entry.TryGetProperty("data", out var data)
                ? ProjectJsonData(data) : new Dictionary<string, object?>()
        });
    }

    /// <summary>
    /// Listed names of up to 96 characters stay as they are; other names beginning with "avalonia."
    /// collapse to "avalonia.warning", and everything else, null included, becomes "event.unknown".
    /// </summary>
    private static string Event(string? value) => value is { Length: <= 96 } && Events.Contains(value)
        ? value
        : value?.StartsWith("avalonia.", StringComparison.Ordinal) == true ? "avalonia.warning" : "event.unknown";
    private static string ExceptionType(string? name) => name is not null && ExceptionTypes.Contains(name)
        ? name : "System.Exception";
    /// <summary>
    /// Accepts only the 32-hex-digit form without hyphens and writes it back in lower case;
    /// hyphenated or malformed IDs become null.
    /// </summary>
    private static string? Correlation(string? value) => Guid.TryParseExact(value, "N", out var guid)
        ? guid.ToString("N") : null;
    private static string? Text(JsonElement value, string name) => value.TryGetProperty(name, out var item)
        && item.ValueKind == JsonValueKind.String ? item.GetString() : null;

    /// <summary>
    /// Keeps at most four inner exceptions, each reduced to a listed type name and its HResult,
    /// without messages.
    /// </summary>
    private static object DescribeException(Exception error)
    {
        var inner = new List<object>();
        var current = error.InnerException;
        for (var index = 0; index < 4 && current is not null; index++, current = current.InnerException)
            inner.Add(new { type = ExceptionType(current.GetType().FullName), hResult = current.HResult });

        // The first 12 frames are taken before filtering, so fewer may remain; frames with no
        // method or namespace, or outside the three namespace prefixes, are dropped, and file and
        // line data are not read.
        var frames = new StackTrace(error, false).GetFrames()?
            .Take(12)
            .Select(frame => frame.GetMethod())
            .Where(method => method?.DeclaringType?.Namespace is { } ns
                && (ns.StartsWith("MelbeFen.", StringComparison.Ordinal)
                    || ns.StartsWith("System", StringComparison.Ordinal)
                    || ns.StartsWith("Avalonia", StringComparison.Ordinal)))
            .Select(method => $"{method!.DeclaringType!.FullName}.{method.Name}")
            .Where(name => name.Length <= 256)
            .ToArray() ?? [];
        return new { type = ExceptionType(error.GetType().FullName), hResult = error.HResult, frames, inner };
    }

    /// <summary>
    /// Same output shape as DescribeException, built from JSON: the first four "inner" entries are
    /// taken and non-objects among them are then skipped.
    /// </summary>
    private static object ProjectException(JsonElement exception)
    {
        var inner = new List<object>();
        if (exception.TryGetProperty("inner", out var items) && items.ValueKind == JsonValueKind.Array)
            foreach (var item in items.EnumerateArray().Take(4).Where(item => item.ValueKind == JsonValueKind.Object))
                inner.Add(new { type = ExceptionType(Text(item, "type")), hResult = HResult(item) });
        // Only string frames among the first 12 are kept, and each must pass KnownCodeFrame.
        var frames = exception.TryGetProperty("frames", out var values) && values.ValueKind == JsonValueKind.Array
            ? values.EnumerateArray().Take(12)
                .Where(frame => frame.ValueKind == JsonValueKind.String)
                .Select(frame => frame.GetString()!)
                .Where(KnownCodeFrame).ToArray()
            : [];
        return new { type = ExceptionType(Text(exception, "type")), hResult = HResult(exception), frames, inner };
    }
    /// <summary>
    /// Yields null when "hResult" is absent, not a number, or does not fit in a 32-bit integer.
    /// </summary>
    private static int? HResult(JsonElement value) => value.TryGetProperty("hResult", out var item)
        && item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var result) ? result : null;

    // Free-form exception frames and data are not eligible for safe diagnostics.
    // Upgrade only complete names that still exist in the current trusted code.
    private static bool KnownCodeFrame(string value)
    {
        // Allows letters, digits, underscores, dots, plus signs for nested types, backticks for
        // generic arities and angle brackets.
        if (value.Length > 256 || !Regex.IsMatch(value, @"^[A-Za-z0-9_.+<>`]+$", RegexOptions.CultureInvariant)) return false;
        // Splits at the last dot, so "A.B.Run" gives type "A.B" and method "Run"; no dot or a
        // leading dot rejects the frame.
        var index = value.LastIndexOf('.');
        if (index <= 0) return false;
        var type = value[..index];
        var method = value[(index + 1)..];
        if (!type.StartsWith("MelbeFen.", StringComparison.Ordinal)
            && !type.StartsWith("System.", StringComparison.Ordinal)
            && !type.StartsWith("Avalonia.", StringComparison.Ordinal)) return false;
        // Looks for the type in every loaded assembly and accepts it when any method declared on
        // it carries that name, whatever its overload.
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            try
            {
                var loaded = assembly.GetType(type, false);
                if (loaded is not null && loaded.GetMethods(BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
                    .Any(candidate => candidate.Name == method)) return true;
            }
            catch (Exception exception) when (exception is ArgumentException or TypeLoadException
                or NotSupportedException) { }
        return false;
    }

    /// <summary>
    /// A JsonElement goes to the JSON projection; other objects have their first 32 public instance
    /// properties read by reflection, and null yields an empty object.
    /// </summary>
    private static Dictionary<string, object?> ProjectData(object? data)
    {
        if (data is JsonElement json) return ProjectJsonData(json);
        var result = new Dictionary<string, object?>();
        if (data is null) return result;
        foreach (var property in data.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Take(32))
        {
            // Indexers are skipped because GetValue would need index arguments.
            if (property.GetIndexParameters().Length > 0 || !Allowed(property.Name)) continue;
            var raw = property.GetValue(data);
            // Value and name must agree: a numeric "version" or a string "sampleRate" is dropped
            // without a trace, and an enum counts only when its value is defined.
            if (raw is string text && Metadata.Contains(property.Name)) AddMetadata(result, property.Name, text);
            else if (raw is bool flag && Flags.Contains(property.Name)) result[property.Name] = flag;
            else if (raw is Enum enumeration && Categories.Contains(property.Name)
                && Enum.IsDefined(enumeration.GetType(), enumeration))
                AddNumber(result, property.Name, Convert.ToDouble(enumeration));
            else if (Measurements.Contains(property.Name) && raw is byte or short or ushort or int or uint
                or long or ulong or float or double or decimal)
                AddNumber(result, property.Name, Convert.ToDouble(raw));
        }
        return result;
    }

    /// <summary>
    /// Unlike the object path, category values arrive here as bare numbers, and a repeated property
    /// name lets a later valid value overwrite an earlier one.
    /// </summary>
    private static Dictionary<string, object?> ProjectJsonData(JsonElement data)
    {
        var result = new Dictionary<string, object?>();
        if (data.ValueKind != JsonValueKind.Object) return result;
        foreach (var property in data.EnumerateObject().Take(32))
        {
            if (!Allowed(property.Name)) continue;
            if (Metadata.Contains(property.Name) && property.Value.ValueKind == JsonValueKind.String)
                AddMetadata(result, property.Name, property.Value.GetString());
            else if (Flags.Contains(property.Name)
                && property.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                result[property.Name] = property.Value.GetBoolean();
            else if ((Measurements.Contains(property.Name) || Categories.Contains(property.Name))
                && property.Value.ValueKind == JsonValueKind.Number
                && property.Value.TryGetDouble(out var number))
                AddNumber(result, property.Name, number);
        }
        return result;
    }

    /// <summary>
    /// Because three of the sets ignore case, "SampleRate" and "sampleRate" both pass and are
    /// stored under their own spellings.
    /// </summary>
    private static bool Allowed(string name) => Measurements.Contains(name) || Flags.Contains(name)
        || Categories.Contains(name) || Metadata.Contains(name);

    /// <summary>
    /// Rejected values are left out rather than replaced, so the key is simply missing from the
    /// output.
    /// </summary>
    private static void AddMetadata(Dictionary<string, object?> target, string name, string? value)
    {
        if (value is null || value.Length > 64) return;
        // Each name has its own check: "osVersion" needs two to four numeric parts, so
        // "10.0.22631" passes and "10" does not, and "framework" needs a form like ".NET 8.0.1".
        bool allowed = name switch
        {
            "edition" => Edition(value) == value,
            "version" => Version(value) == value,
            "os" => value is "Windows" or "macOS" or "Linux" or "Other",
            "osVersion" => Regex.IsMatch(value, @"^\d{1,6}(?:\.\d{1,6}){1,3}$",
                RegexOptions.CultureInvariant),
            "architecture" => value is "X64" or "X86" or "Arm" or "Arm64" or "S390x"
                or "Armv6" or "Wasm" or "LoongArch64" or "Ppc64le",
            "framework" => Regex.IsMatch(value,
                @"^\.NET \d{1,4}\.\d{1,4}\.\d{1,6}$",
                RegexOptions.CultureInvariant),
            _ => false
        };
        if (allowed) target[name] = value;
    }

    private static void AddNumber(Dictionary<string, object?> target, string name, double value)
    {
        // Infinite, negative or too large values are dropped: a sampleRate of 48000 is kept, while
        // a Kind of 300 exceeds the category limit of 255.
        if (double.IsFinite(value) && value >= 0
            && value <= (Categories.Contains(name) ? 255 : 1_000_000_000))
            target[name] = value;
    }
}
