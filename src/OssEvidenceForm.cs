using System;
using System.Drawing;
using System.Windows.Forms;

namespace EppCsvConverter
{
    /// <summary>
    /// Edits the two OSS evidence entries. Evidence holds the result only after OK; input that
    /// OssEvidence.Validate rejects keeps the dialog open with its message.
    /// </summary>
    internal sealed class OssEvidenceForm : Form
    {
        private static readonly string[] Sources = { "Adres dostawy", "Pusty opis", "Stały tekst" };
        private readonly TextBox[] codes = { new TextBox(), new TextBox() };
        private readonly ComboBox[] sources = { new ComboBox(), new ComboBox() };
        private readonly TextBox[] texts = { new TextBox(), new TextBox() };
        public OssEvidence[] Evidence { get; private set; }

        public OssEvidenceForm(OssEvidence[] evidence)
        {
            Text = "Dowody OSS";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(620, 230);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            Font = new Font("Segoe UI", 9.5F); BackColor = Color.White;
            Controls.Add(new Label { Text = "Dowody miejsca konsumpcji wysyłane do wFirma (vat_moss_detail).", AutoSize = true, Location = new Point(20, 16) });
            Controls.Add(new Label { Text = "Kod", AutoSize = true, Location = new Point(20, 50) });
            Controls.Add(new Label { Text = "Opis dowodu", AutoSize = true, Location = new Point(110, 50) });
            Controls.Add(new Label { Text = "Stały tekst", AutoSize = true, Location = new Point(300, 50) });
            for (int i = 0; i < 2; i++)
            {
                OssEvidence entry = evidence != null && evidence.Length > i && evidence[i] != null ? evidence[i] : new OssEvidence("", i, "");
                int top = 74 + i * 40, index = i;
                codes[i].SetBounds(20, top, 75, 28); codes[i].Text = entry.Code;
                sources[i].SetBounds(110, top, 175, 28); sources[i].DropDownStyle = ComboBoxStyle.DropDownList; sources[i].Items.AddRange(Sources);
                sources[i].SelectedIndex = entry.Source >= 0 && entry.Source < Sources.Length ? entry.Source : 0;
                texts[i].SetBounds(300, top, 300, 28); texts[i].Text = entry.Text;
                // The text box is used only by source 2, the fixed text.
                sources[i].SelectedIndexChanged += delegate { texts[index].Enabled = sources[index].SelectedIndex == 2; };
                texts[i].Enabled = sources[i].SelectedIndex == 2;
                Controls.AddRange(new Control[] { codes[i], sources[i], texts[i] });
            }
            var cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Location = new Point(412, 182), Size = new Size(90, 32) };
            var save = new Button { Text = "Zapisz", Location = new Point(510, 182), Size = new Size(90, 32) };
            save.Click += delegate
            {
                var result = new OssEvidence[2];
                for (int i = 0; i < 2; i++) result[i] = new OssEvidence(codes[i].Text.Trim(), sources[i].SelectedIndex, sources[i].SelectedIndex == 2 ? texts[i].Text.Trim() : "");
                try { OssEvidence.Validate(result); }
                catch (InvalidOperationException ex) { MessageBox.Show(this, ex.Message, "Dowody OSS", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                Evidence = result;
                DialogResult = DialogResult.OK;
            };
            Controls.AddRange(new Control[] { cancel, save });
            AcceptButton = save; CancelButton = cancel;
        }
    }
}
