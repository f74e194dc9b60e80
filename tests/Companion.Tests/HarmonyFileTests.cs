/*
 * Each test gets a fresh temporary Folder, because xUnit builds a new instance per test: the
 * constructor creates it and Dispose force-deletes it. The tests cover File's write, read, copy,
 * extension and gzip round trip. They also cover the error codes File returns for a missing
 * source, an occupied target or a folder target.
 */
using System.IO.Compression;

namespace Companion.Tests;

public class HarmonyFileTests : IDisposable
{
    /// <summary>
    /// A GUID in the folder name keeps concurrent or leftover runs from sharing a folder.
    /// </summary>
    private readonly Folder m_folder = new(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "harmony-" + Guid.NewGuid()));

    public HarmonyFileTests()
    {
        m_folder.Create();
    }

    public void Dispose() => m_folder.ForceDelete();

    private File At(string name) => new(m_folder.Path + "/" + name);

    [Fact]
    public void WriteReadCopyAndCompressRoundTrip()
    {
        File source = At("a.log");
        Assert.True(source.Write("one\ntwo").Ok());
        Assert.Equal(new[] { "one", "two" }, source.ReadLines().Value);
        Assert.True(source.Copy(At("b.log")).Ok());
        Assert.Equal("one\ntwo", At("b.log").Read().Value);
        Assert.Equal(".log", source.GetExtension().Value);

        // With true the source is removed once the archive is written, as the next line checks.
        // The archive is then decompressed with GZipStream to prove the content survived.
        Assert.True(source.Compress(At("a.log.gz"), true).Ok());
        Assert.False(source.Exists());
        using var archive = new GZipStream(System.IO.File.OpenRead(At("a.log.gz").Path), CompressionMode.Decompress);
        Assert.Equal("one\ntwo", new System.IO.StreamReader(archive).ReadToEnd());
    }

    [Fact]
    public void MissingFilesAndTakenTargetsAreRefused()
    {
        Assert.Equal(Error.AAERROR_NOT_FOUND, At("none").Read().Error);
        Assert.Equal(Error.AAERROR_NOT_FOUND, At("none").Copy(At("x")).Error);
        At("a").Write("a");
        At("b").Write("b");
        // Move refuses an existing target instead of overwriting it, and refuses a Folder as
        // target. After both refusals a still exists and can move to c.
        Assert.Equal(Error.AAERROR_ALREADY_EXIST, At("a").Move(At("b")).Error);
        Assert.Equal(Error.AAERROR_INVALID_PARAM, At("a").Move(m_folder).Error);
        Assert.True(At("a").Move(At("c")).Ok());
        Assert.Equal("a", At("c").Read().Value);
    }
}
