using System.IO.Compression;
using Harmony.Grounds.OS;

namespace Companion.Tests;

public class HarmonyFileTests : IDisposable
{
    private readonly Folder m_folder = new(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "harmony-" + Guid.NewGuid()));

    public HarmonyFileTests()
    {
        m_folder.Create();
        Environment.SetEnvironmentVariable("REGISTRY_ROOT", m_folder.Path + "/registry");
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
        Assert.Equal(Error.AAERROR_ALREADY_EXIST, At("a").Move(At("b")).Error);
        Assert.Equal(Error.AAERROR_INVALID_PARAM, At("a").Move(m_folder).Error);
        Assert.True(At("a").Move(At("c")).Ok());
        Assert.Equal("a", At("c").Read().Value);
    }

    [Fact]
    public void EncryptedContentDecryptsButIsNotPlain()
    {
        File secret = At("keys.sec");
        Assert.True(secret.EncryptDPAPI(System.Text.Encoding.UTF8.GetBytes("secret-value")).Ok());
        Assert.DoesNotContain("secret-value", System.IO.File.ReadAllText(secret.Path));
        Assert.Equal("secret-value", System.Text.Encoding.UTF8.GetString(secret.DecryptDPAPI().Value));
        System.IO.File.WriteAllBytes(secret.Path, new byte[40]);
        Assert.Equal(Error.AAERROR_EXCEPTION, secret.DecryptDPAPI().Error);
    }

    [Fact]
    public void RegistryWritesAndReadsTypedValues()
    {
        using (Registry created = new(@"SOFTWARE\ZaldaLor\Masslynx"))
        {
            Assert.Equal(Error.AAERROR_NOT_INITIALIZED, created.Read<string>("Port").Error);
            Assert.True(created.Create().Ok());
            Assert.True(created.Write("Port", 5001).Ok());
            Assert.True(created.Write("MasslynxFolder", @"C:\MassLynx").Ok());
        }

        using Registry reader = new(@"SOFTWARE\ZaldaLor\Masslynx");
        Assert.Equal(Error.AAERROR_NOT_FOUND, new Registry(@"SOFTWARE\None").Open(Registry.Handle.CURRENT_USER).Error);
        Assert.True(reader.Open(Registry.Handle.CURRENT_USER).Ok());
        Assert.Equal(5001, reader.Read<int>("Port").Value);
        Assert.Equal(Error.AAERROR_NOT_FOUND, reader.ReadMultiple<string>(["MasslynxFolder", "Serial"]).Error);
        Assert.Equal(Error.AAERROR_EXCEPTION, reader.Write("Serial", "X").Error);
    }
}
