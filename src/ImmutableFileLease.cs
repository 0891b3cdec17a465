using System;
using System.IO;

/// <summary>
/// Holds a file open for reading and shares it with readers only, so nobody can write, replace or
/// delete it while the lease is held. Stream is null once the lease is disposed.
/// </summary>
internal sealed class ImmutableFileLease : IDisposable
{
    internal string Path { get; private set; }
    internal FileStream Stream { get; private set; }

    private ImmutableFileLease(string path, FileStream stream)
    {
        Path = path;
        Stream = stream;
    }

    /// <summary>
    /// Returns false when the file is missing or cannot be opened without write or delete sharing,
    /// for example because another handle is writing it.
    /// </summary>
    internal static bool TryAcquire(string path, out ImmutableFileLease lease)
    {
        lease = null;
        try
        {
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            lease = new ImmutableFileLease(System.IO.Path.GetFullPath(path), stream);
            return true;
        }
        catch (ArgumentException) { return false; }
        catch (IOException) { return false; }
        catch (NotSupportedException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    public void Dispose()
    {
        FileStream stream = Stream;
        Stream = null;
        if (stream != null) stream.Dispose();
    }
}
