/*
 * Holds default diagnostic log limits and a record of log counts; the byte defaults work out to
 * 16384 per record, 1048576 per file and 10485760 in total.
 */
namespace MelbeFen.Platform;

internal sealed record DiagnosticLogLimits(
    int QueueRecords = 256,
    int RecordBytes = 16 * 1024,
    int FileBytes = 1024 * 1024,
    int Files = 10,
    long TotalBytes = 10L * 1024 * 1024,
    int AgeDays = 14);

internal sealed record DiagnosticLogCounters(
    long Enqueued,
    long Written,
    long Dropped,
    long WriteFailures,
    long RetentionFailures);
