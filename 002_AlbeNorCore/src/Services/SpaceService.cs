using AlbeNor.Core.Abstractions;
using AlbeNor.Core.Domain;
using AlbeNor.Core.Identity;
using AlbeNor.Core.Recovery;

namespace AlbeNor.Core.Services;

public enum AddPathError
{
    None,
    NotFound,
}

public enum FindFileStatus
{
    /// <summary>
    /// MergedIntoExisting means the chosen item was already saved, so no new entry was made.
    /// </summary>
    Success,
    MergedIntoExisting,
    KindMismatch,
    NotFound
}

public enum UpdateStatus
{
    NotConfigured,
    UpToDate,
    Available,
    Failed
}
