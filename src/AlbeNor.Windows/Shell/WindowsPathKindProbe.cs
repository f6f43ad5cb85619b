using AlbeNor.Core.Abstractions;

namespace AlbeNor.Windows.Shell;

/// <summary>What a path is on disk: a file, a folder or nothing known.</summary>
public sealed class WindowsPathKindProbe : IPathKindProbe
{
    public PathKind GetKind(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            // Any existing non-directory, including devices, is reported as File; None means
            // nothing there, or attributes that could not be read.
            return attributes.HasFlag(FileAttributes.Directory) ? PathKind.Directory : PathKind.File;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return PathKind.None;
        }
    }
}
