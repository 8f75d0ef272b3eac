/*
 * Exercises UpdateEngine against an in-memory feed, giving each test a fresh temporary game folder
 * seeded with an old main pack and a kdt pack. The Feed handler serves byte arrays by path and
 * records every request. NewEngine builds engines pinned to the installed version, the public
 * channel, the signing certificate and the feed URI. Publish signs a serialized Release and stores
 * it as update.json, and Update stages the next release's packs, then finds, downloads and
 * activates it. Tests check file contents, the ordinal-sorted folder listing and the request
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Launcher;
using Xunit;

public sealed class UpdateEngineTests : IDisposable
{
    private const string Installed = "2026.12.1";
    private const string Next = "2026.12.2";
    private const string Runtime = "4.7.2-r7";
    /// <summary>
    /// Folder beside the test assembly holding signing.cer and signing.key.xml.
    /// </summary>
    private static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
    /// <summary>
    /// Describe hashes these exact bytes, so a download passes the engine's checks only if the feed
    /// serves the same bytes.
    /// </summary>
    private static readonly byte[] OldPack = Encoding.UTF8.GetBytes("old pack");
    private static readonly byte[] NewPack = Encoding.UTF8.GetBytes("new pack");
    private static readonly byte[] Kdt = Encoding.UTF8.GetBytes("kdt pack");
    private static readonly byte[] Ed19 = Encoding.UTF8.GetBytes("ed19 pack");
    private static readonly byte[] Setup = Encoding.UTF8.GetBytes("setup");

    /// <summary>
    /// A new GUID per test instance keeps tests from sharing a folder.
    /// </summary>
    private readonly string game = Path.Combine(Path.GetTempPath(), "silentfall-" + Guid.NewGuid().ToString("N"));
    private readonly Feed feed = new Feed();

    public UpdateEngineTests()
    {
        Directory.CreateDirectory(game);
        File.WriteAllBytes(Pack("SilentFall.pck"), OldPack);
        // The local kdt.pck already matches the release's kdt artifact, so an update should not
        // fetch it again.
        File.WriteAllBytes(Pack("kdt.pck"), Kdt);
    }

    public void Dispose()
    {
        Directory.Delete(game, true);
    }

    [Fact]
    public async Task UpdateCheckReturnsOnlyANewerReleaseSignedForItsChannel()
    {
        using (UpdateEngine engine = NewEngine())
        {
            // Nothing is published yet, so the feed answers 404 and the check throws instead of
            // returning null.
            await Assert.ThrowsAsync<HttpRequestException>(() => engine.FindRelease(CancellationToken.None));
            Publish(NewRelease(Next), SigningKey());
            Assert.Equal(Next, (await engine.FindRelease(CancellationToken.None)).version);
            Publish(NewRelease(Installed), SigningKey());
            // A release with the installed version is not newer, so the result is null rather than
            // an error.
            Assert.Null(await engine.FindRelease(CancellationToken.None));
            // A fresh random key does not match signing.cer, so the signature check fails.
            Publish(NewRelease(Next), new RSACryptoServiceProvider(2048));
            await Assert.ThrowsAsync<InvalidDataException>(() => engine.FindRelease(CancellationToken.None));
            Release beta = NewRelease(Next);
            beta.channel = "beta";
            Publish(beta, SigningKey());
            // The signature is valid, but the channel "beta" differs from the engine's "public",
            // so the release is still rejected.
            await Assert.ThrowsAsync<InvalidDataException>(() => engine.FindRelease(CancellationToken.None));
        }
    }

    [Fact]
    public async Task PackUpdateFetchesOnlyChangedPacksAndTakesTheVersionWhenTheProbeIsReady()
    {
        using (UpdateEngine engine = NewEngine())
        {
            await Update(engine);
            // update.json comes from FindRelease in Update; kdt.pck is missing because the local
            // copy already matches. Remote names are lowercase, unlike the local SilentFall.pck.
            Assert.Equal(new string[] { "update.json", Next + "/silentfall.pck", Next + "/ed19.pck" }, feed.Requested);
            Assert.Equal(NewPack, File.ReadAllBytes(Pack("SilentFall.pck")));
            Assert.Equal(Ed19, File.ReadAllBytes(Pack("ed19.pck")));
            File.WriteAllText(engine.ReadyPath, "");
            engine.Complete(true, true);
            Assert.Equal(Next, engine.CurrentVersion);
            // Ordinal order puts "SilentFall.pck" before "ed19.pck", because uppercase letters
            // sort first. Only update-state.json remains beside the packs.
            Assert.Equal(new string[] { "SilentFall.pck", "ed19.pck", "kdt.pck", "update-state.json" }, Files());
        }
    }

    [Fact]
    public async Task FailedProbeRestoresThePacksAndRejectsTheVersion()
    {
        using (UpdateEngine engine = NewEngine())
        {
            Release release = await Update(engine);
            // The probe failed, so the engine must restore the old packs and drop the pack the
            // update added.
            engine.Complete(false, true);
            Assert.Equal(OldPack, File.ReadAllBytes(Pack("SilentFall.pck")));
            Assert.False(File.Exists(Pack("ed19.pck")));
            Assert.Equal(Installed, engine.CurrentVersion);
            // The runtime matches, yet the installer is now required, because the rejected version
            // cannot go through the pack path again.
            Assert.True(engine.RequiresInstaller(release, Runtime));
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task RecoveryTakesOrRollsBackAnUpdateLeftPending(bool ready)
    {
        using (UpdateEngine interrupted = NewEngine())
            await Update(interrupted);
        if (ready)
            File.WriteAllText(Pack(".update-ready"), "");
        using (UpdateEngine engine = NewEngine())
        {
            // Recover decides from the .update-ready marker whether to keep the pending version or
            // roll it back.
            engine.Recover();
            Assert.False(engine.HasPending);
            Assert.Equal(ready ? Next : Installed, engine.CurrentVersion);
            Assert.Equal(ready ? NewPack : OldPack, File.ReadAllBytes(Pack("SilentFall.pck")));
            Assert.Equal(ready ? new string[] { "SilentFall.pck", "ed19.pck", "kdt.pck", "update-state.json" } : new string[] { "SilentFall.pck", "kdt.pck", "update-state.json" }, Files());
        }
    }

    [Fact]
    public async Task InstallerIsRequiredForAnotherRuntimeAndDownloadedChecked()
    {
        using (UpdateEngine engine = NewEngine())
        {
            Release release = NewRelease(Next);
            Assert.False(engine.RequiresInstaller(release, Runtime));
            release.runtime = "4.8.1-r1";
            Assert.True(engine.RequiresInstaller(release, Runtime));
            feed.Files[Next + "/silent_fall_setup.exe"] = Setup;
            string destination = Path.Combine(game, "setup.exe");
            await engine.DownloadInstaller(release, destination, null, CancellationToken.None);
            Assert.Equal(Setup, File.ReadAllBytes(destination));
        }
    }

    [Theory]
    [InlineData("new paco")]
    [InlineData("new pack!")]
    public async Task DownloadOfWrongSizeOrHashThrowsAndLeavesNoDownload(string served)
    {
        using (UpdateEngine engine = NewEngine())
        {
            feed.Files[Next + "/silentfall.pck"] = Encoding.UTF8.GetBytes(served);
            await Assert.ThrowsAsync<InvalidDataException>(() => engine.DownloadPacks(NewRelease(Next), null, CancellationToken.None));
            // The folder is unchanged, so a rejected download leaves no partial file.
            Assert.Equal(new string[] { "SilentFall.pck", "kdt.pck" }, Files());
        }
    }

    private UpdateEngine NewEngine()
    {
        // Feed strips "/public/" from request paths, so this base URI must keep that segment.
        return new UpdateEngine(game, Installed, "public", File.ReadAllText(Path.Combine(Data, "signing.cer")), new Uri("https://feed.test/public/"), feed);
    }

    private async Task<Release> Update(UpdateEngine engine)
    {
        Publish(NewRelease(Next), SigningKey());
        feed.Files[Next + "/silentfall.pck"] = NewPack;
        feed.Files[Next + "/kdt.pck"] = Kdt;
        feed.Files[Next + "/ed19.pck"] = Ed19;
        Release release = await engine.FindRelease(CancellationToken.None);
        engine.Activate(release, await engine.DownloadPacks(release, null, CancellationToken.None));
        return release;
    }

    private void Publish(Release release, RSA key)
    {
        byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(release));
        // Signs the raw payload bytes with SHA-256 and PKCS#1 padding, and stores payload and
        // signature as base64.
        Envelope envelope = new Envelope { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) };
        feed.Files["update.json"] = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(envelope));
    }

    private static RSA SigningKey()
    {
        RSA key = RSA.Create();
        // Loads the key whose signatures the engine accepts through signing.cer.
        key.FromXmlString(File.ReadAllText(Path.Combine(Data, "signing.key.xml")));
        return key;
    }

    private static Release NewRelease(string version)
    {
        return new Release { schema_version = 1, version = version, channel = "public", runtime = Runtime, pack = Describe(NewPack), kdt = Describe(Kdt), ed19 = Describe(Ed19), installer = Describe(Setup) };
    }

    private static Artifact Describe(byte[] content)
    {
        using (SHA256 sha = SHA256.Create())
            return new Artifact { size = content.Length, sha256 = BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "") };
    }

    private string Pack(string name)
    {
        return Path.Combine(game, name);
    }

    private string[] Files()
    {
        string[] names = Array.ConvertAll(Directory.GetFiles(game), Path.GetFileName);
        // Ordinal sorting keeps the listing order independent of culture and file system.
        Array.Sort(names, StringComparer.Ordinal);
        return names;
    }

    private sealed class Feed : HttpMessageHandler
    {
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<string> Requested = new List<string>();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string name = request.RequestUri.AbsolutePath.Substring("/public/".Length);
            byte[] content;
            // Recorded before the lookup, so requests that get a 404 also show up in Requested.
            Requested.Add(name);
            if (!Files.TryGetValue(name, out content))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(content) });
        }
    }
}
