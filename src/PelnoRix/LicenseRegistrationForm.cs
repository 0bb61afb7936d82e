/*
 * Builds a fixed-size dialog that collects a company name and NIP for a license request. The
 * constructor adds an info label, two labelled text boxes through Field, and submit and cancel
 * buttons. Callers read Nip and RegisteredCompanyName after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace PelnoRix
{
    internal sealed class LicenseRegistrationForm : System.Windows.Forms.Form
    {
        public string Nip
        {
            // The NIP is computed on each read by passing the raw text through
            // ConverterLicense.NormalizeNip, so callers get that method's form of what was typed.
            get { return ConverterLicense.NormalizeNip(nip.Text); }
        }

        public string RegisteredCompanyName
        {
            // Only leading and trailing whitespace is removed, so an empty box yields an empty
            // string.
            get { return name.Text.Trim(); }
        }

        private readonly System.Windows.Forms.TextBox nip = new System.Windows.Forms.TextBox();
        private readonly System.Windows.Forms.TextBox name = new System.Windows.Forms.TextBox();

        public LicenseRegistrationForm(string currentNip, string currentName, bool retry)
        {
            this.Text = "Zgłoszenie licencji Miladex";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.ClientSize = new System.Drawing.Size(490, 184);
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            System.Windows.Forms.Label info = new System.Windows.Forms.Label();
            info.Text = "Podaj dane firmy, do której przypiszemy licencję.";
            info.Left = 18;
            info.Top = 18;
            info.Width = 448;
            this.Controls.Add(info);

            Field("Nazwa firmy", name, currentName, 55);
            Field("NIP firmy", nip, currentNip, 92);
            // On a retry both boxes keep their prefilled values and become read-only, so the user
            // can only submit or cancel.
            name.ReadOnly = nip.ReadOnly = retry;

            System.Windows.Forms.Button submit = new System.Windows.Forms.Button();
            submit.Text = "Zgłoś licencję";
            submit.Left = 218;
            submit.Top = 135;
            submit.Width = 120;
            // With a DialogResult set, clicking the button closes the dialog with that result, so
            // no Click handler is needed.
            submit.DialogResult = System.Windows.Forms.DialogResult.OK;

            System.Windows.Forms.Button cancel = new System.Windows.Forms.Button();
            cancel.Text = "Anuluj";
            cancel.Left = 350;
            cancel.Top = 135;
            cancel.Width = 120;
            cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;

            this.Controls.AddRange(new System.Windows.Forms.Control[] { submit, cancel });
            this.AcceptButton = submit;
            this.CancelButton = cancel;
        }

        /// <summary>
        /// Puts the label at x=18 and the box at x=218 on one row. For example, y=55 puts the label
        /// top at 59, four pixels lower than the box. Each input is capped at 100 characters.
        /// </summary>
        private void Field(string title, System.Windows.Forms.TextBox input, string value, int y)
        {
            System.Windows.Forms.Label label = new System.Windows.Forms.Label();
            label.Text = title;
            label.Left = 18;
            label.Top = y + 4;
            label.Width = 190;
            this.Controls.Add(label);
            input.SetBounds(218, y, 252, 25);
            input.Text = value;
            input.MaxLength = 100;
            this.Controls.Add(input);
        }
    }
}
