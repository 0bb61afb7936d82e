using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EppCsvConverter
{
    /// <summary>
    /// Shows both versions and the release notes, downloads the new build and checks its SHA-256.
    /// After OK, Stage holds the folder with the verified file.
    /// </summary>
    internal sealed class AppUpdateForm : Form
    {
        public string Stage { get; private set; }

        public AppUpdateForm(UpdateManifest manifest, Version current, Version latest, string applicationPath)
        {
            Text = "Aktualizacja";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 360);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            Font = new Font("Segoe UI", 9.5F); BackColor = Color.White;
            Controls.Add(new Label { Text = "Dostępna jest nowa wersja programu.", Font = new Font("Segoe UI Semibold", 12F), AutoSize = true, Location = new Point(20, 16) });
            Controls.Add(new Label { Text = "Zainstalowana wersja: " + AppUpdate.DisplayVersion(current) + "\r\nNowa wersja: " + AppUpdate.DisplayVersion(latest), AutoSize = true, Location = new Point(20, 52) });
            var notes = new TextBox { Text = manifest.ReleaseNotes ?? "", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Location = new Point(20, 98), Size = new Size(520, 170), BackColor = Color.White };
            Controls.Add(notes);
            var status = new Label { AutoSize = false, Location = new Point(20, 276), Size = new Size(520, 36) };
            Controls.Add(status);
            var install = new Button { Text = "Pobierz i zainstaluj", Location = new Point(290, 316), Size = new Size(150, 32) };
            var cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Location = new Point(448, 316), Size = new Size(92, 32) };
            Controls.AddRange(new Control[] { install, cancel });
            CancelButton = cancel;
            install.Click += async delegate
            {
                install.Enabled = false;
                status.ForeColor = Color.FromArgb(74, 85, 104); status.Text = "Pobieranie i sprawdzanie pliku...";
                try
                {
                    string stage = await Task.Run(() => DownloadStage(manifest, applicationPath));
                    // A download that ends after the window was closed leaves nothing behind.
                    if (IsDisposed || !Visible) { AppUpdate.CleanupStage(stage); return; }
                    Stage = stage;
                    DialogResult = DialogResult.OK;
                }
                catch (Exception ex) { if (IsDisposed) return; status.ForeColor = Color.FromArgb(180, 45, 45); status.Text = ex.Message; install.Enabled = true; }
            };
        }

        /// <summary>
        /// Saves DownloadUrl under the program's file name in a new stage folder and returns that
        /// folder; a file whose SHA-256 differs from the manifest is removed with its folder.
        /// </summary>
        internal static string DownloadStage(UpdateManifest manifest, string applicationPath)
        {
            Uri address;
            if (!Uri.TryCreate(manifest.DownloadUrl ?? "", UriKind.Absolute, out address)) throw new InvalidDataException("Manifest aktualizacji nie podaje adresu pobrania.");
            string stage = Path.Combine(Path.GetTempPath(), AppUpdate.StagePrefix + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            try
            {
                string file = Path.Combine(stage, Path.GetFileName(applicationPath));
                using (var client = new UpdateWebClient()) client.DownloadFile(address, file);
                string actual;
                using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(file)) actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                if (!actual.Equals((manifest.Sha256 ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Suma SHA-256 pobranego pliku nie zgadza się z manifestem. Aktualizacja została przerwana.");
                return stage;
            }
            catch { AppUpdate.CleanupStage(stage); throw; }
        }
    }
}
