/*
 * Summary of one holding move, copied into the public CleanBatch.
 */
namespace SelveFen.Core.Cleaning;

internal sealed record HoldingBatch(
    string BatchId,
    int RemovedCount,
    long TotalBytes,
    string AuditPath);
