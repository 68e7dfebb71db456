/*
 * Lets a user check a signed release, install it into a new subfolder of a chosen base folder, and
 * start the game only when they ask. CheckAsync runs when the window is first shown and when the
 * check button is clicked, fetching the release on a worker thread. InstallAsync passes a snapshot
 * of the release, the base folder and the read-back choice to Engine.Install, then saves a
 * LocalRecord to installed.json through a temporary file. The busy flag and the shared
 * cancellation source keep the check and the install from overlapping, and closing the window
 * during either one cancels it. UsableLocal compares the saved record with the marker file in the
 * install folder before the game can be opened.
 */
using System;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PublicDownloader
{
    internal sealed class MainForm : Form
    {
        readonly Label releaseLabel = new Label(), status = new Label();
        readonly TextBox folder = new TextBox();
        readonly Button browse = new Button(), install = new Button(), cancel = new Button(), open = new Button(), check = new Button();
        readonly CheckBox verify = new CheckBox();
        readonly ProgressBar progress = new ProgressBar();
        /// <summary>
        /// Last release from Engine.FetchRelease; null until a check succeeds and reset to null
        /// when one fails, and the install button stays disabled while it is null.
        /// </summary>
        Release release;
        /// <summary>
        /// Record of the last finished installation, loaded at startup or set after an install;
        /// null when it is missing, too large or cannot be read.
        /// </summary>
        LocalRecord local;
        /// <summary>
        /// Created at the start of each check or install and disposed and cleared in its finally
        /// block, so it is only non-null while an operation runs.
        /// </summary>
        CancellationTokenSource cancellation;
        /// <summary>
        /// Stays null if building the path threw; InstallAsync then skips saving the record.
        /// </summary>
        string statePath;
        bool busy;
        /// <summary>
        /// Stopwatch timestamp of the last forwarded progress update, accessed through Interlocked
        /// because Report runs on the worker thread.
        /// </summary>
        long lastProgress;

        public MainForm()
        {
            Text = "MHF Brasil | Instalador de pacote verificado";
            ClientSize = new Size(740, 405);
            MinimumSize = new Size(650, 440);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.White;

            var title = new Label { Text = "Baixar e instalar o jogo", Font = new Font("Segoe UI", 19F, FontStyle.Bold), AutoSize = true, Location = new Point(24, 22) };
            Controls.Add(title);
            releaseLabel.SetBounds(24, 68, 690, 48);
            releaseLabel.Text = "Verificando versão assinada…";
            releaseLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            var folderLabel = new Label { Text = "Pasta base (cada instalação usa uma subpasta nova)", AutoSize = true, Location = new Point(24, 127) };
            folder.SetBounds(24, 154, 580, 28);
            folder.ReadOnly = true;
            // Default base folder falls back from F:\Games to the F:\ root to a Games folder in
            // the user profile, which may not exist; InstallAsync rejects a base folder that is
            // missing.
            folder.Text = Directory.Exists(@"F:\Games") ? @"F:\Games"
                : Directory.Exists(@"F:\") ? @"F:\"
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Games");
            folder.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            browse.Text = "Escolher…"; browse.SetBounds(616, 152, 100, 31);
            browse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The text box is read-only, so this dialog is the only way to change the base folder.
            browse.Click += delegate {
                using (var selector = new FolderBrowserDialog { Description = "Escolha uma pasta existente em disco local" })
                    if (selector.ShowDialog(this) == DialogResult.OK) folder.Text = selector.SelectedPath;
            };
            verify.Text = "Reler e verificar cada arquivo após gravar (mais lento)"; verify.Checked = true;
            verify.SetBounds(24, 195, 690, 28);
            progress.SetBounds(24, 239, 692, 19);
            progress.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            status.SetBounds(24, 269, 692, 53);
            status.Text = "O jogo só será aberto após clicar em Abrir jogo.";
            status.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            check.Text = "Verificar versão"; check.SetBounds(24, 342, 142, 36);
            check.Click += async delegate { await CheckAsync(); };
            install.Text = "Baixar e instalar"; install.SetBounds(178, 342, 155, 36); install.Enabled = false;
            install.Click += async delegate { await InstallAsync(); };
            cancel.Text = "Cancelar"; cancel.SetBounds(345, 342, 110, 36); cancel.Enabled = false;
            // Only signals the token; the running operation's finally block disposes the source
            // and resets the buttons.
            cancel.Click += delegate { if (cancellation != null) cancellation.Cancel(); };
            open.Text = "Abrir jogo"; open.SetBounds(566, 342, 150, 36); open.Enabled = false;
            open.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            open.Click += delegate { OpenGame(); };
            Controls.AddRange(new Control[] { releaseLabel, folderLabel, folder, browse, verify, progress, status, check, install, cancel, open });

            // The parent and the state folder itself are both checked with Engine.SafeDirectory
            // before the record is read; any exception leaves local null and the window still
            // works without a saved installation.
            try
            {
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PublicGameDownloader");
                statePath = Path.Combine(root, "installed.json");
                Engine.SafeDirectory(Path.GetDirectoryName(root));
                if (!Directory.Exists(root)) Directory.CreateDirectory(root);
                Engine.SafeDirectory(root);
                if (File.Exists(statePath))
                {
                    Engine.SafeFile(statePath);
                    // A file over 16384 bytes is not parsed, leaving local null.
                    if (new FileInfo(statePath).Length <= 16384) local = Engine.Parse<LocalRecord>(File.ReadAllBytes(statePath));
                }
                open.Enabled = UsableLocal();
            }
            catch { local = null; }

            Shown += async delegate { await CheckAsync(); };
            // Closing during an operation is refused and turned into a cancel request; once the
            // finally block clears busy, the user has to close the window again.
            FormClosing += delegate(object sender, FormClosingEventArgs e) {
                if (!busy) return;
                e.Cancel = true;
                cancellation.Cancel();
                status.Text = "Cancelando… aguarde o encerramento seguro e feche novamente.";
            };
        }

        /// <summary>
        /// Returns true only when the record holds a 64-character lowercase hex hash, a
        /// 1-to-64-character version starting with a letter or digit, and a destination; when there
        /// is no incomplete-install flag file; and when the marker file matches all three fields.
        /// Any exception counts as false.
        /// </summary>
        bool UsableLocal()
        {
            try
            {
                if (local == null || local.sha256 == null || !Regex.IsMatch(local.sha256, @"\A[0-9a-f]{64}\z") ||
                    local.version == null || !Regex.IsMatch(local.version, @"\A[A-Za-z0-9][A-Za-z0-9._-]{0,63}\z") ||
                    string.IsNullOrEmpty(local.destination)) return false;
                Engine.SafeDirectory(local.destination);
                if (File.Exists(Path.Combine(local.destination, ".instalacao-incompleta"))) return false;
                string markerPath = Path.Combine(local.destination, "instalacao-verificada.json");
                Engine.SafeFile(markerPath);
                if (new FileInfo(markerPath).Length > 16384) return false;
                LocalRecord marker = Engine.Parse<LocalRecord>(File.ReadAllBytes(markerPath));
                // A destination, version or hash in the marker that differs from the record means
                // the folder belongs to another installation, so it is treated as unusable.
                if (marker.destination != local.destination || marker.version != local.version || marker.sha256 != local.sha256) return false;
                // An exception while checking the game executable also ends in the catch and
                // returns false.
                Engine.SafeFile(Path.Combine(local.destination, Config.Root, "mhf.exe"));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Open is recomputed through UsableLocal on every call, so it follows the files currently
        /// on disk. The install label switches to the update text when a record exists and its
        /// version or hash differs from the fetched release.
        /// </summary>
        void SetBusy(bool value)
        {
            busy = value;
            browse.Enabled = !value; check.Enabled = !value; verify.Enabled = !value;
            install.Enabled = !value && release != null;
            cancel.Enabled = value;
            open.Enabled = !value && UsableLocal();
            if (release != null && local != null && (local.version != release.version || local.sha256 != release.archiveSha256))
                install.Text = "Instalar atualização";
            else install.Text = "Baixar e instalar";
        }

        async Task CheckAsync()
        {
            // Prevents overlap, for example a check clicked while an install started from another
            // click is still running.
            if (busy) return;
            cancellation = new CancellationTokenSource();
            SetBusy(true);
            try
            {
                releaseLabel.Text = "Consultando manifesto e assinatura RSA-SHA256…";
                // The fetch runs off the UI thread, and the await resumes on the UI thread so the
                // labels can be set afterwards.
                release = await Task.Run(delegate { return Engine.FetchRelease(cancellation.Token); });
                releaseLabel.Text = "Versão assinada: " + release.version + "  |  " + release.files + " arquivos\r\n" +
                    (local == null ? "Nenhuma instalação registrada." :
                    local.version == release.version && local.sha256 == release.archiveSha256
                        ? "A versão instalada corresponde ao manifesto."
                        : "Atualização de pacote disponível; a instalação anterior será preservada.");
                // The minimum space is twice the archive size plus 256 MiB, the same reserve that
                // Engine.Install requires for the package and its extracted copy. For example, a
                // 3,000,000,000-byte archive shows 3.00 GB for the package and 6.27 GB as the
                // minimum.
                status.Text = "Pacote: " + (release.archiveSize / 1000000000.0).ToString("N2") + " GB. Espaço mínimo: " +
                    ((release.archiveSize * 2 + 268435456L) / 1000000000.0).ToString("N2") + " GB. Sem autoatualização deste EXE.";
            }
            catch (Exception ex)
            {
                release = null;
                releaseLabel.Text = "Não foi possível validar a versão.";
                // The source is still available here because the finally block runs after this
                // catch.
                status.Text = cancellation.IsCancellationRequested ? "Consulta cancelada." : ex.Message;
            }
            finally { cancellation.Dispose(); cancellation = null; SetBusy(false); }
        }

        /// <summary>
        /// Called from the worker thread and throttled to roughly eight updates per second, except
        /// that an update with done equal to total is never throttled. With a Frequency of
        /// 10,000,000 ticks, calls within 1,250,000 ticks of the last update are dropped.
        /// </summary>
        void Report(string text, long done, long total)
        {
            long now = Stopwatch.GetTimestamp();
            if (done != total && now - Interlocked.Read(ref lastProgress) < Stopwatch.Frequency / 8) return;
            Interlocked.Exchange(ref lastProgress, now);
            // Calling BeginInvoke on a disposed form or one without a handle would throw on the
            // worker thread, so the update is dropped instead.
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(delegate {
                // Integer percentage capped at 100, for example 750 of 1000 gives 75; a zero total
                // shows 0.
                progress.Value = total > 0 ? (int)Math.Min(100, done * 100 / total) : 0;
                status.Text = text + "\r\n" + done.ToString("N0") + " / " + total.ToString("N0");
            }));
        }

        async Task InstallAsync()
        {
            if (busy || release == null) return;
            if (!Directory.Exists(folder.Text)) { MessageBox.Show(this, "Escolha uma pasta base existente.", "Pasta necessária"); return; }
            DialogResult confirm = MessageBox.Show(this, "Instalar " + release.version + " em uma NOVA subpasta de:\r\n" + folder.Text +
                "\r\n\r\nNenhuma instalação ou preferência existente será substituída. Continuar?", "Confirmar instalação",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return;
            // Captured on the UI thread so the worker delegate never reads controls or the release
            // field.
            string baseDir = folder.Text;
            bool readBack = verify.Checked;
            Release manifest = release;
            cancellation = new CancellationTokenSource(); SetBusy(true); progress.Value = 0;
            try
            {
                string destination = await Task.Run(delegate { return Engine.Install(manifest, baseDir, readBack, cancellation.Token, Report); });
                // Set before saving, so the open button works for this session even if writing the
                // record fails.
                local = new LocalRecord { version = manifest.version, destination = destination, sha256 = manifest.archiveSha256 };
                if (statePath != null)
                {
                    try
                    {
                        Engine.SafeDirectory(Path.GetDirectoryName(statePath));
                        if (File.Exists(statePath)) Engine.SafeFile(statePath);
                        // The record goes to a uniquely named temp file that is flushed to disk
                        // and then swapped in with File.Replace or File.Move, so an interrupted
                        // write leaves the previous installed.json in place.
                        string tempState = statePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        byte[] stateBytes = Engine.Json(local);
                        using (FileStream stateOut = new FileStream(tempState, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        { stateOut.Write(stateBytes, 0, stateBytes.Length); stateOut.Flush(true); }
                        if (File.Exists(statePath)) File.Replace(tempState, statePath, null); else File.Move(tempState, statePath);
                    } catch (Exception saveEx) { MessageBox.Show(this,
                        "Instalação concluída, mas não foi possível salvar o registro local: " + saveEx.Message); }
                }
                progress.Value = 100;
                status.Text = "Instalação concluída em " + destination + "\r\nClique em Abrir jogo quando desejar. O launcher nativo cuida dos patches do jogo.";
            }
            catch (Exception ex)
            {
                // On cancellation only the status text changes; any other error is shown both in
                // the status and in a warning dialog.
                status.Text = cancellation.IsCancellationRequested ? "Cancelado. Download parcial e eventual instalação incompleta preservados." : ex.Message;
                if (!cancellation.IsCancellationRequested) MessageBox.Show(this, ex.Message, "Instalação não concluída", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { cancellation.Dispose(); cancellation = null; SetBusy(false); }
        }

        void OpenGame()
        {
            // Checked again because the files may have changed since the button was enabled.
            if (!UsableLocal()) { MessageBox.Show(this, "Instalação registrada ausente ou incompleta."); open.Enabled = false; return; }
            try
            {
                string gameDir = Path.Combine(local.destination, Config.Root);
                string game = Path.Combine(gameDir, "mhf.exe");
                Engine.SafeDirectory(gameDir); Engine.SafeFile(game);
                // UseShellExecute false starts the executable directly, with the game folder as
                // its working directory.
                Process.Start(new ProcessStartInfo(game) { WorkingDirectory = gameDir, UseShellExecute = false });
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Não foi possível abrir o jogo"); }
        }
    }
}
