/*
 * Holds evidence for a file's name, size in bytes and last-write time as its recognition details.
 */
namespace AlbeNor.Core.Identity;

public sealed record FileRecognitionMetadata(
    FileEvidence<string> FileName,
    FileEvidence<long> SizeBytes,
    FileEvidence<DateTimeOffset> LastWriteTimeUtc);
