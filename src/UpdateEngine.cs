/*
 * Checks a channel URL for a signed JSON manifest and verifies it against an embedded certificate.
 * It downloads up to three pack files, or an installer, checking each file's size and SHA-256,
 * then swaps the packs in while keeping a way to roll them back. Its persisted state (current,
 * pending and rejected versions, plus the packs being swapped) is kept in update-state.json in the
 * game directory. The expected order is FindRelease, RequiresInstaller, then DownloadPacks and
 * Activate. Afterwards Complete either commits the pending version or rolls it back. At startup,
 * Recover settles a swap that never reached Complete, using whether the ready-marker file exists
 * as the outcome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Launcher;

internal sealed class UpdateEngine : IDisposable
{
    /// <summary>
    /// Limits the manifest download and the serializer's JSON length to 64 KiB; Download also
    /// reuses it as the file buffer size.
    /// </summary>
    private const int ManifestLimit = 64 * 1024;
    /// <summary>
    /// 2 GiB (2,147,483,648 bytes) is the largest artifact size a manifest may declare.
    /// </summary>
    private const long ArtifactLimit = 2L * 1024L * 1024L * 1024L;
    /// <summary>
    /// The order matters: index 0 is paired with release.pack, 1 with kdt and 2 with ed19 in
    /// DownloadPacks, and index 0 is also PackPath and Complete's fallback list.
    /// </summary>
    private static readonly string[] PackNames = new string[] { "SilentFall.pck", "kdt.pck", "ed19.pck" };

    private readonly JavaScriptSerializer json = new JavaScriptSerializer() { MaxJsonLength = ManifestLimit };
    private readonly HttpClient http;
    private readonly string channel;
    private readonly string certificate;
    private readonly Uri channelUrl;
    private readonly string statePath;
    private readonly string gameDirectory;
    private UpdateState state;

    public readonly string PackPath;
    public readonly string ReadyPath;

    public string CurrentVersion { get { return state.current; } }
    /// <summary>
    /// A pending version exists only between a pack swap in Activate and the following Complete.
    /// </summary>
    public bool HasPending { get { return !string.IsNullOrEmpty(state.pending); } }

    public UpdateEngine(
        string gameDirectory,
        string installedVersion,
        string channel,
        string certificate,
        Uri channelUrl,
        HttpMessageHandler transport = null)
    {
        this.channel = channel;
        this.certificate = certificate;
        this.channelUrl = channelUrl;
        this.gameDirectory = gameDirectory;
        PackPath = LocalPack(PackNames[0]);
        ReadyPath = Path.Combine(gameDirectory, ".update-ready");
        statePath = Path.Combine(gameDirectory, "update-state.json");
        // When a saved state exists, installedVersion is ignored.
        state = File.Exists(statePath) ? json.Deserialize<UpdateState>(File.ReadAllText(statePath, System.Text.Encoding.UTF8)) : new UpdateState { current = installedVersion };
        // Throws InvalidDataException if the saved or installed version is not in yyyy.M.d form,
        // so construction fails rather than starting with an unusable version.
        ParseVersion(state.current);
        // Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode. A
        // caller-supplied transport keeps its own redirect behaviour.
        http = new HttpClient(transport ?? new HttpClientHandler { AllowAutoRedirect = false });
    }

    public void Recover()
    {
        // A pending version at startup means the last swap was never completed; the marker file
        // decides commit or rollback, and launchFailed is false so an empty rollback does not
        // reject the version.
        if (HasPending)
            Complete(File.Exists(ReadyPath), false);
        else
            CleanStaging();
    }

    public async Task<Release> FindRelease(CancellationToken cancellation)
    {
        using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
        {
            // The 8-second limit combines with the caller's token; whichever fires first cancels.
            deadline.CancelAfter(TimeSpan.FromSeconds(8));
            using (HttpResponseMessage response = await http.GetAsync(new Uri(channelUrl, "update.json"), HttpCompletionOption.ResponseHeadersRead, deadline.Token))
            using (CancellationTokenRegistration registration = deadline.Token.Register(response.Dispose))
            {
                response.EnsureSuccessStatusCode();
                using (Stream input = await response.Content.ReadAsStreamAsync())
                using (MemoryStream output = new MemoryStream())
                {
                    await CopyLimited(input, output, ManifestLimit, null, deadline.Token);
                    Release release = VerifyManifest(output.ToArray());
                    // Versions compare as dates, so month 10 sorts after month 9, unlike a string
                    // comparison. An equal or older release gives null.
                    return ParseVersion(release.version) > ParseVersion(state.current) ? release : null;
                }
            }
        }
    }

    public bool RequiresInstaller(Release release, string runtime)
    {
        // A version rejected after a failed swap is steered to the full installer instead of
        // another pack update.
        return release.runtime != runtime || release.version == state.rejected;
    }

    internal Release VerifyManifest(byte[] manifest)
    {
        Envelope signed = json.Deserialize<Envelope>(System.Text.Encoding.UTF8.GetString(manifest));
        if (signed == null || signed.payload == null || signed.signature == null)
            throw new InvalidDataException("El manifiesto está incompleto.");
        // FormatException from malformed Base64 propagates to the caller.
        byte[] payload = Convert.FromBase64String(signed.payload);
        byte[] signature = Convert.FromBase64String(signed.signature);
        using (X509Certificate2 embedded = new X509Certificate2(Convert.FromBase64String(certificate)))
        using (RSA key = embedded.GetRSAPublicKey())
        {
            // The signature covers the raw payload bytes and is checked before the payload is
            // parsed. Only RSA keys of 2048 bits or more with PKCS#1 v1.5 over SHA-256 pass.
            if (key == null || key.KeySize < 2048 || !key.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new InvalidDataException("La firma del manifiesto no es válida.");
        }
        Release release = json.Deserialize<Release>(System.Text.Encoding.UTF8.GetString(payload));
        if (release == null || release.schema_version != 1 || release.channel != channel || string.IsNullOrEmpty(release.runtime))
            throw new InvalidDataException("El manifiesto corresponde a otro canal o formato.");
        ParseVersion(release.version);
        // All four artifacts must be well-formed even when only the packs or only the installer
        // will be downloaded.
        ValidateArtifact(release.pack);
        ValidateArtifact(release.kdt);
        ValidateArtifact(release.ed19);
        ValidateArtifact(release.installer);
        return release;
    }

    public async Task<string[]> DownloadPacks(Release release, IProgress<int> progress, CancellationToken cancellation)
    {
        List<string> changed = new List<string>();
        for (int i = 0; i < PackNames.Length; i++)
        {
            string name = PackNames[i];
            string path = LocalPack(name);
            Artifact expected = i == 0 ? release.pack : i == 1 ? release.kdt : release.ed19;
            // Packs whose size and hash already match are skipped. The token only stops the
            // hashing task from starting, not a hash in progress.
            bool alreadyCurrent = await Task.Run(() => Matches(path, expected), cancellation);
            if (alreadyCurrent)
                continue;
            // The remote file name is lower-cased while the local name keeps its case. Data lands
            // in a ".download" sidecar, so the live pack stays untouched until Activate.
            await Download(release.version, name.ToLowerInvariant(), expected, path + ".download", progress, cancellation);
            changed.Add(name);
        }
        return changed.ToArray();
    }

    public Task DownloadInstaller(Release release, string destination, IProgress<int> progress, CancellationToken cancellation)
    {
        return Download(release.version, "silent_fall_setup.exe", release.installer, destination, progress, cancellation);
    }

    public void Activate(Release release, string[] changed)
    {
        // With nothing downloaded, the version is committed directly and no swap or pending state
        // is needed.
        if (changed.Length == 0)
        {
            state.current = release.version;
            state.rejected = null;
            SaveState();
            return;
        }
        // Removing the marker first keeps a stale one from being read as success for this swap.
        File.Delete(ReadyPath);
        List<string> added = new List<string>();
        foreach (string name in PackNames)
        {
            // Packs absent on disk are recorded as new so a rollback deletes them instead of
            // looking for a ".previous" copy.
            if (Array.IndexOf(changed, name) >= 0 && !File.Exists(LocalPack(name)))
                added.Add(name);
        }
        state.pending = release.version;
        state.pendingPacks = changed;
        state.newPacks = added.ToArray();
        // State is saved before any file moves, so a crash mid-swap still leaves a pending record
        // for Recover to roll back.
        SaveState();
        foreach (string name in PackNames)
        {
            if (Array.IndexOf(changed, name) < 0)
                continue;
            string path = LocalPack(name);
            if (IsNewPack(name))
                File.Move(path + ".download", path);
            else
                File.Replace(path + ".download", path, path + ".previous");
        }
    }

    public void Complete(bool ready, bool launchFailed = true)
    {
        if (!HasPending)
            return;
        if (ready)
        {
            state.current = state.pending;
            state.rejected = null;
        }
        else
        {
            bool rolledBack = false;
            // Falls back to the first pack when pendingPacks is missing, such as in a state file
            // that lacks the field.
            string[] changed = state.pendingPacks ?? new string[] { PackNames[0] };
            foreach (string name in PackNames)
            {
                if (Array.IndexOf(changed, name) < 0)
                    continue;
                string path = LocalPack(name);
                if (File.Exists(path + ".previous"))
                {
                    // A null backup name means the failed pack is discarded, not kept.
                    File.Replace(path + ".previous", path, null);
                    rolledBack = true;
                }
                else if (IsNewPack(name) && File.Exists(path))
                {
                    File.Delete(path);
                    rolledBack = true;
                }
            }
            // A failed launch always rejects the version. Otherwise it is rejected only if files
            // were actually rolled back.
            if (launchFailed || rolledBack)
                state.rejected = state.pending;
        }
        state.pending = null;
        state.pendingPacks = null;
        state.newPacks = null;
        SaveState();
        // Pending fields are cleared and saved before staging files are deleted.
        CleanStaging();
    }

    private string LocalPack(string name) { return Path.Combine(gameDirectory, name); }

    private bool IsNewPack(string name)
    {
        return state.newPacks != null && Array.IndexOf(state.newPacks, name) >= 0;
    }

    private void CleanStaging()
    {
        foreach (string name in PackNames)
        {
            string path = LocalPack(name);
            File.Delete(path + ".previous");
            File.Delete(path + ".download");
        }
        File.Delete(ReadyPath);
    }

    private static bool Matches(string path, Artifact expected)
    {
        // The size check runs first so a file of the wrong length is never hashed.
        if (!File.Exists(path) || new FileInfo(path).Length != expected.size)
            return false;
        using (FileStream input = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
            return HashMatches(sha.ComputeHash(input), expected);
    }

    private static bool HashMatches(byte[] actual, Artifact expected)
    {
        // BitConverter yields upper-case hex; the case-insensitive comparison also accepts
        // lower-case hashes from the manifest.
        string hex = BitConverter.ToString(actual).Replace("-", "");
        return string.Equals(hex, expected.sha256, StringComparison.OrdinalIgnoreCase);
    }

    private async Task Download(string version, string name, Artifact expected, string destination, IProgress<int> progress, CancellationToken cancellation)
    {
        using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
        {
            // Each file gets its own 10-minute limit.
            deadline.CancelAfter(TimeSpan.FromMinutes(10));
            try
            {
                // Uri resolution replaces the last path segment of channelUrl unless that URL ends
                // with "/".
                Uri address = new Uri(channelUrl, version + "/" + name);
                using (HttpResponseMessage response = await http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, deadline.Token))
                using (CancellationTokenRegistration registration = deadline.Token.Register(response.Dispose))
                {
                    response.EnsureSuccessStatusCode();
                    using (Stream input = await response.Content.ReadAsStreamAsync())
                    using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, ManifestLimit, true))
                    using (SHA256 digest = SHA256.Create())
                    using (CryptoStream hashing = new CryptoStream(output, digest, CryptoStreamMode.Write))
                    {
                        // Using the declared size as the limit aborts an oversized body early. A
                        // short body is caught by the byte-count check below.
                        long bytes = await CopyLimited(input, hashing, expected.size, progress, deadline.Token);
                        // FlushFinalBlock completes the hash so digest.Hash is readable.
                        // Flush(true) pushes the bytes to disk before the file is trusted.
                        hashing.FlushFinalBlock();
                        output.Flush(true);
                        if (bytes != expected.size || !HashMatches(digest.Hash, expected))
                            throw new InvalidDataException("El tamaño o el SHA-256 de la descarga es incorrecto.");
                    }
                }
            }
            catch
            {
                // Any failure, cancellation included, removes the partial file before rethrowing.
                File.Delete(destination);
                throw;
            }
        }
    }

    private static async Task<long> CopyLimited(Stream source, Stream output, long limit, IProgress<int> progress, CancellationToken cancellation)
    {
        byte[] buffer = new byte[64 * 1024];
        long total = 0;
        int lastPercent = -1;
        int read;
        // Throws as soon as the running total passes the limit, so at most one extra buffer is
        // read.
        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellation)) != 0)
        {
            total += read;
            if (total > limit)
                throw new InvalidDataException("La descarga supera el tamaño permitido.");
            await output.WriteAsync(buffer, 0, read, cancellation);
            if (progress != null)
            {
                // Percent is measured against the limit, so with 32 MiB read of a 128 MiB limit it
                // reports 25. It reports only when the value changes.
                int percent = (int)(total * 100 / limit);
                if (percent != lastPercent)
                    progress.Report(percent);
                lastPercent = percent;
            }
        }
        return total;
    }

    private void SaveState()
    {
        // The state is written to a temporary file, flushed to disk and then swapped in, so a
        // crash leaves either the old or the new state file.
        string temporary = statePath + ".tmp";
        using (FileStream stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            byte[] content = System.Text.Encoding.UTF8.GetBytes(json.Serialize(state));
            stream.Write(content, 0, content.Length);
            stream.Flush(true);
        }
        if (File.Exists(statePath))
            File.Replace(temporary, statePath, null);
        else
            File.Move(temporary, statePath);
    }

    private static DateTime ParseVersion(string value)
    {
        DateTime parsed;
        // "M" and "d" accept one or two digits. A null value fails the parse and also throws.
        if (!DateTime.TryParseExact(value, "yyyy.M.d", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            throw new InvalidDataException("La versión del juego no es válida.");
        return parsed;
    }

    private static void ValidateArtifact(Artifact artifact)
    {
        // Sizes must be 1 to ArtifactLimit bytes, and the hash must be exactly 64 characters.
        if (artifact == null || artifact.size < 1 || artifact.size > ArtifactLimit || artifact.sha256 == null || artifact.sha256.Length != 64)
            throw new InvalidDataException("El manifiesto contiene una descarga inválida.");
        foreach (char value in artifact.sha256)
        {
            if (!Uri.IsHexDigit(value))
                throw new InvalidDataException("El SHA-256 de la descarga no es válido.");
        }
    }

    public void Dispose()
    {
        // Only the HttpClient holds resources; the state lives in memory and on disk.
        http.Dispose();
    }
}
