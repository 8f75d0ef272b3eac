/*
 * Runs a small window that checks a release feed, brings the game install up to date through
 * UpdateEngine and then starts the game. When the window is shown, Run checks that the same
 * executable isn't already running, that the install files exist and whether the game directory is
 * writable, recovers any pending update, and calls CheckForUpdate. CheckForUpdate either starts
 * the installed copy, hands off to a downloaded installer, or activates downloaded packs and lets
 * TryUpdatedGame keep them only if a probe launch writes the ready file. The Cancel button, the
 * close handler and every awaited download share one cancellation source, and the finished flag
 * keeps the window open until Run's finally block sets it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Launcher;

internal sealed class LauncherWindow : Form {
    private const string Feed = "https://files.game-vendor.example/silentfall/";

    private readonly StatusLabel status = new StatusLabel();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly Button cancel = new Button();
    /// <summary>
    /// Cancelling this aborts whichever check or download is awaiting its token, and Run then
    /// closes the window without an error box.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
    private readonly string gameDirectory;
    private readonly string logPath;
    /// <summary>
    /// Set only in Run's finally block; until then FormClosing refuses every close.
    /// </summary>
    private bool finished;

    public LauncherWindow() {
        gameDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game");
        logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.log");
        Text = "Silent Fall";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new System.Drawing.Size(500, 145);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        AutoScaleMode = AutoScaleMode.Font;
        status.SetBounds(16, 16, 468, 45);
        progress.SetBounds(16, 64, 468, 18);
        progress.AccessibleName = "Progreso de descarga";
        cancel.SetBounds(16, 96, 190, 30);
        cancel.Text = "Cancelar";
        cancel.Click += (sender, args) => cancellation.Cancel();
        Controls.AddRange(new Control[] { status, progress, cancel });
        // Run catches every exception itself, so this async handler has nothing to surface, and
        // message boxes get a visible owner window.
        Shown += async (sender, args) => { await Run(); };
        // A close during the run turns into a cancel request; once cancel is disabled (game
        // started or update committed) the close is simply refused until Run finishes.
        FormClosing += (sender, args) => { if (!finished) { args.Cancel = true; if (cancel.Enabled) cancellation.Cancel(); } };
    }

    private async Task Run() {
        var game = Path.Combine(gameDirectory, "SilentFall.exe");
        Log("Launcher 2026.12.1 (runtime 4.7.2-r7, channel public) starting in " + AppDomain.CurrentDomain.BaseDirectory + ".");
        try {
            if (GameIsRunning(game)) throw new InvalidOperationException("Cierra la partida abierta antes de actualizar.");
            var feed = new Uri(Feed + "public/");
            using (var updater = new UpdateEngine(gameDirectory, "2026.12.1", "public", "MIIENzCCAp+gAwIBAgIUPJ+vDCO27AjOtB40G3YZ/mYbbnAwDQYJKoZIhvcNAQELBQAwKzEpMCcGA1UEAwwgU2lsZW50IEZhbGwgR29kb3QgVXBkYXRlIFNpZ25pbmcwHhcNMjYxMTIzMDIyNTI5WhcNMzYxMTIwMDIyNTI5WjArMSkwJwYDVQQDDCBTaWxlbnQgRmFsbCBHb2RvdCBVcGRhdGUgU2lnbmluZzCCAaIwDQYJKoZIhvcNAQEBBQADggGPADCCAYoCggGBAN0+utnSMtJJMZX9OmSFiw4fJHssZKm1LOyptQgECuoGscuP5wz+LnlYjNBwUTBPonUF3OTADKpWUOzwxlKMW98tEZI6H2w9yMqM9Pqnro4xlCfDfl8TwKsb/ZFA95pfq9qBzMFVPULfFXgjbveKJhn6HA1lX0YONI2W3BDLDkPcma45CfHCUzyYxV0wTt5QMFb92Ccxex0tWQCbPJnQFhl2nDgI6BKmJ/zzGTutDCFEGkNnfw/v+WEFo/jy1rCA80add+O7IBhuLZEheTNQMgfAtRVwIIhlihW2us4J9fNQMgoNQOLA1ztZo9JQY32z9Kdpk+DVW+vQaNXsbwFaI2OYKw0jS/KtN4jHw4u8AI8apO2Jxj7NuA6JLalkvsMPc1V+W3LJKkmLPpSm29ElBe7wXFwOZCpQev3PsLD0iMPhXE6mWHYJOBA8WYVirDxkAPbgCHb4QNqBH5EO7wjoiopVxmWktKn0i+RBvAmUVeiB9ByIbZwJulwwwEYo3tbGgwIDAQABo1MwUTAdBgNVHQ4EFgQUD+Q/B4RQvGUysRrzJMDT9Pw2FgQwHwYDVR0jBBgwFoAUD+Q/B4RQvGUysRrzJMDT9Pw2FgQwDwYDVR0TAQH/BAUwAwEB/zANBgkqhkiG9w0BAQsFAAOCAYEA27gUcx11TH9b8p0C/NP/n2sY9hNFu3h4u1X/3ikR2h+AdV7lwYXHlCuXqqm0DbCwmTgfX0msdgeakpnjy+VB55kEBo2I5henzJXRC6adLBgbJX/w42QWSFG0s0Ow0USlE1IKvqaE97mp2HeKPJx4q9HlUjDR8bUOZ3eKjUieUI9JHn2guXom65yNHhXkUv75NsX/T5uzt8vIG1MIC8ZYVigQeXmyn6lvp/C8tq7hs79J35MlRWAAaDJoW/121EqHFA9VBvFnpRkT6eLvGo/w0OPCEN5qkZyhSC4dgTpkWS9F0Sclr22mJ+SVAxEQz277GUdyHP43LvUavpGajtzst5hIvL7Uuxu6cwMvJgY43ddpV6XM0LNbl/lLgRFMyr4+qFRBtlW4Ill0Uc4VFwDcdizu3x1vugp0UPiTVD94NmRF1kl8Im5Lj03Xf0SA0zixo+PVkNDN2khHvBNqQ+Zfy3fc87bR6PmpII+DORkb8gCBiVrxkzF9Fv+MaG8tOsjv", feed, null)) {
                // Both the executable and the updater's pack file must exist; otherwise the run
                // stops with a reinstall message instead of trying to update.
                if (!File.Exists(game) || !File.Exists(updater.PackPath)) throw new FileNotFoundException("Faltan archivos de Silent Fall. Vuelve a instalar el juego.");
                bool writable = CanWriteGameDirectory();
                // Recover needs to write to the directory, so a read-only install with a pending
                // update stops here; without one it continues and any release goes down the
                // installer path.
                if (!writable && updater.HasPending) throw new IOException("Silent Fall necesita acceso de escritura para recuperar la instalación. Reinstálalo en tu carpeta de usuario.");
                if (writable) updater.Recover();
                await CheckForUpdate(updater, game, writable);
            }
        } catch (Exception error) {
            Log("Update aborted: " + Describe(error));
            // Only a cancellation requested through the shared source ends silently; every other
            // failure, including an OperationCanceledException without such a request, is shown to
            // the user.
            if (!(error is OperationCanceledException && cancellation.IsCancellationRequested)) MessageBox.Show(this, error.Message, "Silent Fall", MessageBoxButtons.OK, MessageBoxIcon.Error);
        } finally {
            finished = true;
            // Close now goes through because finished is set.
            Close();
        }
    }

    private async Task CheckForUpdate(UpdateEngine updater, string game, bool writable) {
        Progress<int> progress = null;
        string[] packs = null;
        SetStatus("Buscando actualizaciones de Silent Fall.");
        Release release = null;
        bool offline = false;
        try {
            Log("Checking " + new Uri(new Uri(Feed + "public/"), "update.json") + " from installed version " + updater.CurrentVersion + ".");
            release = await updater.FindRelease(cancellation.Token);
        } catch (HttpRequestException error) {
            offline = true;
            Log("Update check failed: " + Describe(error));
        } catch (OperationCanceledException error) {
            offline = true;
            Log("Update check gave up after 8 seconds: " + Describe(error));
        }
        cancellation.Token.ThrowIfCancellationRequested();
        // A null release without offline means the feed offered nothing newer than the installed
        // version.
        if (release == null) {
            if (offline) {
                Log("Starting the installed copy in offline-only mode.");
                MessageBox.Show(this, "No se pudieron comprobar las actualizaciones de Silent Fall, así que se iniciará la versión instalada en modo sin conexión y no podrás jugar en línea.\n\nEl detalle está en " + logPath, "Silent Fall", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } else {
                Log("No newer release is published; starting " + updater.CurrentVersion + ".");
            }
            await Play(game, updater.CurrentVersion, offline);
            return;
        }
        Log("Release " + release.version + " (runtime " + release.runtime + ") found.");
        try {
            // Created on the UI thread, so reports arrive on that thread; values are set straight
            // into the bar's default 0 to 100 range.
            progress = new Progress<int>(percent => this.progress.Value = percent);
            // A read-only install can't take packs, so it always gets the full installer, as does
            // a release for which RequiresInstaller returns true.
            if (!writable || updater.RequiresInstaller(release, "4.7.2-r7")) {
                SetStatus("Descargando el instalador obligatorio de Silent Fall " + release.version + ".");
                // The "N" format gives 32 hex digits with no dashes, so each download gets its own
                // temp file name.
                var installerPath = Path.Combine(Path.GetTempPath(), "silentfall-" + Guid.NewGuid().ToString("N") + ".exe");
                await updater.DownloadInstaller(release, installerPath, progress, cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                // The process handle is disposed at once and not awaited; returning lets Run close
                // the launcher while the installer runs.
                using (var installer = Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true })) {}
                return;
            }
            SetStatus("Descargando Silent Fall " + release.version + ".");
            packs = await updater.DownloadPacks(release, progress, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            updater.Activate(release, packs);
            Log("Downloaded " + packs.Length + " pack(s) for " + release.version + ".");
        } catch {
            if (writable) updater.Recover();
            throw;
        }
        cancel.Enabled = false;
        // After Activate a pending update is launched as a probe first; otherwise the current
        // version starts normally.
        if (updater.HasPending) await TryUpdatedGame(updater, game, release.version);
        else await Play(game, updater.CurrentVersion);
    }

    private async Task TryUpdatedGame(UpdateEngine updater, string game, string version) {
        SetStatus("Comprobando el inicio de la versión nueva.");
        Process process = null;
        try {
            process = StartGame(game, version, true);
        } catch (System.ComponentModel.Win32Exception) {}
        if (process != null) using (process) {
            // Polls every 200 ms until the game exits, the ready file appears, or 90 seconds pass.
            var deadline = Stopwatch.StartNew();
            while (!process.HasExited && !File.Exists(updater.ReadyPath) && deadline.Elapsed < TimeSpan.FromSeconds(90)) await Task.Delay(200);
            // Only the ready file decides success; the update is completed with true and the
            // launcher hides until the game exits.
            if (File.Exists(updater.ReadyPath)) {
                updater.Complete(true, true);
                Hide();
                await WaitForExit(process);
                return;
            }
            // A probe that is still running without having written the ready file is killed and
            // awaited before the files are restored.
            if (!process.HasExited) {
                process.Kill();
                await WaitForExit(process);
            }
        }
        // Reached when the start failed, the game exited, or the 90 seconds ran out without the
        // ready file; completes with false, then reports the failure to Run.
        updater.Complete(false, true);
        throw new IOException("La actualización no pudo arrancar. Se restauraron los archivos anteriores. Abre el launcher de nuevo para descargar el instalador.");
    }

    private async Task Play(string game, string version, bool offline = false) {
        // Disabled before the start so a close can no longer cancel anything; the launcher hides
        // and stays alive until the game exits.
        cancel.Enabled = false;
        using (var process = StartGame(game, version, false, offline)) {
            Hide();
            await WaitForExit(process);
        }
    }

    private void Log(string message) {
        // Timestamps are local time; write failures are swallowed so logging can never break the
        // update flow.
        try { File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine, System.Text.Encoding.UTF8); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static string Describe(Exception error) {
        var messages = new System.Text.StringBuilder();
        // Walks the InnerException chain; an HttpRequestException wrapping a WebException yields
        // "HttpRequestException: a <- WebException: b".
        for (var current = error; current != null; current = current.InnerException) {
            if (messages.Length > 0) messages.Append(" <- ");
            messages.Append(current.GetType().Name).Append(": ").Append(current.Message);
        }
        return messages.ToString();
    }

    private bool CanWriteGameDirectory() {
        // A random name with CreateNew avoids clashing with an existing file, and DeleteOnClose
        // removes the probe file once the stream closes.
        var path = Path.Combine(gameDirectory, ".write-" + Guid.NewGuid().ToString("N"));
        try {
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) stream.WriteByte(0);
            return true;
        } catch (UnauthorizedAccessException) {
            return false;
        } catch (IOException) {
            return false;
        }
    }

    private Process StartGame(string game, string version, bool probe, bool offline = false) {
        Log("Starting " + game + " as version \"" + (offline ? "" : version) + "\"" + (offline ? " with --offline-only" : "") + (probe ? " for the launch probe" : "") + ".");
        var startInfo = new ProcessStartInfo(game) { WorkingDirectory = gameDirectory, UseShellExecute = false };
        // Offline runs pass an empty version and the --offline-only argument.
        startInfo.EnvironmentVariables["SILENTFALL_CLIENT_VERSION"] = offline ? "" : version;
        if (offline) startInfo.Arguments = "-- --offline-only";
        // The child inherits the launcher's environment, so the probe variable is removed
        // explicitly for normal starts.
        if (probe) startInfo.EnvironmentVariables["SILENTFALL_UPDATE_PROBE"] = "1";
        else startInfo.EnvironmentVariables.Remove("SILENTFALL_UPDATE_PROBE");
        return Process.Start(startInfo);
    }

    private static bool GameIsRunning(string path) {
        // A name match alone isn't enough; the process must also run from this exact path,
        // compared case-insensitively, and processes whose module can't be read are skipped.
        foreach (var process in Process.GetProcessesByName("SilentFall")) {
            using (process) {
                try {
                    if (!process.HasExited && string.Equals(process.MainModule.FileName, path, StringComparison.OrdinalIgnoreCase)) return true;
                } catch (System.ComponentModel.Win32Exception) {} catch (InvalidOperationException) {}
            }
        }
        return false;
    }

    private static async Task WaitForExit(Process process) {
        while (!process.HasExited) await Task.Delay(500);
    }

    private void SetStatus(string message) { status.Announce(message); }

    private sealed class StatusLabel : Label {
        internal void Announce(string message) {
            Text = message;
            AccessibleName = message;
            // Raising NameChange lets screen readers announce each new status message.
            AccessibilityNotifyClients(AccessibleEvents.NameChange, -1);
        }
    }
}
