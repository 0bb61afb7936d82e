/*
 * Help window that reads a UTF-8 text resource embedded in the assembly and splits it into titled
 * sections. It lists the titles on the left, and selecting one shows that section's heading and
 * body on the right. ParseSections builds the list once in the constructor, and the list box items
 * are added in the same order, so a selected index maps straight to a section.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace EppCsvConverter
{
    internal sealed class InstructionsForm : Form
    {
        /// <summary>
        /// Title and body pairs in document order; index i matches chapters.Items[i].
        /// </summary>
        private readonly List<KeyValuePair<string, string>> sections;
        private readonly ListBox chapters = new ListBox();
        private readonly Label heading = new Label();
        private readonly TextBox article = new TextBox();

        public InstructionsForm()
        {
            Text = "Instrukcje";
            ClientSize = new Size(920, 600);
            MinimumSize = new Size(670, 380);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            Font = new Font("Segoe UI", 10F);

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 2, RowCount = 2 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            Controls.Add(layout);

            chapters.Dock = DockStyle.Fill; chapters.IntegralHeight = false; chapters.HorizontalScrollbar = true;
            chapters.AccessibleName = "Rozdziały instrukcji"; chapters.Margin = new Padding(0, 0, 12, 0);
            layout.Controls.Add(chapters, 0, 0);

            var right = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.Controls.Add(right, 1, 0);

            heading.AutoSize = true; heading.Font = new Font("Segoe UI", 12F, FontStyle.Bold); heading.Margin = new Padding(0, 0, 0, 8);
            right.Controls.Add(heading, 0, 0);
            article.Dock = DockStyle.Fill; article.Multiline = true; article.ReadOnly = true; article.BackColor = SystemColors.Window;
            article.ScrollBars = ScrollBars.Vertical; article.AccessibleName = "Treść instrukcji"; article.Margin = new Padding(0);
            right.Controls.Add(article, 0, 1);

            var close = new Button { Text = "Zamknij", Size = new Size(96, 30), Anchor = AnchorStyles.Right, DialogResult = DialogResult.Cancel };
            layout.Controls.Add(close, 1, 1);
            CancelButton = close;

            using (Stream stream = typeof(InstructionsForm).Assembly.GetManifestResourceStream("Miladex.Instrukcja.txt"))
            {
                // A missing resource leaves the list empty. ParseSections always returns at least
                // one section, so an empty list can only arise here.
                if (stream == null) { sections = new List<KeyValuePair<string, string>>(); }
                else using (var reader = new StreamReader(stream, Encoding.UTF8)) sections = ParseSections(reader.ReadToEnd());
            }
            foreach (var item in sections) chapters.Items.Add(item.Key);
            chapters.SelectedIndexChanged += delegate
            {
                if (chapters.SelectedIndex < 0) return;
                var item = sections[chapters.SelectedIndex];
                heading.Text = item.Key;
                article.Text = item.Value;
                // Moves the caret to the start so each newly chosen section opens at its top
                // instead of keeping the previous scroll position.
                article.Select(0, 0);
                article.ScrollToCaret();
            };
            // The handler is attached before this assignment, so selecting index 0 fires it and
            // fills the right pane with the first section.
            if (chapters.Items.Count > 0) chapters.SelectedIndex = 0; else heading.Text = "Brak treści instrukcji w tej kompilacji.";
        }

        /// <summary>
        /// A heading is a non-blank line followed by a line of at least three dashes. A line of at
        /// least three equals signs under the very first line marks a document title, which is
        /// dropped. Text before the first heading is kept under a default title. Example: the lines
        /// Title, =====, Intro, Setup, -----, Do x give two sections: the default title with body
        /// Intro, then Setup with body Do x.
        /// </summary>
        private static List<KeyValuePair<string, string>> ParseSections(string text)
        {
            var result = new List<KeyValuePair<string, string>>();
            var lines = text.Replace("\r\n", "\n").Split('\n');
            string title = "Pierwsze kroki i ustawienia";
            var body = new List<string>();
            for (int i = 0; i < lines.Length; i++)
            {
                // This is checked only at the first line. The i++ plus the loop's own increment
                // skips both the title and its underline.
                if (i == 0 && lines.Length > 1 && Regex.IsMatch(lines[1], "^={3,}$")) { i++; continue; }
                if (i + 1 < lines.Length && !string.IsNullOrWhiteSpace(lines[i]) && Regex.IsMatch(lines[i + 1], "^-{3,}$"))
                {
                    // The section collected so far is closed before the new title starts. If the
                    // text opens with a heading, this adds the default-titled section with an
                    // empty body.
                    result.Add(new KeyValuePair<string, string>(title, string.Join("\r\n", body).Trim()));
                    title = lines[i].Trim(); body.Clear(); i++;
                }
                else body.Add(lines[i]);
            }
            result.Add(new KeyValuePair<string, string>(title, string.Join("\r\n", body).Trim()));
            return result;
        }
    }
}
