/*
 * Dialog window that shows the text from ApiExchangeLog.ReadRecent in a read-only monospace box.
 * Its buttons reload that text, copy it to the clipboard and open the log folder in the shell.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace EppCsvConverter
{
    internal sealed class ApiLogsForm : Form
    {
        private readonly TextBox contents = new TextBox();

        public ApiLogsForm()
        {
            Text = "Logi API";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1060, 700); MinimumSize = new Size(760, 500);
            Font = new Font("Segoe UI", 9.5f); BackColor = Color.White;

            var info = new Label { Text = "Żądania i odpowiedzi API. Klucze dostępowe nie są zapisywane w logach.", AutoSize = true, Location = new Point(20, 18), ForeColor = Color.FromArgb(74, 85, 104) };
            Controls.Add(info);
            var refresh = new Button { Text = "Odśwież", Location = new Point(20, 47), Size = new Size(100, 32) };
            refresh.Click += delegate { LoadLogs(); }; Controls.Add(refresh);
            var copy = new Button { Text = "Kopiuj", Location = new Point(128, 47), Size = new Size(100, 32) };
            // Clipboard.SetText rejects an empty string, so copying is skipped when nothing is
            // loaded.
            copy.Click += delegate { if (contents.TextLength > 0) Clipboard.SetText(contents.Text); }; Controls.Add(copy);
            var folder = new Button { Text = "Otwórz folder", Location = new Point(236, 47), Size = new Size(125, 32) };
            // The folder is created first so the shell always gets an existing path, even before
            // any API call has been logged.
            folder.Click += delegate { Directory.CreateDirectory(ApiExchangeLog.LogDirectory); Process.Start(ApiExchangeLog.LogDirectory); };
            Controls.Add(folder);

            contents.Location = new Point(20, 91); contents.Size = new Size(1020, 588);
            contents.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            contents.Multiline = true; contents.ScrollBars = ScrollBars.Both; contents.WordWrap = false; contents.ReadOnly = true;
            contents.Font = new Font("Consolas", 9f);
            Controls.Add(contents);
            // Logs load once when the window is first shown and again on each Refresh click.
            Shown += delegate { LoadLogs(); };
        }

        private void LoadLogs()
        {
            contents.Text = ApiExchangeLog.ReadRecent();
            // ReadRecent puts the newest file last, so the caret moves to the end to bring the
            // latest entries into view.
            contents.SelectionStart = contents.TextLength;
            contents.ScrollToCaret();
        }
    }
}
