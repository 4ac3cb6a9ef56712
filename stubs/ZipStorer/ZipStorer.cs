// Stand-in for the single-file ZipStorer library (not served by NuGet): the members that
// StatisticsQueue calls, written on the framework's ZipArchive.
using System;
using System.IO;
using System.IO.Compression;

public class ZipStorer : IDisposable
{
    public enum Compression : ushort
    {
        Store = 0,
        Deflate = 8
    }

    private readonly ZipArchive archive;

    private ZipStorer(ZipArchive archive)
    {
        this.archive = archive;
    }

    /// <summary>
    /// Creates the zip file; the archive comment is not kept.
    /// </summary>
    public static ZipStorer Create(string filename, string comment)
    {
        return new ZipStorer(new ZipArchive(new FileStream(filename, FileMode.Create), ZipArchiveMode.Create));
    }

    public void AddFile(Compression method, string pathname, string filenameInZip, string comment)
    {
        var level = method == Compression.Store ? CompressionLevel.NoCompression : CompressionLevel.Optimal;
        using (var source = File.OpenRead(pathname))
        using (var target = archive.CreateEntry(filenameInZip, level).Open())
        {
            source.CopyTo(target);
        }
    }

    public void Dispose()
    {
        archive.Dispose();
    }
}
