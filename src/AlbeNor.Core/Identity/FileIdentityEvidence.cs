namespace AlbeNor.Core.Identity;

/// <summary>Whether anything exists at the evidence-time path.</summary>
public enum FileExistenceState
{
    Exists,
    Missing
}

/// <summary>Evidence-time kind of the location holding the path, independent of
/// lifecycle storage or UI decisions.</summary>
public enum FileLocationKind
{
    /// <summary>
    /// Unknown is the default, used when the location kind could not be established.
    /// </summary>
    Unknown,
    NoRootDirectory,
    Removable,
    Fixed,
    Network,
    Optical,
    RamDisk
}
