/*
 * The main window of a converter that reads sales documents from an EDI++ file, a VTR report, a
 * marketplace CSV export or the Fakturownia API, shows them in grids for checking and selection,
 * and then writes the selected ones to CSV or EDI++ files or sends them to wFirma. Each load runs
 * the same chain: the loader fills one of loaded, loadedVtr or loadedFakturownia,
 * UpdateImportClientInfo matches a wFirma client by NIP, ApplyTaxRulesAndValidation applies VAT
 * rules, PopulateGrid rebuilds the rows and UpdateSelectionInfo sets the counters and buttons.
 * Each grid row keeps its record in Tag, and the checkboxes write straight into each record's
 * Selected flag, so exports and sends read the records, not the cells. When OssEdition.Enabled is
 * set, the window drops file input and CSV export, downloads only from the API and sends through
 * OAuth.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace EppCsvConverter
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Status text in this color counts as a success message: the status handlers below restart
        /// statusTimer for it, and the tick clears the text only if the color is still this one.
        /// </summary>
        private static readonly Color SuccessColor = Color.FromArgb(19, 120, 75);
        // KONWERTER_UPDATE_URL overrides the manifest address.
        private static string UpdateManifestUrl { get { return Environment.GetEnvironmentVariable("KONWERTER_UPDATE_URL") ?? "https://updates.example/app_konwerter/oss/manifest.json"; } }
        private readonly TextBox inputPath = new TextBox();
        private readonly TextBox outputPath = new TextBox();
        private readonly TextBox searchBox = new TextBox();
        private readonly ComboBox inputTypeBox = new ComboBox();
        private readonly Label inputLabel;
        private readonly Button browseInput;
        private readonly Button loadButton;
        private readonly ComboBox companyBox = new ComboBox();
        private readonly Panel apiPanel = new Panel();
        private readonly ComboBox apiPeriodBox = new ComboBox();
        /// <summary>
        /// A dropdown of checkable items; PopulateFakturowniaGrid keeps only invoices whose
        /// DisplayType is among its CheckedValues.
        /// </summary>
        private readonly CheckedDropDown apiTypeFilterBox = new CheckedDropDown();
        private readonly ComboBox apiCountryFilterBox = new ComboBox();
        private readonly ComboBox apiVatFilterBox = new ComboBox();
        private readonly DateTimePicker apiDateFrom = new DateTimePicker();
        private readonly DateTimePicker apiDateTo = new DateTimePicker();
        private readonly DataGridView invoiceGrid = new DataGridView();
        private readonly TabControl eppTabs = new TabControl();
        private readonly DataGridView eppInvoicesGrid = new DataGridView();
        private readonly DataGridView eppCorrectionsGrid = new DataGridView();
        private readonly DataGridView eppReceiptsGrid = new DataGridView();
        private readonly DataGridView eppWarehouseGrid = new DataGridView();
        private readonly DataGridView eppOtherGrid = new DataGridView();
        private readonly TabControl vtrTabs = new TabControl();
        private readonly DataGridView vtrSalesGrid = new DataGridView();
        private readonly DataGridView vtrReturnsGrid = new DataGridView();
        private readonly DataGridView vtrTransfersGrid = new DataGridView();
        private readonly Label status = new Label();
        private readonly Label selectionInfo = new Label();
        private readonly Label importClientInfo = new Label();
        private readonly Button exportButton = new Button();
        private readonly Button apiButton = new Button();
        private readonly ToolStripMenuItem eppExportItem = new ToolStripMenuItem("Eksport EPP");
        private readonly ToolTip toolTip = new ToolTip();
        private readonly CheckBox includeTypeInNumber = new CheckBox();
        private readonly Panel localFilterPanel = new Panel();
        private readonly Label localTypeFilterLabel = new Label();
        /// <summary>
        /// One dropdown with two roles. For EDI++ it lists document types. For Allegro it lists
        /// seller statuses. PopulateGrid reads its CheckedValues in both cases.
        /// </summary>
        private readonly CheckedDropDown localTypeFilterBox = new CheckedDropDown();
        private readonly Label marketplaceGroupingLabel = new Label();
        private readonly ComboBox marketplaceGroupingBox = new ComboBox();
        /// <summary>
        /// When checked, marketplace order numbers are shown and exported as invoice numbers;
        /// SendSelectedToWfirma refuses marketplace data unless it is set.
        /// </summary>
        private readonly CheckBox marketplaceOrderAsInvoice = new CheckBox();
        private readonly ComboBox allegroNipFilterBox = new ComboBox();
        private Label allegroNipFilterLabel;
        /// <summary>
        /// At most one of the three sources is meant to hold data at a time. OnInputTypeChanged
        /// clears all three, and LoadFakturownia clears the other two. Readers test
        /// loadedFakturownia first, then loadedVtr, then loaded, so the first non-null one decides
        /// what is shown.
        /// </summary>
        private LoadedEpp loaded;
        private LoadedVtr loadedVtr;
        private LoadedFakturownia loadedFakturownia;
        private readonly List<FakturowniaCompany> companies = new List<FakturowniaCompany>();
        private readonly List<WfirmaCompanyRecord> wfirmaCompanies = new List<WfirmaCompanyRecord>();
        private readonly Timer statusTimer = new Timer();
        /// <summary>
        /// Set while rows are rebuilt or checkboxes are written in bulk, so GridCellValueChanged
        /// ignores those cell changes instead of treating them as user clicks.
        /// </summary>
        private bool suppressGridEvents;
        /// <summary>
        /// Date layout and separator used by every EppConverter.FormatDate call in the grids and
        /// CSV exports; they are loaded from and saved to the settings file.
        /// </summary>
        private string dateOrder = "DMY";
        private string dateSeparator = ".";
        private string userNip = "";
        private string wfirmaAppKey = "";
        private string wfirmaAccessKey = "";
        private string wfirmaSecretKey = "";
        private string wfirmaAccountId = "";
        /// <summary>
        /// Caches a successful VerifyWfirmaConnection. EnsureWfirmaConnectionVerified skips the
        /// online check while it is true. OpenSettings recomputes it whenever the account fields
        /// change.
        /// </summary>
        private bool wfirmaConnectionVerified;
        private readonly PelnoRix.ConverterLicense license = new PelnoRix.ConverterLicense();
        /// <summary>
        /// Passed to VatValidationEngine and the wFirma batch builder. It is stored in the settings
        /// as EXPORT0 when true and DOMESTIC23 when false.
        /// </summary>
        private bool nonEuAsExport = true;
        /// <summary>
        /// Default evidence entries until LoadOssEvidence or the evidence dialog replaces them;
        /// only the text of an entry whose Source is 2 is ever persisted.
        /// </summary>
        private OssEvidence[] ossEvidence = new[]{new OssEvidence("A", 0, ""), new OssEvidence("F", 1, "")};
        /// <summary>
        /// Set only when UpdateImportClientInfo finds exactly one client; validation, batch
        /// preparation and the EDI++ export all read it, and sending refuses to start while it is
        /// null.
        /// </summary>
        private WfirmaCompanyRecord matchedWfirmaCompany;
        /// <summary>
        /// Marketplace group records are built again on every PopulateGrid, so their checkbox state
        /// is kept here under the group's SourceId. Without this, each rebuild would reset the
        /// checkbox to its default of checked.
        /// </summary>
        private readonly Dictionary<string, bool> marketplaceGroupSelection = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The wFirma send results for group records, keyed like marketplaceGroupSelection, so a
        /// rebuilt group still shows its send status and coloring.
        /// </summary>
        private readonly Dictionary<string, WfirmaApiDisplayResult> marketplaceApiResults = new Dictionary<string, WfirmaApiDisplayResult>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The records shown for marketplace sources, either single orders or grouped summaries.
        /// Selection counting, API sending and CSV export read this list instead of
        /// loaded.Invoices.
        /// </summary>
        private List<InvoiceRecord> marketplaceViewInvoices = new List<InvoiceRecord>();
        /// <summary>
        /// Guards against two overlapping manifest downloads; cleared in the completion handler or
        /// when starting the download throws.
        /// </summary>
        private bool updateCheckInProgress;
        private WebClient updateClient;
        /// <summary>
        /// Builds the whole layout in code. The order matters: settings are loaded before
        /// RefreshCompanyBox needs the company list, and ConfigureGrid and
        /// ConfigureLocalFilterPanel run before OnInputTypeChanged, which touches grid columns and
        /// allegroNipFilterLabel. Several controls share one rectangle. For example, inputPath and
        /// companyBox overlap, and so do the three grid hosts, so OnInputTypeChanged decides which
        /// one is visible.
        /// </summary>
        public MainForm(string initialPath)
        {
            Text = "FV OSS - Fakturownia-> wFirma";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1220, 850);
            MinimumSize = new Size(980, 740);
            Font = new Font("Segoe UI", 9.5F);
            BackColor = Color.FromArgb(246, 248, 251);
            // Drag and drop loads local files, so it is switched off in the edition that only
            // downloads from the API.
            AllowDrop = !OssEdition.Enabled;

            // Runs before any control reads companies, the wFirma keys or the date format. If it
            // fails, it keeps the field defaults.
            LoadUserSettings();
            // In this edition the app key is set in code, and LoadUserSettings skips the stored
            // WfirmaAppKey line, so this value is not overwritten. OAuth state and OSS evidence
            // are set up only here.
            if (OssEdition.Enabled) { wfirmaAppKey = "YOUR_WFIRMA_APP_KEY"; WfirmaOAuth.Current = new WfirmaOAuth(license); LoadOssEvidence(); }

            var menu = new MenuStrip { BackColor = Color.White };
            var settingsMenu = new ToolStripMenuItem("Ustawienia");
            var settings = new ToolStripMenuItem("Ustawienia aplikacji");
            var update = new ToolStripMenuItem("Sprawdź aktualizację");
            var wfirma = new ToolStripMenuItem("BR wFirma");
            var rates = new ToolStripMenuItem("Kursy NBP");
            var logs = new ToolStripMenuItem("Logi");
            var instructions = new ToolStripMenuItem("Instrukcje");
            var info = new ToolStripMenuItem("Info");
            var licenseMenu = new ToolStripMenuItem("Licencja");
            licenseMenu.DropDownItems.Add("Zgłoś licencję", null, delegate { RegisterLicense(); });
            licenseMenu.DropDownItems.Add("Odśwież licencję", null, delegate { RefreshLicense(true); });
            var help = new ToolStripMenuItem("Pomoc");
            settings.Click += delegate { OpenSettings(); };
            update.Click += delegate { CheckForUpdates(true); };
            wfirma.Click += delegate { OpenWfirmaBr(); };
            rates.Click += delegate { using (var form = new NbpRatesForm()) form.ShowDialog(this); };
            logs.Click += delegate { using (var form = new ApiLogsForm()) form.ShowDialog(this); };
            // Disabled until UpdateSelectionInfo finds a checked invoice row in the active grid.
            eppExportItem.Enabled = false; eppExportItem.Click += ExportEppClicked;
            instructions.Click += delegate { using (var form = new InstructionsForm()) form.ShowDialog(this); };
            info.Click += delegate { string author = OssEdition.Enabled ? "Autor: Example Software sp. z o.o.\r\nEmail: biuro@vendor.example" : "Autor: Sample Works sp. z o.o.\r\nemail: kontakt@sample.example"; ShowInformation("Info", "FV OSS - Fakturownia-> wFirma\r\n\r\nWersja: " + VersionLabel() + "\r\n" + license.Summary() + "\r\n\r\n" + author); };
            settingsMenu.DropDownItems.AddRange(new ToolStripMenuItem[] { wfirma, update, logs, settings });
            // Index 1 places the evidence entry directly after the BR wFirma item added above.
            if (OssEdition.Enabled) settingsMenu.DropDownItems.Insert(1, new ToolStripMenuItem("Dowody OSS", null, delegate { OpenOssEvidenceSettings(); }));
            help.DropDownItems.AddRange(new ToolStripMenuItem[] { instructions, licenseMenu, info });
            // The edition with file input gets the NBP rates and EDI++ export menus; the OSS
            // edition keeps only settings and help.
            menu.Items.AddRange(OssEdition.Enabled ? new ToolStripMenuItem[] { settingsMenu, help } : new ToolStripMenuItem[] { rates, eppExportItem, settingsMenu, help });
            MainMenuStrip = menu;
            Controls.Add(menu);

            var title = NewLabel("FV OSS - Fakturownia-> wFirma", 30, 42, true);
            title.Font = new Font("Segoe UI Semibold", 19F);
            Controls.Add(title);

            var subtitle = NewLabel(OssEdition.Enabled ? "Pobierz faktury OSS, sprawdź dane i zaznacz dokumenty do wysyłki." : "Wczytaj dane, sprawdź faktury i zaznacz dokumenty przeznaczone do eksportu.", 32, 81, false);
            subtitle.ForeColor = Color.FromArgb(74, 85, 104);
            Controls.Add(subtitle);

            var typeLabel = NewLabel("Rodzaj pliku", 32, 116, false);
            Controls.Add(typeLabel);
            inputTypeBox.DropDownStyle = ComboBoxStyle.DropDownList;
            inputTypeBox.Items.Add("EDI++ (*.epp) v1.11 / v1.12");
            inputTypeBox.Items.Add("Amazon VTR");
            inputTypeBox.Items.Add("Fakturownia API");
            inputTypeBox.Items.Add("Allegro CSV");
            inputTypeBox.Items.Add("eBay CSV");
            inputTypeBox.Items.Add("Kaufland CSV");
            // Set before the SelectedIndexChanged handler is attached, so it raises no
            // OnInputTypeChanged; the constructor calls that handler itself near its end.
            inputTypeBox.SelectedIndex = 0;
            inputTypeBox.Location = new Point(32, 139);
            inputTypeBox.Size = new Size(250, 29);
            inputTypeBox.SelectedIndexChanged += OnInputTypeChanged;
            Controls.Add(inputTypeBox);
            inputLabel = NewLabel("Plik źródłowy", 300, 116, false);
            Controls.Add(inputLabel);
            inputPath.Location = new Point(300, 139);
            inputPath.Size = new Size(597, 29);
            inputPath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(inputPath);
            browseInput = NewSecondaryButton("Wybierz...", 908, 137, 105);
            browseInput.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            browseInput.Click += BrowseInput;
            Controls.Add(browseInput);
            loadButton = NewPrimaryButton("Wczytaj dane", 1023, 137, 165);
            loadButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            loadButton.Click += delegate { LoadSelectedFile(); };
            Controls.Add(loadButton);
            companyBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // Same place and size as inputPath; OnInputTypeChanged shows this box instead of the
            // path field in API mode.
            companyBox.Location = new Point(300, 139);
            companyBox.Size = new Size(597, 29);
            companyBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            companyBox.Visible = false;
            Controls.Add(companyBox);
            // Fills the API filter panel before RefreshCompanyBox selects a company. Both panels
            // below sit at the same location; OnInputTypeChanged makes at most one of them
            // visible.
            ConfigureApiPanel();
            RefreshCompanyBox();
            apiPanel.Location = new Point(32, 177); apiPanel.Size = new Size(1156, 65); apiPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; apiPanel.Visible = false; Controls.Add(apiPanel);
            ConfigureLocalFilterPanel(); localFilterPanel.Location = new Point(32, 177); localFilterPanel.Size = new Size(1156, 65); localFilterPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; Controls.Add(localFilterPanel);
            importClientInfo.AutoSize = false; importClientInfo.Location = new Point(32, 246); importClientInfo.Size = new Size(1156, 24); importClientInfo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; importClientInfo.Font = new Font("Segoe UI Semibold", 9.5F); importClientInfo.ForeColor = Color.FromArgb(74, 85, 104); importClientInfo.Visible = false; Controls.Add(importClientInfo);

            var searchLabel = NewLabel("Szukaj w danych", 32, 276, false);
            Controls.Add(searchLabel);
            searchBox.Location = new Point(32, 299); searchBox.Size = new Size(355, 29);
            // Every keystroke rebuilds the visible rows through PopulateGrid.
            searchBox.TextChanged += delegate { PopulateGrid(); }; Controls.Add(searchBox);
            var selectVisible = NewSecondaryButton("Zaznacz widoczne", 402, 297, 150);
            selectVisible.Click += delegate { SetVisibleSelection(true); };
            Controls.Add(selectVisible);
            var clearVisible = NewSecondaryButton("Odznacz widoczne", 562, 297, 155);
            clearVisible.Click += delegate { SetVisibleSelection(false); };
            Controls.Add(clearVisible);
            selectionInfo.Text = "Nie wczytano danych";
            selectionInfo.ForeColor = Color.FromArgb(74, 85, 104);
            selectionInfo.AutoSize = false;
            selectionInfo.TextAlign = ContentAlignment.MiddleRight;
            selectionInfo.Location = new Point(955, 296);
            selectionInfo.Size = new Size(233, 31);
            selectionInfo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(selectionInfo);

            // Must run before OnInputTypeChanged, which looks up the SourceStatus and Number
            // columns by name.
            ConfigureGrid();
            // The single invoice grid, the EDI++ tabs and the VTR tabs all take this rectangle;
            // only one is visible for a given input type.
            invoiceGrid.Location = new Point(32, 344);
            invoiceGrid.Size = new Size(1156, 354);
            invoiceGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(invoiceGrid);
            eppTabs.Location = new Point(32, 344);
            eppTabs.Size = new Size(1156, 354);
            eppTabs.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            AddEppTab("Faktury", eppInvoicesGrid);
            AddEppTab("Korekty", eppCorrectionsGrid);
            AddEppTab("Paragony", eppReceiptsGrid);
            AddEppTab("Dok. magazynowe", eppWarehouseGrid);
            AddEppTab("Pozostałe", eppOtherGrid);
            eppTabs.SelectedIndexChanged += delegate { UpdateSelectionInfo(); };
            eppTabs.Visible = false;
            Controls.Add(eppTabs);

            vtrTabs.Location = new Point(32, 344);
            vtrTabs.Size = new Size(1156, 354);
            vtrTabs.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            var salesTab = new TabPage("Faktury sprzedaży i refundy");
            var returnsTab = new TabPage("Zwroty towaru");
            var transfersTab = new TabPage("Ruchy magazynowe");
            vtrSalesGrid.Dock = DockStyle.Fill;
            vtrReturnsGrid.Dock = DockStyle.Fill;
            vtrTransfersGrid.Dock = DockStyle.Fill;
            salesTab.Controls.Add(vtrSalesGrid);
            returnsTab.Controls.Add(vtrReturnsGrid);
            transfersTab.Controls.Add(vtrTransfersGrid);
            vtrTabs.TabPages.Add(salesTab);
            vtrTabs.TabPages.Add(returnsTab);
            vtrTabs.TabPages.Add(transfersTab);
            vtrTabs.SelectedIndexChanged += delegate { UpdateSelectionInfo(); };
            vtrTabs.Visible = false;
            Controls.Add(vtrTabs);

            var outputLabel = NewLabel("Folder wynikowy", 32, 714, false);
            outputLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            Controls.Add(outputLabel);
            outputPath.Location = new Point(32, 737);
            outputPath.Size = new Size(580, 29);
            outputPath.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(outputPath);
            var browseOutput = NewSecondaryButton("Wybierz...", 622, 735, 100);
            browseOutput.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            browseOutput.Click += BrowseOutput;
            Controls.Add(browseOutput);
            // Starts disabled; UpdateSelectionInfo enables it once something is selected.
            exportButton = NewPrimaryButton("Zapisz csv", 732, 735, 205);
            exportButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            exportButton.Enabled = false;
            exportButton.Click += ExportClicked;
            Controls.Add(exportButton);
            apiButton.Text = "Wyślij przez API"; apiButton.Size = new Size(241, 34); apiButton.Location = new Point(947, 735); apiButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right; apiButton.Enabled = false; apiButton.Click += delegate { SendSelectedToWfirma(); }; Controls.Add(apiButton);
            toolTip.SetToolTip(apiButton, "Wyślij zaznaczone faktury jako „Inny przychód” do dopasowanego klienta wFirma.");
            status.Text = "Wybierz źródło danych albo przeciągnij plik EPP, CSV lub TXT na okno programu.";
            status.ForeColor = Color.FromArgb(74, 85, 104);
            status.AutoSize = false;
            status.Location = new Point(32, 779);
            status.Size = new Size(920, 28);
            status.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(status);

            // Success messages disappear five seconds after their last change. Each text or color
            // change restarts the timer while the color is SuccessColor, and the tick clears the
            // text only if it is still a success message.
            statusTimer.Interval = 5000;
            statusTimer.Tick += delegate { statusTimer.Stop(); if (status.ForeColor == SuccessColor) status.Text = ""; };
            status.ForeColorChanged += delegate { if (status.ForeColor == SuccessColor) { statusTimer.Stop(); statusTimer.Start(); } };
            status.TextChanged += delegate { if (status.ForeColor == SuccessColor) { statusTimer.Stop(); statusTimer.Start(); } };

            var version = NewLabel("Wersja " + VersionLabel(), 1065, 779, false);
            version.ForeColor = Color.FromArgb(110, 120, 135);
            version.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            Controls.Add(version);

            // OSS layout: the type selector is hidden, API mode is forced, and the company box
            // moves left to take its place. Picking a company reruns OnInputTypeChanged, so
            // earlier results are discarded, and all CSV output controls are hidden. Setting
            // SelectedIndex to 2 here raises OnInputTypeChanged through the attached handler.
            if (OssEdition.Enabled) { inputTypeBox.SelectedIndex = 2; inputTypeBox.Visible = typeLabel.Visible = false; inputLabel.Left = companyBox.Left = 32; companyBox.Width += 268; companyBox.SelectionChangeCommitted += delegate { OnInputTypeChanged(null, EventArgs.Empty); }; outputLabel.Visible = outputPath.Visible = browseOutput.Visible = exportButton.Visible = false; apiButton.Text = "Wyślij do wFirma"; }
            else OnInputTypeChanged(null, EventArgs.Empty);
            DragEnter += OnDragEnter;
            DragDrop += OnDragDrop;
            // Stops a pending manifest download when the window closes; UpdateManifestDownloaded
            // also checks IsDisposed for a completion that still arrives.
            FormClosed += delegate { if (updateClient != null) { updateClient.CancelAsync(); updateClient.Dispose(); updateClient = null; } };
            // Work that needs a visible window: an existing file passed on the command line is
            // loaded, then the license and update checks run through BeginInvoke so the first
            // paint is not held up by them.
            Shown += delegate
            {
                if (!OssEdition.Enabled && !string.IsNullOrWhiteSpace(initialPath) && File.Exists(initialPath))
                {
                    // Only .csv paths are sniffed; any other extension is loaded with the type
                    // already selected, which is EDI++ at this point.
                    if (Path.GetExtension(initialPath).Equals(".csv", StringComparison.OrdinalIgnoreCase)) inputTypeBox.SelectedIndex = DetectCsvSource(initialPath);
                    SetInputPath(initialPath);
                    LoadSelectedFile();
                }
                BeginInvoke((MethodInvoker)delegate
                {
                    // A registered license is refreshed silently; otherwise the registration
                    // dialog opens straight away.
                    if (license.Registered) RefreshLicense(false); else RegisterLicense();
                    // The license dialog is modal, so the window may have been closed by the time
                    // it returns.
                    if (!IsDisposed) CheckForUpdates(false);
                });
            };
        }

        private static string VersionLabel()
        {
            return AppUpdate.DisplayVersion(Assembly.GetExecutingAssembly().GetName().Version);
        }
        /// <summary>
        /// Stored next to the settings file in the same per-user folder.
        /// </summary>
        private static string OssEvidencePath() { return Path.Combine(Path.GetDirectoryName(GetUserSettingsPath()), "oss-evidence.txt"); }
        /// <summary>
        /// Each line holds code|source|text, with the text protected by ProtectToken. A missing
        /// file keeps the current defaults. Any other failure replaces the whole list with two
        /// entries that have empty codes. Such failures include a short line, a bad number, text
        /// that cannot be decrypted, or OssEvidence.Validate rejecting the set. Evidence is
        /// therefore never half loaded.
        /// </summary>
        private void LoadOssEvidence()
        {
            try
            {
                if (!File.Exists(OssEvidencePath())) { return; }
                OssEvidence[] loadedEvidence = File.ReadAllLines(OssEvidencePath(), Encoding.UTF8).Select(line =>
                {
                    string[] parts = line.Split('|');
                    return new OssEvidence(parts[0], int.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture), UnprotectToken(parts[2]));
                }).ToArray();
                OssEvidence.Validate(loadedEvidence);
                // Assigned only after validation, so a rejected file never replaces the evidence
                // in use.
                ossEvidence = loadedEvidence;
            }
            catch { ossEvidence = new[] { new OssEvidence("", 0, ""), new OssEvidence("", 1, "") }; }
        }
        /// <summary>
        /// Only an OK result is saved. The in-memory evidence changes only after the file write
        /// succeeds, so a failed write leaves the old evidence active.
        /// </summary>
        private void OpenOssEvidenceSettings()
        {
            using (var dialog = new OssEvidenceForm(ossEvidence))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
                try
                {
                    OssEvidence[] evidence = dialog.Evidence;
                    string path = OssEvidencePath();
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Text is kept only for entries whose Source is 2; other entries store a
                    // protected empty string, so their text is not carried over.
                    File.WriteAllLines(path, evidence.Select(value => value.Code + "|" + value.Source.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + ProtectToken(value.Source == 2 ? value.Text : "")));
                    ossEvidence = evidence;
                }
                catch (Exception ex) { ShowError("Nie udało się zapisać ustawień dowodów OSS. " + ex.Message); }
            }
        }

        private Label NewLabel(string text, int left, int top, bool dark)
        {
            return new Label { Text = text, AutoSize = true, Location = new Point(left, top), ForeColor = dark ? Color.FromArgb(28, 45, 72) : Color.FromArgb(48, 61, 82) };
        }

        private Button NewPrimaryButton(string text, int left, int top, int width)
        {
            var button = new Button { Text = text, Font = new Font("Segoe UI Semibold", 9.5F), BackColor = Color.FromArgb(34, 96, 180), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 }, Location = new Point(left, top), Size = new Size(width, 34) };
            return button;
        }

        private Button NewSecondaryButton(string text, int left, int top, int width)
        {
            return new Button { Text = text, Location = new Point(left, top), Size = new Size(width, 34), BackColor = Color.White, FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderColor = Color.FromArgb(190, 199, 212) } };
        }

        /// <summary>
        /// Sets up the API filter row. Period index 3 is the custom range, and only then are the
        /// two date pickers enabled. Their default values are the first day of the current month
        /// and today. Type, country and VAT filters all call PopulateGrid, so changing them only
        /// filters rows already downloaded.
        /// </summary>
        private void ConfigureApiPanel()
        {
            apiPanel.BackColor = BackColor;
            AddApiLabel("Zakres dat", 0);
            apiPeriodBox.DropDownStyle = ComboBoxStyle.DropDownList;
            apiPeriodBox.Items.AddRange(new object[] { "Aktualny miesiąc", "Poprzedni miesiąc", "Aktualny rok", "Zakres własny" });
            apiPeriodBox.SelectedIndex = 0;
            apiPeriodBox.Location = new Point(0, 25); apiPeriodBox.Size = new Size(150, 28);
            apiPeriodBox.SelectedIndexChanged += delegate { bool custom = apiPeriodBox.SelectedIndex == 3; apiDateFrom.Enabled = custom; apiDateTo.Enabled = custom; };
            apiPanel.Controls.Add(apiPeriodBox);
            AddApiLabel("Od", 163); ConfigureApiDatePicker(apiDateFrom, 163);
            AddApiLabel("Do", 295); ConfigureApiDatePicker(apiDateTo, 295);
            // The pickers start disabled because period index 0 is selected and the change handler
            // only runs on later changes.
            var today = DateTime.Today; apiDateFrom.Value = new DateTime(today.Year, today.Month, 1); apiDateTo.Value = today; apiDateFrom.Enabled = false; apiDateTo.Enabled = false;
            AddApiLabel("Typ dokumentu", 427);
            // The OSS edition offers a fixed list of three labels; the other edition takes
            // FakturowniaApi.TypeLabels.
            apiTypeFilterBox.Location = new Point(427, 25); apiTypeFilterBox.Size = new Size(190, 28); apiTypeFilterBox.SetItems(OssEdition.Enabled ? new[]{"FV","FP","Korekta"} : FakturowniaApi.TypeLabels, true); apiTypeFilterBox.SelectionChanged += delegate { PopulateGrid(); }; apiPanel.Controls.Add(apiTypeFilterBox);
            AddApiLabel("Kraj", 630); ConfigureApiFilter(apiCountryFilterBox, 630, 175);
            AddApiLabel("Stawka VAT", 818); ConfigureApiFilter(apiVatFilterBox, 818, 145);
        }

        /// <summary>
        /// Lays out the file filter row. Some controls overlap by position: the include-type
        /// checkbox at x=282 and the grouping controls at x=300. They are never visible together,
        /// because the checkbox is shown only for EDI++ and grouping only for marketplace files.
        /// OnInputTypeChanged also moves the grouping controls to match.
        /// </summary>
        private void ConfigureLocalFilterPanel()
        {
            localFilterPanel.BackColor = BackColor;
            localTypeFilterLabel.Text = "Typ dokumentu"; localTypeFilterLabel.AutoSize = true; localTypeFilterLabel.Location = new Point(0, 2); localTypeFilterLabel.ForeColor = Color.FromArgb(48, 61, 82); localFilterPanel.Controls.Add(localTypeFilterLabel);
            localTypeFilterBox.Location = new Point(0, 25); localTypeFilterBox.Size = new Size(260, 28); localTypeFilterBox.SelectionChanged += delegate { PopulateGrid(); }; localFilterPanel.Controls.Add(localTypeFilterBox);
            includeTypeInNumber.Text = "Numer dokumentu z typem";
            includeTypeInNumber.AutoSize = true;
            includeTypeInNumber.Location = new Point(282, 29);
            includeTypeInNumber.CheckedChanged += delegate { PopulateGrid(); };
            localFilterPanel.Controls.Add(includeTypeInNumber);
            marketplaceGroupingLabel.Text = "Grupowanie zamówień"; marketplaceGroupingLabel.AutoSize = true; marketplaceGroupingLabel.Location = new Point(300, 2); marketplaceGroupingLabel.ForeColor = Color.FromArgb(48, 61, 82); localFilterPanel.Controls.Add(marketplaceGroupingLabel);
            marketplaceGroupingBox.DropDownStyle = ComboBoxStyle.DropDownList; marketplaceGroupingBox.Items.AddRange(new object[] { "Pojedyncze zamówienia", "Zestawienie dzienne", "Zestawienie miesięczne" });
            marketplaceGroupingBox.SelectedIndex = 0; marketplaceGroupingBox.Location = new Point(300, 25); marketplaceGroupingBox.Size = new Size(210, 28);
            // Changing the grouping drops remembered group checkboxes and send results, so groups
            // built in the new mode start checked and without a wFirma status.
            marketplaceGroupingBox.SelectedIndexChanged += delegate { marketplaceGroupSelection.Clear(); marketplaceApiResults.Clear(); PopulateGrid(); };
            localFilterPanel.Controls.Add(marketplaceGroupingBox);
            marketplaceOrderAsInvoice.Text = "Nr zamówienia = Nr faktury"; marketplaceOrderAsInvoice.AutoSize = true; marketplaceOrderAsInvoice.Location = new Point(530, 29); marketplaceOrderAsInvoice.CheckedChanged += delegate { PopulateGrid(); }; localFilterPanel.Controls.Add(marketplaceOrderAsInvoice);
            allegroNipFilterLabel = NewLabel("NIP nabywcy", 752, 2, false);
            localFilterPanel.Controls.Add(allegroNipFilterLabel);
            allegroNipFilterBox.DropDownStyle = ComboBoxStyle.DropDownList; allegroNipFilterBox.Items.AddRange(new object[]{"Wszystkie","Z NIP","Bez NIP"}); allegroNipFilterBox.SelectedIndex = 0; allegroNipFilterBox.Location = new Point(752, 25); allegroNipFilterBox.Size = new Size(155, 28); allegroNipFilterBox.SelectedIndexChanged += delegate { PopulateGrid(); }; localFilterPanel.Controls.Add(allegroNipFilterBox);
            toolTip.SetToolTip(allegroNipFilterBox, "Filtr sprawdza NIP nabywcy z raportu Allegro.");
        }
        private void AddApiLabel(string text,int left) { var label=NewLabel(text,left,2,false); apiPanel.Controls.Add(label); }
        private void ConfigureApiDatePicker(DateTimePicker picker,int left) { picker.Format=DateTimePickerFormat.Custom; picker.CustomFormat="yyyy-MM-dd"; picker.Location=new Point(left,25); picker.Size=new Size(120,28); apiPanel.Controls.Add(picker); }
        private void ConfigureApiFilter(ComboBox box,int left,int width) { box.DropDownStyle=ComboBoxStyle.DropDownList; box.Location=new Point(left,25); box.Size=new Size(width,28); box.SelectedIndexChanged += delegate { PopulateGrid(); }; apiPanel.Controls.Add(box); }
        private void ShowInformation(string title,string message) { MessageBox.Show(this,message,title,MessageBoxButtons.OK,MessageBoxIcon.Information); }

        /// <summary>
        /// An already registered license is only refreshed. The form is prefilled with the license
        /// NIP, or with the NIP from settings when the license has none. Its last argument is true
        /// once the license has an Id. Registration runs under license.Lock, and any exception is
        /// shown as an error.
        /// </summary>
        private void RegisterLicense()
        {
            if (license.Registered) { RefreshLicense(true); return; }
            using (var form = new PelnoRix.LicenseRegistrationForm(license.Nip.Length == 0 ? userNip : license.Nip, license.CompanyName, license.Id.Length > 0))
            {
                if (form.ShowDialog(this) != DialogResult.OK) { return; }
                try
                {
                    Cursor = Cursors.WaitCursor;
                    using (license.Lock()) { license.Register(form.Nip, form.RegisteredCompanyName); }
                    ShowInformation("Licencja", license.Summary());
                }
                catch (Exception ex) { ShowError(ex.Message); }
                finally { Cursor = Cursors.Default; }
            }
        }

        /// <summary>
        /// Interactive calls first run Recover and then report the license summary or the error.
        /// Background calls from startup swallow every exception without a message.
        /// </summary>
        private void RefreshLicense(bool interactive)
        {
            try
            {
                using (license.Lock())
                {
                    if (interactive) license.Recover();
                    license.Refresh();
                    if (interactive) ShowInformation("Licencja", license.Summary());
                }
            }
            catch (Exception ex) { if (interactive) ShowError(ex.Message); }
        }

        /// <summary>
        /// Checks, in this order, that a license is registered, that the account ID is 1 to 20
        /// digits, and that wFirma returns a company for it. It then checks that the company's NIP,
        /// normalized the same way as the license's, equals license.Nip. The first failed check
        /// throws a LicenseException with the message shown to the user.
        /// </summary>
        private void VerifyWfirmaConnection(string accountId, string accessKey, string secretKey, string appKey)
        {
            if (!license.Registered) throw new PelnoRix.LicenseException("Aby podłączyć wFirma, najpierw zgłoś licencję w menu „Pomoc → Licencja”.", false);
            if (!Regex.IsMatch(accountId, "^[0-9]{1,20}$")) throw new PelnoRix.LicenseException("Podaj numeryczne ID konta wFirma.", false);
            WfirmaCompanyRecord company = WfirmaApi.FindCompanyById(accountId, accessKey, secretKey, appKey);
            if (company == null) throw new PelnoRix.LicenseException("Nie znaleziono firmy o podanym ID w wFirma. Sprawdź konto i uprawnienia kluczy.", false);
            if (PelnoRix.ConverterLicense.NormalizeNip(company.Nip) != license.Nip) throw new PelnoRix.LicenseException("NIP firmy wskazanej w wFirma różni się od NIP-u przypisanego do licencji (" + license.Nip + ").", false);
        }

        /// <summary>
        /// The OSS edition needs the OAuth account to be connected on every call. After that, the
        /// online check runs only while wfirmaConnectionVerified is false and is cached once it
        /// passes.
        /// </summary>
        private void EnsureWfirmaConnectionVerified()
        {
            if (OssEdition.Enabled && !WfirmaOAuth.Current.Connected(wfirmaAccountId)) throw new InvalidOperationException("Połącz konto wFirma przez OAuth w Ustawieniach aplikacji.");
            if (wfirmaConnectionVerified) return;
            VerifyWfirmaConnection(wfirmaAccountId, wfirmaAccessKey, wfirmaSecretKey, wfirmaAppKey);
            wfirmaConnectionVerified = true;
        }

        /// <summary>
        /// The FormClosing handler checks the wFirma account before the dialog is allowed to close,
        /// so bad keys keep the dialog open. Its outcome is carried out in the local verified flag.
        /// Settings are applied only after an OK close.
        /// </summary>
        private void OpenSettings()
        {
            using (var dialog = new DateSettingsForm(dateOrder, dateSeparator, userNip, companies, wfirmaAppKey, wfirmaAccessKey, wfirmaSecretKey, wfirmaAccountId, nonEuAsExport, OssEdition.Enabled ? WfirmaOAuth.Current : null))
            {
                bool verified = wfirmaConnectionVerified;
                dialog.FormClosing += delegate(object sender, FormClosingEventArgs e)
                {
                    if (dialog.DialogResult != DialogResult.OK) return;
                    // In the OSS edition the verified state is just whether OAuth is connected for
                    // the chosen account ID; the key comparison below is not used.
                    if (OssEdition.Enabled) { verified = WfirmaOAuth.Current.Connected(dialog.WfirmaAccountId); return; }
                    string[] submitted = new[] { dialog.WfirmaAccountId, dialog.WfirmaAccessKey, dialog.WfirmaSecretKey, dialog.WfirmaAppKey };
                    string[] existing = new[] { wfirmaAccountId, wfirmaAccessKey, wfirmaSecretKey, wfirmaAppKey };
                    bool changed = !submitted.SequenceEqual(existing);
                    string[] connectionFields = OssEdition.Enabled ? submitted.Take(3).ToArray() : submitted;
                    // All account fields blank means wFirma is disconnected, which is accepted and
                    // clears the verified state.
                    if (connectionFields.All(string.IsNullOrWhiteSpace)) { verified = false; return; }
                    // Unchanged fields keep the earlier verified value without a new online check.
                    if (!changed) return;
                    try
                    {
                        // A partly filled set is rejected. For example, an account ID with only
                        // two of the three keys cancels the close with this message.
                        if (connectionFields.Any(string.IsNullOrWhiteSpace)) throw new PelnoRix.LicenseException("Wpisz ID konta i wszystkie trzy klucze wFirma albo pozostaw te pola puste.", false);
                        dialog.Cursor = Cursors.WaitCursor;
                        VerifyWfirmaConnection(submitted[0], submitted[1], submitted[2], submitted[3]);
                        verified = true;
                    }
                    catch (Exception ex) { e.Cancel = true; MessageBox.Show(dialog, ex.Message, "Ustawienia wFirma", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                    finally { dialog.Cursor = Cursors.Default; }
                };
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                dateOrder = dialog.DateOrder;
                dateSeparator = dialog.DateSeparator;
                userNip = dialog.UserNip;
                wfirmaAppKey = dialog.WfirmaAppKey;
                // Access and secret keys are taken from the dialog only outside the OSS edition;
                // there they stay as loaded.
                if (!OssEdition.Enabled) { wfirmaAccessKey = dialog.WfirmaAccessKey; wfirmaSecretKey = dialog.WfirmaSecretKey; }
                wfirmaAccountId = dialog.WfirmaAccountId;
                wfirmaConnectionVerified = verified;
                nonEuAsExport = dialog.NonEuAsExport;
                companies.Clear();
                // Replaces the list with the Clone results of the dialog's entries rather than the
                // dialog's own objects.
                companies.AddRange(dialog.Companies.Select(c => c.Clone()));
                SaveUserSettings();
                int vatRows = -1;
                string vatMessage = "";
                // The VAT and country matrix is downloaded only for a verified key-based
                // connection. If the download fails, a warning is shown, but the settings saved
                // just above stay saved.
                if (!OssEdition.Enabled && wfirmaConnectionVerified)
                {
                    try
                    {
                        Cursor = Cursors.WaitCursor;
                        status.Text = "Pobieranie słowników krajów i VAT z wFirma...";
                        status.ForeColor = Color.FromArgb(74, 85, 104);
                        // Lets the status text paint before the blocking download starts.
                        Application.DoEvents();
                        List<WfirmaVatMatrixRow> matrix = WfirmaApi.DownloadVatMatrix(wfirmaAccessKey, wfirmaSecretKey, wfirmaAppKey, wfirmaAccountId);
                        WfirmaApi.SaveVatMatrix(matrix, wfirmaAccountId);
                        vatRows = matrix.Count;
                    }
                    catch (Exception ex)
                    {
                        vatMessage = ex.Message;
                        MessageBox.Show(this, "Dane dostępowe zostały zapisane, ale nie udało się pobrać matrycy krajów i VAT.\r\n\r\n" + ex.Message, "Ustawienia wFirma", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    finally { Cursor = Cursors.Default; }
                }
                // The client match must be refreshed before validation, since VatValidationEngine
                // uses matchedWfirmaCompany. The grid is rebuilt last to show the new date format
                // and validation.
                UpdateImportClientInfo();
                ApplyTaxRulesAndValidation();
                RefreshCompanyBox();
                PopulateGrid();
                // A downloaded matrix reports its row count. A failed download reports that the
                // matrix was not refreshed. Otherwise the message names the date format chosen, or
                // in the OSS edition just says the settings were saved.
                status.Text = vatRows >= 0
                    ? "Zapisano ustawienia i lokalną matrycę wFirma: " + vatRows + " pozycji."
                    : !string.IsNullOrWhiteSpace(vatMessage)
                        ? "Ustawienia zapisano, ale matryca wFirma nie została odświeżona."
                        : OssEdition.Enabled ? "Zapisano ustawienia." : "Ustawiono format daty: " + EppConverter.GetDateFormatLabel(dateOrder, dateSeparator) + ".";
                status.ForeColor = string.IsNullOrWhiteSpace(vatMessage) ? SuccessColor : Color.FromArgb(180, 45, 45);
            }
        }

        /// <summary>
        /// Without a connection it offers to open the settings first. It then requires a verified
        /// connection before opening the client list form. That form gets the shared
        /// wfirmaCompanies list and a callback that saves settings. Afterwards the client match,
        /// validation and grid are recomputed, since the list may have changed.
        /// </summary>
        private void OpenWfirmaBr()
        {
            if (!HasWfirmaConnection())
            {
                if (MessageBox.Show(this, "Najpierw podłącz konto wFirma w „Ustawieniach aplikacji”.\r\n\r\nOtworzyć ustawienia teraz?", "BR wFirma", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
                OpenSettings();
                if (!HasWfirmaConnection()) return;
            }
            try { EnsureWfirmaConnectionVerified(); }
            catch (Exception ex) { ShowError(ex.Message); return; }
            using (var form = new WfirmaBrForm(wfirmaAppKey, wfirmaAccessKey, wfirmaSecretKey, wfirmaCompanies, () => SaveUserSettings()))
            {
                form.ShowDialog(this);
            }
            UpdateImportClientInfo();
            ApplyTaxRulesAndValidation();
            PopulateGrid();
        }

        /// <summary>
        /// Checks only that credentials are present, or in the OSS edition that OAuth is connected.
        /// It does not verify them against wFirma.
        /// </summary>
        private bool HasWfirmaConnection()
        {
            if (OssEdition.Enabled) return WfirmaOAuth.Current.Connected(wfirmaAccountId);
            return !string.IsNullOrWhiteSpace(wfirmaAppKey)
                && !string.IsNullOrWhiteSpace(wfirmaAccessKey)
                && !string.IsNullOrWhiteSpace(wfirmaSecretKey)
                && !string.IsNullOrWhiteSpace(wfirmaAccountId);
        }

        /// <summary>
        /// Finds the wFirma client the loaded data belongs to and shows it above the grid. It reads
        /// the invoices in the same source order as PopulateGrid. The label is hidden when nothing
        /// is loaded. An empty client list gets a hint to download clients. No match gets a message
        /// that depends on whether the data held any NIP at all. Several matches are listed by
        /// name. matchedWfirmaCompany is set only for exactly one match.
        /// </summary>
        private void UpdateImportClientInfo()
        {
            matchedWfirmaCompany = null;
            List<InvoiceRecord> invoices = loadedFakturownia != null ? loadedFakturownia.Invoices : loadedVtr != null ? loadedVtr.Invoices : loaded != null ? loaded.Invoices : null;
            if (invoices == null || invoices.Count == 0)
            {
                importClientInfo.Visible = false;
                importClientInfo.Text = "";
                return;
            }
            importClientInfo.Visible = true;
            if (wfirmaCompanies.Count == 0)
            {
                importClientInfo.Text = "Klient importu: pobierz listę klientów w menu „Ustawienia → BR wFirma”.";
                importClientInfo.ForeColor = Color.FromArgb(176, 112, 0);
                return;
            }
            List<WfirmaCompanyRecord> matches;
            bool importedNipPresent;
            if (OssEdition.Enabled)
            {
                // The OSS edition uses its own matching rule, which accepts a single client only;
                // a null result stops here with a warning.
                WfirmaCompanyRecord c = OssEdition.MatchCompany(invoices, wfirmaCompanies);
                if (c == null) { importClientInfo.Text = "Wysyłka wymaga jednego NIP-u sprzedawcy, przypisanego do jednego klienta BR wFirma."; importClientInfo.ForeColor = Color.FromArgb(176, 112, 0); return; }
                matches = new List<WfirmaCompanyRecord> { c }; importedNipPresent = true;
            }
            else matches = BestCompanyMatches(invoices, wfirmaCompanies, out importedNipPresent);
            if (matches.Count == 0)
            {
                importClientInfo.Text = !importedNipPresent ? "Klient importu: nie można dopasować — w danych brakuje NIP sprzedawcy lub odbiorcy." : "Klient importu: nie znaleziono zgodnego NIP na liście klientów BR wFirma.";
                importClientInfo.ForeColor = Color.FromArgb(176, 112, 0);
                return;
            }
            if (matches.Count != 1)
            {
                importClientInfo.Text = "Klient importu: dopasowanie po NIP jest niejednoznaczne (" + string.Join(", ", matches.Select(c => c.Name).ToArray()) + ").";
                importClientInfo.ForeColor = Color.FromArgb(176, 112, 0);
                return;
            }
            WfirmaCompanyRecord company = matches[0];
            matchedWfirmaCompany = company;
            importClientInfo.Text = "Import klienta: " + company.Name
                + " | NIP: " + company.Nip
                + " | VAT: " + company.VatPayerLabel
                + " | OSS: " + (company.Oss ? "Tak" : "Nie")
                + " | SME: " + (company.Sme ? "Tak (" + (string.IsNullOrWhiteSpace(company.SmeCountryCodes) ? "brak krajów" : company.SmeCountryCodes) + ")" : "Nie");
            importClientInfo.ForeColor = SuccessColor;
        }

        /// <summary>
        /// Runs over the full loaded list, not the filtered rows, so records hidden by a filter are
        /// validated too.
        /// </summary>
        private void ApplyTaxRulesAndValidation()
        {
            IEnumerable<InvoiceRecord> source = loadedFakturownia != null ? loadedFakturownia.Invoices
                : loadedVtr != null ? loadedVtr.Invoices
                : loaded != null ? loaded.Invoices
                : Enumerable.Empty<InvoiceRecord>();
            VatValidationEngine.Apply(source, matchedWfirmaCompany, nonEuAsExport);
        }

        /// <summary>
        /// Scores clients by how often their NIP appears as seller or receiver NIP in the invoices.
        /// Clients with the same normalized NIP collapse to the first one, and each matching NIP
        /// adds one point. For example, if client A matches three sellers and client B two
        /// receivers, only A is returned. A 3 to 3 tie returns both, which UpdateImportClientInfo
        /// reports as ambiguous. importedNipPresent tells whether any invoice had a non-blank NIP.
        /// </summary>
        internal static List<WfirmaCompanyRecord> BestCompanyMatches(IEnumerable<InvoiceRecord> invoices, IEnumerable<WfirmaCompanyRecord> companiesToMatch, out bool importedNipPresent)
        {
            var byNip = (companiesToMatch ?? Enumerable.Empty<WfirmaCompanyRecord>())
                .Where(c => !string.IsNullOrWhiteSpace(NormalizeNipForMatching(c.Nip)))
                .GroupBy(c => NormalizeNipForMatching(c.Nip), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            Dictionary<WfirmaCompanyRecord, int> scores = new Dictionary<WfirmaCompanyRecord, int>();
            importedNipPresent = false;
            foreach (InvoiceRecord invoice in invoices ?? Enumerable.Empty<InvoiceRecord>())
            {
                // Seller and receiver are scored separately, so an invoice whose two parties both
                // match the same client adds two points.
                foreach (string nip in new[] { invoice.Seller.Nip, invoice.Receiver.Nip })
                {
                    string normalized = NormalizeNipForMatching(nip);
                    if (string.IsNullOrWhiteSpace(normalized)) continue;
                    importedNipPresent = true;
                    WfirmaCompanyRecord company;
                    if (byNip.TryGetValue(normalized, out company))
                    {
                        int count;
                        scores.TryGetValue(company, out count);
                        scores[company] = count + 1;
                    }
                }
            }
            // No scores means no NIP matched; an empty list, not null, is returned.
            if (scores.Count == 0) return new List<WfirmaCompanyRecord>();
            int bestScore = scores.Max(p => p.Value);
            return scores.Where(p => p.Value == bestScore).Select(p => p.Key).ToList();
        }

        /// <summary>
        /// Uppercases the value and keeps only letters and digits. It then removes a leading PL
        /// only when exactly ten digits follow. For example, "pl 123-456-78-90" becomes
        /// "PL1234567890" and then "1234567890". A prefix with a different country, or a wrong
        /// length, is kept as is, so "DE123456789" stays "DE123456789".
        /// </summary>
        private static string NormalizeNipForMatching(string value)
        {
            string normalized = Regex.Replace((value ?? "").Trim().ToUpperInvariant(), "[^A-Z0-9]", "");
            if (normalized.StartsWith("PL", StringComparison.OrdinalIgnoreCase) && normalized.Length == 12 && normalized.Substring(2).All(char.IsDigit)) normalized = normalized.Substring(2);
            return normalized;
        }

        /// <summary>
        /// Reads key=value lines; keys are matched case-insensitively and unknown keys are ignored.
        /// Both company lists are cleared first, so a reload never duplicates entries. A missing
        /// file keeps the field defaults. If reading the file fails, only the date format is reset.
        /// </summary>
        private void LoadUserSettings()
        {
            try
            {
                companies.Clear();
                wfirmaCompanies.Clear();
                string path = GetUserSettingsPath();
                if (!File.Exists(path)) return;
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    // A line that cannot be decrypted or decoded is skipped, so the lines after it
                    // still load.
                    try
                    {
                        // Splitting only on the first '=' matters because Base64 values end with
                        // '=' padding, which a full split would cut into extra parts.
                        string[] parts = line.Split(new[] { '=' }, 2);
                        if (parts.Length != 2) continue;
                        if (parts[0].Equals("DateOrder", StringComparison.OrdinalIgnoreCase)) dateOrder = EppConverter.NormalizeDateOrder(parts[1]);
                        else if (parts[0].Equals("DateSeparator", StringComparison.OrdinalIgnoreCase)) dateSeparator = EppConverter.NormalizeDateSeparator(parts[1]);
                        else if (parts[0].Equals("UserNip", StringComparison.OrdinalIgnoreCase)) userNip = parts[1].Trim();
                        else if (!OssEdition.Enabled && parts[0].Equals("WfirmaAppKey", StringComparison.OrdinalIgnoreCase)) wfirmaAppKey = UnprotectToken(parts[1]);
                        else if (parts[0].Equals("WfirmaAccessKey", StringComparison.OrdinalIgnoreCase)) wfirmaAccessKey = UnprotectToken(parts[1]);
                        else if (parts[0].Equals("WfirmaSecretKey", StringComparison.OrdinalIgnoreCase)) wfirmaSecretKey = UnprotectToken(parts[1]);
                        else if (parts[0].Equals("WfirmaAccountId", StringComparison.OrdinalIgnoreCase)) wfirmaAccountId = parts[1].Trim();
                        else if (parts[0].Equals("NonEuVatMode", StringComparison.OrdinalIgnoreCase)) nonEuAsExport = !parts[1].Equals("DOMESTIC23", StringComparison.OrdinalIgnoreCase);
                        else if (parts[0].Equals("WfirmaCompany", StringComparison.OrdinalIgnoreCase))
                        {
                            string[] values = parts[1].Split('|');
                            // Seven fields are required; the eighth, the SME country list, is
                            // optional and defaults to empty. The three flags are true only for
                            // the exact text "1".
                            if (values.Length >= 7) wfirmaCompanies.Add(new WfirmaCompanyRecord { Id = DecodeSetting(values[0]), Name = DecodeSetting(values[1]), Nip = DecodeSetting(values[2]), Tax = DecodeSetting(values[3]), VatPayer = values[4] == "1", Oss = values[5] == "1", Sme = values[6] == "1", SmeCountryCodes = values.Length >= 8 ? VatValidationEngine.NormalizeCountryCodeList(DecodeSetting(values[7])) : "" });
                        }
                        else if (parts[0].Equals("FakturowniaCompany", StringComparison.OrdinalIgnoreCase))
                        {
                            string[] values = parts[1].Split('|');
                            // Exactly three fields are required, and entries with a blank name,
                            // account or token are dropped rather than shown in the company box.
                            if (values.Length == 3)
                            {
                                var company = new FakturowniaCompany { Name = DecodeSetting(values[0]), AccountName = DecodeSetting(values[1]), Token = UnprotectToken(values[2]) };
                                if (!string.IsNullOrWhiteSpace(company.Name) && !string.IsNullOrWhiteSpace(company.AccountName) && !string.IsNullOrWhiteSpace(company.Token)) companies.Add(company);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { dateOrder = "DMY"; dateSeparator = "."; }
        }

        /// <summary>
        /// Rewrites the whole file from the in-memory state, in the format LoadUserSettings reads
        /// back. On failure it warns that the settings were applied but not stored; the in-memory
        /// values stay in effect.
        /// </summary>
        private void SaveUserSettings()
        {
            try
            {
                string path = GetUserSettingsPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                List<string> lines = new List<string>
                {
                    "DateOrder=" + EppConverter.NormalizeDateOrder(dateOrder),
                    "DateSeparator=" + EppConverter.NormalizeDateSeparator(dateSeparator),
                    "UserNip=" + (userNip ?? "").Trim(),
                    "WfirmaAccessKey=" + ProtectToken(wfirmaAccessKey),
                    "WfirmaSecretKey=" + ProtectToken(wfirmaSecretKey),
                    "WfirmaAccountId=" + (wfirmaAccountId ?? "").Trim(),
                    "NonEuVatMode=" + (nonEuAsExport ? "EXPORT0" : "DOMESTIC23")
                };
                if (!OssEdition.Enabled) lines.Add("WfirmaAppKey=" + ProtectToken(wfirmaAppKey));
                else if (File.Exists(path)) lines.AddRange(File.ReadLines(path, Encoding.UTF8).Where(line => line.StartsWith("WfirmaAppKey=", StringComparison.OrdinalIgnoreCase)).Take(1));
                foreach (FakturowniaCompany company in companies)
                    lines.Add("FakturowniaCompany=" + EncodeSetting(company.Name) + "|" + EncodeSetting(FakturowniaApi.NormalizeAccountName(company.AccountName)) + "|" + ProtectToken(company.Token));
                foreach (WfirmaCompanyRecord company in wfirmaCompanies)
                    lines.Add("WfirmaCompany=" + EncodeSetting(company.Id) + "|" + EncodeSetting(company.Name) + "|" + EncodeSetting(company.Nip) + "|" + EncodeSetting(company.Tax) + "|" + (company.VatPayer ? "1" : "0") + "|" + (company.Oss ? "1" : "0") + "|" + (company.Sme ? "1" : "0") + "|" + EncodeSetting(company.SmeCountryCodes ?? ""));
                // Written as UTF-8 without a byte order mark, so the first key is read without a
                // leading BOM character.
                File.WriteAllLines(path, lines.ToArray(), new UTF8Encoding(false));
            }
            catch
            {
                MessageBox.Show(this, "Ustawienia zostały zastosowane, ale nie udało się ich zapamiętać.", "Ustawienia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private static string GetUserSettingsPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KonwerterEppCsv", "settings.txt");
        }

        /// <summary>
        /// Base64 over UTF-8 keeps names containing '|', '=' or line breaks from breaking the
        /// one-line, pipe-separated format; null is stored as an empty string.
        /// </summary>
        private static string EncodeSetting(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? ""));
        }

        private static string DecodeSetting(string value)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value ?? ""));
        }

        /// <summary>
        /// Encrypts with the Windows data protection API for the current user, so only the same
        /// user account can decrypt it. On another account UnprotectToken throws, and
        /// LoadUserSettings skips that line.
        /// </summary>
        private static string ProtectToken(string token)
        {
            byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(token ?? ""), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }

        private static string UnprotectToken(string value)
        {
            byte[] raw = ProtectedData.Unprotect(Convert.FromBase64String(value ?? ""), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(raw);
        }

        /// <summary>
        /// Keeps the selected company across rebuilds by comparing names case-insensitively. If the
        /// name is gone it falls back to the first entry, and an empty list leaves nothing
        /// selected.
        /// </summary>
        private void RefreshCompanyBox()
        {
            string selectedName = companyBox.SelectedItem is FakturowniaCompany ? ((FakturowniaCompany)companyBox.SelectedItem).Name : "";
            companyBox.Items.Clear();
            foreach (FakturowniaCompany company in companies) companyBox.Items.Add(company);
            int index = companies.FindIndex(c => c.Name.Equals(selectedName, StringComparison.CurrentCultureIgnoreCase));
            if (companyBox.Items.Count > 0) companyBox.SelectedIndex = index >= 0 ? index : 0;
        }

        /// <summary>
        /// Starts an asynchronous manifest download. The interactive flag travels as the user state
        /// to UpdateManifestDownloaded. A check already running makes a second request return at
        /// once. If setting up the download throws, the guard is cleared again so later checks can
        /// run.
        /// </summary>
        private void CheckForUpdates(bool interactive)
        {
            if (updateCheckInProgress)
            {
                if (interactive) MessageBox.Show(this, "Sprawdzanie aktualizacji już trwa.", "Aktualizacja", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                updateCheckInProgress = true;
                if (interactive)
                {
                    status.Text = "Sprawdzanie dostępności aktualizacji...";
                    status.ForeColor = Color.FromArgb(74, 85, 104);
                }
                // OR-ing the flag adds TLS 1.2 to the allowed protocols without removing ones
                // already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                updateClient = new UpdateWebClient();
                updateClient.Encoding = Encoding.UTF8;
                updateClient.DownloadStringCompleted += UpdateManifestDownloaded;
                // The KONWERTER_UPDATE_URL environment variable, when set, replaces the default
                // manifest address.
                updateClient.DownloadStringAsync(new Uri(UpdateManifestUrl), interactive);
            }
            catch (Exception ex)
            {
                updateCheckInProgress = false;
                if (interactive) ShowUpdateError(ex.Message);
            }
        }

        /// <summary>
        /// The guard is cleared and the client disposed before anything else, so a new check can
        /// start even if this one failed. Cancellation and errors are shown only for interactive
        /// checks. A newer version is always reported in the status bar, but its dialog opens only
        /// when no other modal window is open. If the user accepts, the staged update is scheduled
        /// and the window closes.
        /// </summary>
        private void UpdateManifestDownloaded(object sender, DownloadStringCompletedEventArgs e)
        {
            bool interactive = e.UserState is bool && (bool)e.UserState;
            updateCheckInProgress = false;
            if (updateClient != null)
            {
                updateClient.Dispose();
                updateClient = null;
            }
            // The completion can arrive after the window closed; touching controls then would
            // fail.
            if (IsDisposed) return;
            if (e.Cancelled)
            {
                if (interactive) ShowUpdateError("Sprawdzanie aktualizacji zostało anulowane.");
                return;
            }
            if (e.Error != null)
            {
                if (interactive) ShowUpdateError(e.Error.Message);
                return;
            }
            try
            {
                UpdateManifest manifest;
                using (var buffer = new MemoryStream(Encoding.UTF8.GetBytes(e.Result)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(UpdateManifest));
                    manifest = serializer.ReadObject(buffer) as UpdateManifest;
                }
                if (manifest == null) throw new InvalidDataException("Brak manifestu aktualizacji.");
                Version latest = AppUpdate.NormalizeVersion(manifest.Version);
                Version current = Assembly.GetExecutingAssembly().GetName().Version;
                // Version.CompareTo returns zero or more when the installed version is equal to or
                // newer than the manifest version, and then nothing is offered.
                if (current.CompareTo(latest) >= 0)
                {
                    if (interactive)
                    {
                        status.Text = "Program jest aktualny. Zainstalowana wersja: " + current.ToString(3) + ".";
                        status.ForeColor = SuccessColor;
                        MessageBox.Show(this, "Masz aktualną wersję programu: " + current.ToString(3) + ".", "Brak aktualizacji", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return;
                }
                status.Text = "Dostępna jest wersja " + AppUpdate.DisplayVersion(latest) + ".";
                status.ForeColor = Color.FromArgb(180, 100, 20);
                // A background check that finishes while, for example, the settings dialog is open
                // only updates the status text, so it does not stack a second modal dialog.
                if (Application.OpenForms.Cast<Form>().Any(form => !ReferenceEquals(form, this) && form.Modal))
                    return;
                string applicationPath = Assembly.GetExecutingAssembly().Location;
                using (var form = new AppUpdateForm(manifest, current, latest, applicationPath))
                {
                    if (form.ShowDialog(this) != DialogResult.OK) return;
                    try { AppUpdate.Schedule(form.Stage, applicationPath); }
                    catch (Exception ex) { AppUpdate.CleanupStage(form.Stage); ShowUpdateError(ex.Message, "Nie udało się uruchomić aktualizacji."); return; }
                    Close();
                }
            }
            catch (Exception ex) { if (interactive) ShowUpdateError(ex.Message); }
        }

        private void ShowUpdateError(string details, string message = "Nie udało się sprawdzić aktualizacji.")
        {
            status.Text = message;
            status.ForeColor = Color.FromArgb(180, 45, 45);
            MessageBox.Show(this, message + "\r\n\r\n" + details, "Aktualizacja", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Every invoice-style grid gets the same columns; only the VTR sales grid adds a
        /// transaction ID. SourceStatus starts hidden everywhere, and OnInputTypeChanged shows it
        /// on the main grid only for Allegro.
        /// </summary>
        private void ConfigureGrid()
        {
            ConfigureBaseGrid(invoiceGrid);
            ConfigureInvoiceColumns(invoiceGrid, false);
            foreach (DataGridView grid in EppGrids())
            {
                ConfigureBaseGrid(grid);
                ConfigureInvoiceColumns(grid, false);
                grid.Columns["SourceStatus"].Visible = false;
            }
            ConfigureBaseGrid(vtrSalesGrid);
            ConfigureInvoiceColumns(vtrSalesGrid, true);
            ConfigureBaseGrid(vtrReturnsGrid);
            ConfigureReturnsColumns(vtrReturnsGrid);
            ConfigureBaseGrid(vtrTransfersGrid);
            ConfigureTransfersColumns(vtrTransfersGrid);
            invoiceGrid.Columns["SourceStatus"].Visible = false;
            vtrSalesGrid.Columns["SourceStatus"].Visible = false;
        }

        /// <summary>
        /// Tabs are added in the order used by EppGrids and EppCategory, so tab index, grid and
        /// category index line up.
        /// </summary>
        private void AddEppTab(string title, DataGridView grid)
        {
            var page = new TabPage(title);
            grid.Dock = DockStyle.Fill;
            page.Controls.Add(grid);
            eppTabs.TabPages.Add(page);
        }

        /// <summary>
        /// Order matters: PopulateEppGrids fills grid i with category i, and GetActiveGrid uses the
        /// tab index to pick an element.
        /// </summary>
        private IEnumerable<DataGridView> EppGrids()
        {
            yield return eppInvoicesGrid;
            yield return eppCorrectionsGrid;
            yield return eppReceiptsGrid;
            yield return eppWarehouseGrid;
            yield return eppOtherGrid;
        }

        /// <summary>
        /// Shared grid look and behavior. Committing a dirty cell at once makes a checkbox click
        /// raise CellValueChanged immediately, instead of only when the cell loses focus. Without
        /// this commit, selection counts would lag one click behind.
        /// </summary>
        private void ConfigureBaseGrid(DataGridView grid)
        {
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToOrderColumns = true;
            grid.AllowUserToResizeRows = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.BackgroundColor = Color.White;
            grid.BorderStyle = BorderStyle.FixedSingle;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 253);
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(42, 63, 91);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 9F);
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.ColumnHeadersHeight = 52;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.EnableHeadersVisualStyles = false;
            grid.RowTemplate.Height = 27;
            grid.CurrentCellDirtyStateChanged += delegate { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            grid.CellValueChanged += GridCellValueChanged;
        }

        /// <summary>
        /// Must be the first column added: GridCellValueChanged and SetVisibleSelection both
        /// address the checkbox as column 0.
        /// </summary>
        private void AddSelectionColumn(DataGridView grid)
        {
            var column = new DataGridViewCheckBoxColumn { Name = "Selected", HeaderText = "Eksport", Width = 60, SortMode = DataGridViewColumnSortMode.NotSortable };
            grid.Columns.Add(column);
        }

        /// <summary>
        /// The column order here must match the value order passed to Rows.Add in PopulateGrid,
        /// AddInvoiceRow, PopulateFakturowniaGrid and PopulateVtrGrids. There are 27 columns, or 28
        /// with the transaction ID after Number. Adding a column here means adding its value at the
        /// same position in all four places.
        /// </summary>
        private void ConfigureInvoiceColumns(DataGridView grid, bool includeTransactionId)
        {
            AddSelectionColumn(grid);
            AddTextColumn(grid, "Type", "Typ", 75);
            AddTextColumn(grid, "SourceStatus", "Status źródłowy", 125);
            AddTextColumn(grid, "WfirmaStatus", "Status wFirma", 145);
            AddTextColumn(grid, "Number", "Nr faktury", 155);
            if (includeTransactionId) AddTextColumn(grid, "TransactionId", "ID transakcji", 165);
            AddTextColumn(grid, "CorrectedNumber", "Nr FV korygowanej", 155);
            AddTextColumn(grid, "CorrectedDate", "Data FV korygowanej", 125);
            AddTextColumn(grid, "Ksef", "Nr KSeF", 255);
            AddTextColumn(grid, "IssuePlace", "Miejsce wystawienia", 140);
            AddTextColumn(grid, "IssueDate", "Data wystawienia", 115);
            AddTextColumn(grid, "SaleDate", "Data sprzedaży", 115);
            AddTextColumn(grid, "Seller", "Sprzedawca", 210);
            AddTextColumn(grid, "SellerNip", "NIP sprzedawcy", 125);
            AddTextColumn(grid, "Receiver", "Odbiorca", 220);
            AddTextColumn(grid, "ReceiverNip", "NIP odbiorcy", 125);
            AddTextColumn(grid, "City", "Miasto", 130);
            AddTextColumn(grid, "PostalCode", "Kod pocztowy", 95);
            AddTextColumn(grid, "Street", "Ulica i numer", 200);
            AddTextColumn(grid, "Country", "Kraj", 90);
            AddTextColumn(grid, "CountryCode", "Kod kraju", 80);
            AddTextColumn(grid, "Net", "Netto", 90);
            AddTextColumn(grid, "Vat", "VAT", 90);
            AddTextColumn(grid, "Gross", "Brutto", 90);
            AddTextColumn(grid, "Rates", "Stawki VAT", 110);
            AddTextColumn(grid, "Validation", "Walidacja VAT i cen", 230);
            AddTextColumn(grid, "Currency", "Waluta", 70);
            AddTextColumn(grid, "ExchangeRate", "Kurs wymiany", 100);
        }

        /// <summary>
        /// Matches, in order, the values PopulateVtrGrids adds for return records.
        /// </summary>
        private void ConfigureReturnsColumns(DataGridView grid)
        {
            AddSelectionColumn(grid);
            AddTextColumn(grid, "EventId", "ID transakcji", 165);
            AddTextColumn(grid, "OriginalInvoice", "Nr FV pierwotnej", 170);
            AddTextColumn(grid, "ActivityId", "ID operacji", 220);
            AddTextColumn(grid, "Date", "Data zwrotu", 115);
            AddTextColumn(grid, "Sku", "SKU", 150);
            AddTextColumn(grid, "Asin", "ASIN", 110);
            AddTextColumn(grid, "Description", "Produkt", 280);
            AddTextColumn(grid, "Qty", "Ilość", 70);
            AddTextColumn(grid, "From", "Skąd", 220);
            AddTextColumn(grid, "To", "Dokąd", 220);
        }

        /// <summary>
        /// Matches, in order, the values PopulateVtrGrids adds for transfer records.
        /// </summary>
        private void ConfigureTransfersColumns(DataGridView grid)
        {
            AddSelectionColumn(grid);
            AddTextColumn(grid, "EventId", "ID ruchu", 290);
            AddTextColumn(grid, "DepartDate", "Data wysyłki", 115);
            AddTextColumn(grid, "ArrivalDate", "Data przyjęcia", 115);
            AddTextColumn(grid, "From", "Skąd", 230);
            AddTextColumn(grid, "To", "Dokąd", 230);
            AddTextColumn(grid, "Sku", "SKU", 155);
            AddTextColumn(grid, "Asin", "ASIN", 110);
            AddTextColumn(grid, "Qty", "Ilość", 70);
        }

        /// <summary>
        /// Text columns are read-only, so the checkbox is the only editable cell; column clicks
        /// sort rows.
        /// </summary>
        private void AddTextColumn(DataGridView grid, string name, string header, int width)
        {
            var column = new DataGridViewTextBoxColumn { Name = name, HeaderText = TwoLineHeader(header), Width = width, ReadOnly = true, SortMode = DataGridViewColumnSortMode.Automatic };
            grid.Columns.Add(column);
        }

        /// <summary>
        /// Headers shorter than nine characters or without a space stay on one line; longer ones
        /// are split at the space nearest the middle.
        /// </summary>
        private static string TwoLineHeader(string header) => string.IsNullOrWhiteSpace(header) || header.IndexOf(' ') < 0 || header.Length < 9 ? header : TwoLineHeaderCore(header);
        /// <summary>
        /// For "Nr FV korygowanej" (17 characters, middle 8), the spaces at 2 and 5 are 6 and 3
        /// from the middle, so the split gives "Nr FV" over "korygowanej". On a tie the strict
        /// comparison keeps the earlier space.
        /// </summary>
        private static string TwoLineHeaderCore(string header)
        {
            int middle = header.Length / 2;
            int best = -1;
            int distance = int.MaxValue;
            for (int i = 0; i < header.Length; i++) if (header[i] == ' ' && Math.Abs(i - middle) < distance) { best = i; distance = Math.Abs(i - middle); }
            return best < 0 ? header : header.Substring(0, best) + "\n" + header.Substring(best + 1);
        }

        /// <summary>
        /// The title and filter follow the selected type: index 0 asks for .epp files, the others
        /// for .csv or .txt. A chosen file is loaded at once, and its folder becomes the output
        /// folder through SetInputPath.
        /// </summary>
        private void BrowseInput(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                int mode = inputTypeBox.SelectedIndex;
                string sourceName = mode == 1 ? "Amazon VTR" : mode == 3 ? "Allegro CSV" : mode == 4 ? "eBay CSV" : mode == 5 ? "Kaufland CSV" : "EPP";
                dialog.Title = "Wybierz plik " + sourceName;
                dialog.Filter = mode == 0 ? "Pliki EPP (*.epp)|*.epp|Wszystkie pliki (*.*)|*.*" : "Pliki CSV (*.csv;*.txt)|*.csv;*.txt|Wszystkie pliki (*.*)|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    SetInputPath(dialog.FileName);
                    LoadSelectedFile();
                }
            }
        }

        /// <summary>
        /// Drops all loaded data, group state and rows, then shows the controls for the new input
        /// type. Index 0 is EDI++, 1 the VTR report, 2 the Fakturownia API, and 3 to 5 the Allegro,
        /// eBay and Kaufland CSV exports. It runs before any new load, which keeps the three loaded
        /// fields from mixing.
        /// </summary>
        private void OnInputTypeChanged(object sender, EventArgs e)
        {
            loaded = null;
            loadedVtr = null;
            loadedFakturownia = null;
            matchedWfirmaCompany = null;
            importClientInfo.Visible = false;
            importClientInfo.Text = "";
            marketplaceViewInvoices.Clear();
            marketplaceGroupSelection.Clear();
            marketplaceApiResults.Clear();
            invoiceGrid.Rows.Clear();
            foreach (DataGridView grid in EppGrids()) grid.Rows.Clear();
            vtrSalesGrid.Rows.Clear();
            vtrReturnsGrid.Rows.Clear();
            vtrTransfersGrid.Rows.Clear();
            exportButton.Enabled = false;
            eppExportItem.Enabled = false;
            selectionInfo.Text = "Nie wczytano danych";
            bool isFakturowniaMode = inputTypeBox.SelectedIndex == 2;
            bool isMarketplaceMode = inputTypeBox.SelectedIndex >= 3 && inputTypeBox.SelectedIndex <= 5;
            // The source status column carries Allegro's seller status, so it is shown only for
            // index 3.
            if (invoiceGrid.Columns.Contains("SourceStatus")) invoiceGrid.Columns["SourceStatus"].Visible = inputTypeBox.SelectedIndex == 3;
            if (invoiceGrid.Columns.Contains("Number")) invoiceGrid.Columns["Number"].HeaderText = TwoLineHeader(isMarketplaceMode ? "Nr zamówienia" : "Nr faktury");
            inputPath.Visible = !isFakturowniaMode;
            browseInput.Visible = !isFakturowniaMode;
            companyBox.Visible = isFakturowniaMode;
            apiPanel.Visible = isFakturowniaMode;
            localFilterPanel.Visible = inputTypeBox.SelectedIndex == 0 || isMarketplaceMode;
            localTypeFilterLabel.Visible = inputTypeBox.SelectedIndex == 0 || inputTypeBox.SelectedIndex == 3;
            localTypeFilterBox.Visible = inputTypeBox.SelectedIndex == 0 || inputTypeBox.SelectedIndex == 3;
            marketplaceGroupingLabel.Visible = isMarketplaceMode;
            marketplaceGroupingBox.Visible = isMarketplaceMode;
            marketplaceOrderAsInvoice.Visible = isMarketplaceMode;
            allegroNipFilterLabel.Visible = inputTypeBox.SelectedIndex == 3;
            allegroNipFilterBox.Visible = inputTypeBox.SelectedIndex == 3;
            // Resetting the NIP filter raises its change handler, but PopulateGrid returns at once
            // because nothing is loaded any more.
            allegroNipFilterBox.SelectedIndex = 0;
            // For Allegro the status filter takes the left part of the panel, so the grouping
            // controls move right. Other marketplaces have no status filter and start at the left
            // edge.
            marketplaceGroupingLabel.Location = new Point(inputTypeBox.SelectedIndex == 3 ? 300 : 0, 2);
            marketplaceGroupingBox.Location = new Point(inputTypeBox.SelectedIndex == 3 ? 300 : 0, 25);
            marketplaceOrderAsInvoice.Location = new Point(inputTypeBox.SelectedIndex == 3 ? 530 : 230, 29);
            inputLabel.Text = isFakturowniaMode ? "Firma Fakturownia" : "Plik źródłowy";
            loadButton.Text = OssEdition.Enabled ? "Pobierz faktury OSS" : (isFakturowniaMode ? "Pobierz faktury" : "Wczytaj dane");
            if (inputTypeBox.SelectedIndex == 1)
            {
                invoiceGrid.Visible = false;
                eppTabs.Visible = false;
                vtrTabs.Visible = true;
                includeTypeInNumber.Visible = false;
                status.Text = "Wybrano raport Amazon VTR.";
                status.ForeColor = Color.FromArgb(74, 85, 104);
            }
            else if (isFakturowniaMode)
            {
                invoiceGrid.Visible = true;
                eppTabs.Visible = false;
                vtrTabs.Visible = false;
                includeTypeInNumber.Visible = false;
                RefreshCompanyBox();
                status.Text = companies.Count == 0 ? "Dodaj firmę Fakturownia w Ustawieniach, aby pobrać dokumenty." : "Wybierz firmę i zakres dat.";
                status.ForeColor = Color.FromArgb(74, 85, 104);
            }
            else
            {
                bool epp = inputTypeBox.SelectedIndex == 0;
                invoiceGrid.Visible = !epp;
                eppTabs.Visible = epp;
                vtrTabs.Visible = false;
                includeTypeInNumber.Visible = inputTypeBox.SelectedIndex == 0;
                if (inputTypeBox.SelectedIndex == 0)
                {
                    localTypeFilterLabel.Text = "Typ dokumentu";
                    // A default type list for EDI++ before any file is read; LoadSelectedFile
                    // replaces it with the types found in the file.
                    localTypeFilterBox.SetItems(new[] { "FS", "KFS", "WZ", "PZ", "ZK" }, true);
                    status.Text = "Wybrano EDI++ (*.epp) w wersji 1.11 lub 1.12.";
                }
                else if (inputTypeBox.SelectedIndex == 3)
                {
                    // Allegro statuses are unknown until a file is read, so the list starts empty
                    // and LoadSelectedFile fills it.
                    localTypeFilterLabel.Text = "Status sprzedawcy"; localTypeFilterBox.SetItems(new string[0], true); status.Text = "Wybrano raport Allegro CSV.";
                }
                else status.Text = inputTypeBox.SelectedIndex == 4 ? "Wybrano raport eBay CSV." : "Wybrano raport Kaufland CSV.";
                status.ForeColor = Color.FromArgb(74, 85, 104);
            }
        }

        private void BrowseOutput(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Wybierz folder, w którym mają zostać zapisane pliki CSV.";
                dialog.ShowNewFolderButton = true;
                // Opens in the current output folder only if that folder exists.
                if (Directory.Exists(outputPath.Text)) dialog.SelectedPath = outputPath.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK) outputPath.Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// The output folder always follows the input file's folder, replacing any folder picked
        /// earlier; a root path with no directory gives an empty text.
        /// </summary>
        private void SetInputPath(string path)
        {
            inputPath.Text = path;
            string directory = Path.GetDirectoryName(path);
            outputPath.Text = directory ?? "";
        }

        /// <summary>
        /// For a source named "report", tab 1 gives report_zwroty.csv, tab 2
        /// report_ruchy_magazynowe.csv, and any other index the sales and refunds file.
        /// </summary>
        private static string GetVtrOutputPath(string directory, string name, int tabIndex)
        {
            string suffix = tabIndex == 1 ? "_zwroty.csv" : tabIndex == 2 ? "_ruchy_magazynowe.csv" : "_sprzedaz_refundy.csv";
            return Path.Combine(directory, name + suffix);
        }

        /// <summary>
        /// API modes go to LoadFakturownia. Other modes need an existing file and read it with the
        /// loader chosen by index, where anything not 1, 3, 4 or 5 is read as EDI++. Group state is
        /// cleared before the load. On any exception every source and grid is cleared and the
        /// message is shown.
        /// </summary>
        private void LoadSelectedFile()
        {
            if (OssEdition.Enabled || inputTypeBox.SelectedIndex == 2) { LoadFakturownia(); return; }
            if (!File.Exists(inputPath.Text))
            {
                ShowError("Wybierz istniejący plik źródłowy.");
                return;
            }
            try
            {
                Cursor = Cursors.WaitCursor;
                marketplaceViewInvoices.Clear();
                marketplaceGroupSelection.Clear();
                marketplaceApiResults.Clear();
                status.Text = "Wczytywanie danych...";
                status.ForeColor = Color.FromArgb(74, 85, 104);
                // Lets the status text paint before the synchronous load blocks the UI thread.
                Application.DoEvents();
                if (inputTypeBox.SelectedIndex == 1) loadedVtr = VtrConverter.Load(inputPath.Text, userNip);
                else if (inputTypeBox.SelectedIndex == 3) loaded = MarketplaceCsvConverter.LoadAllegro(inputPath.Text, userNip);
                else if (inputTypeBox.SelectedIndex == 4) loaded = MarketplaceCsvConverter.LoadEbay(inputPath.Text, userNip);
                else if (inputTypeBox.SelectedIndex == 5) loaded = MarketplaceCsvConverter.LoadKaufland(inputPath.Text, userNip);
                else loaded = EppConverter.Load(inputPath.Text);
                // The type or status filter is rebuilt from the values found in the file, sorted,
                // so the dropdown offers only values present in the data.
                if (inputTypeBox.SelectedIndex == 0 && loaded != null) localTypeFilterBox.SetItems(loaded.Invoices.Select(i => i.Type).OrderBy(v => v), true);
                else if (inputTypeBox.SelectedIndex == 3 && loaded != null) localTypeFilterBox.SetItems(loaded.Invoices.Select(i => i.SourceStatus).OrderBy(v => v), true);
                // Clearing a non-empty search raises TextChanged, which already repopulates; the
                // explicit PopulateGrid below covers the case where the text was already empty.
                searchBox.Text = "";
                // The client is matched before validation because VatValidationEngine uses
                // matchedWfirmaCompany; the grid is built last, from validated records.
                UpdateImportClientInfo();
                ApplyTaxRulesAndValidation();
                PopulateGrid();
                if (loadedVtr != null)
                {
                    vtrTabs.SelectedIndex = 0;
                    status.Text = "Wczytano Amazon VTR: " + loadedVtr.Invoices.Count + " dokumentów sprzedaży/refundów, "
                        + loadedVtr.Returns.Count + " zwrotów i " + loadedVtr.Transfers.Count + " ruchów magazynowych.";
                }
                else
                {
                    // Outside EDI++, FormatVersion is reported as the source description in the
                    // message, and the count is given as orders.
                    status.Text = inputTypeBox.SelectedIndex != 0
                        ? "Wczytano " + loaded.Invoices.Count + " zamówień z pliku " + loaded.FormatVersion + "."
                        : "Wczytano " + loaded.Invoices.Count + " dokumentów. Wersja EDI++: " + loaded.FormatVersion + ".";
                }
                status.ForeColor = SuccessColor;
            }
            catch (Exception ex)
            {
                loaded = null;
                loadedVtr = null;
                loadedFakturownia = null;
                importClientInfo.Visible = false;
                invoiceGrid.Rows.Clear();
                foreach (DataGridView grid in EppGrids()) grid.Rows.Clear();
                vtrSalesGrid.Rows.Clear(); vtrReturnsGrid.Rows.Clear(); vtrTransfersGrid.Rows.Clear();
                exportButton.Enabled = false;
                ShowError(ex.Message);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Downloads invoices for the selected company and period. A custom range with its start
        /// after its end is rejected before any request. The load button stays disabled during the
        /// download, and a progress callback updates the status per page. After the download, the
        /// other two sources are cleared so the API data is the only source.
        /// </summary>
        private void LoadFakturownia()
        {
            FakturowniaCompany company = companyBox.SelectedItem as FakturowniaCompany;
            if (company == null) { ShowError("Dodaj i wybierz firmę Fakturownia w Ustawieniach."); return; }
            if (apiPeriodBox.SelectedIndex == 3 && apiDateFrom.Value.Date > apiDateTo.Value.Date) { ShowError("Data początkowa nie może być późniejsza niż data końcowa."); return; }
            try
            {
                Cursor = Cursors.WaitCursor; loadButton.Enabled = false;
                // In the OSS edition, earlier results and the send button are cleared before the
                // download, so rows from a previous company or period cannot be sent while the new
                // ones arrive.
                if (OssEdition.Enabled) { loadedFakturownia = null; invoiceGrid.Rows.Clear(); UpdateSelectionInfo(); apiButton.Enabled = false; }
                status.Text = "Pobieranie faktur z Fakturowni...";
                status.ForeColor = Color.FromArgb(74, 85, 104);
                Application.DoEvents();
                loadedFakturownia = FakturowniaApi.Download(company, apiPeriodBox.SelectedIndex, apiDateFrom.Value.Date, apiDateTo.Value.Date, (page, count) =>
                {
                    status.Text = "Pobieranie z Fakturowni — strona " + page + ", dokumenty: " + count + "...";
                    Application.DoEvents();
                });
                // The other sources are dropped so PopulateGrid and the exporters see only the API
                // data.
                loaded = null; loadedVtr = null; searchBox.Text = "";
                // Country and VAT filter options come from the downloaded data and must exist
                // before PopulateGrid reads the selected filter values.
                PopulateApiFilterOptions();
                UpdateImportClientInfo();
                ApplyTaxRulesAndValidation();
                PopulateGrid();
                // The API has no input file to take a folder from, so an empty output folder
                // defaults to the user's Documents folder.
                if (!OssEdition.Enabled && string.IsNullOrWhiteSpace(outputPath.Text)) outputPath.Text = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                status.Text = !OssEdition.Enabled
                    ? "Pobrano " + loadedFakturownia.Invoices.Count + " dokumentów z firmy „" + company.Name + "”."
                    : (loadedFakturownia.Invoices.Count > 0
                        ? "Znaleziono " + loadedFakturownia.Invoices.Count + " dokumentów OSS w firmie „" + company.Name + "”."
                        : "Nie znaleziono faktur OSS w wybranym okresie.");
                status.ForeColor = SuccessColor;
            }
            catch (Exception ex)
            {
                loadedFakturownia = null; importClientInfo.Visible = false; invoiceGrid.Rows.Clear(); exportButton.Enabled = false; UpdateSelectionInfo(); ShowError(ex.Message);
            }
            finally { loadButton.Enabled = true; Cursor = Cursors.Default; if (OssEdition.Enabled) UpdateSelectionInfo(); }
        }

        /// <summary>
        /// Rebuilds the country and VAT filters from the new data and keeps the user's choice by
        /// value. A value missing from the new data falls back to the "Wszystkie" entry at index 0.
        /// Each restored selection raises SelectedIndexChanged, so the grid may be repopulated here
        /// before the caller's own PopulateGrid.
        /// </summary>
        private void PopulateApiFilterOptions()
        {
            string country = SelectedFilterValue(apiCountryFilterBox), vat = SelectedFilterValue(apiVatFilterBox);
            apiCountryFilterBox.Items.Clear(); apiCountryFilterBox.Items.Add(new FilterOption("", "Wszystkie"));
            foreach (string code in loadedFakturownia.CountryCodes) apiCountryFilterBox.Items.Add(new FilterOption(code, code + " — " + VtrConverter.CountryName(code)));
            apiVatFilterBox.Items.Clear(); apiVatFilterBox.Items.Add(new FilterOption("", "Wszystkie"));
            foreach (string rate in loadedFakturownia.VatRates) apiVatFilterBox.Items.Add(new FilterOption(rate, rate));
            SelectFilterValue(apiCountryFilterBox, country); SelectFilterValue(apiVatFilterBox, vat);
        }

        /// <summary>
        /// A box with nothing selected, or with a non-FilterOption item, yields an empty value,
        /// which the grid filters treat as no filter.
        /// </summary>
        private static string SelectedFilterValue(ComboBox box) { FilterOption option = box.SelectedItem as FilterOption; return option == null ? "" : option.Value; }
        /// <summary>
        /// Compares values case-insensitively and treats null as empty; with no match it selects
        /// the first item, if there is one.
        /// </summary>
        private static void SelectFilterValue(ComboBox box, string value) { for (int i = 0; i < box.Items.Count; i++) { FilterOption option = box.Items[i] as FilterOption; if (option != null && option.Value.Equals(value ?? "", StringComparison.OrdinalIgnoreCase)) { box.SelectedIndex = i; return; } } if (box.Items.Count > 0) box.SelectedIndex = 0; }

        /// <summary>
        /// Rebuilds the visible rows from the active source. API and VTR data have their own
        /// methods. For file sources the steps run in a fixed order: type or status filter, then
        /// the Allegro NIP filter, then grouping, then text search. Search runs last, so it matches
        /// the fields of grouped records too. EDI++ rows are split into tabs; every other file type
        /// fills the single grid.
        /// </summary>
        private void PopulateGrid()
        {
            if (loadedFakturownia != null) { PopulateFakturowniaGrid(); return; }
            if (loadedVtr != null) { PopulateVtrGrids(); return; }
            if (loaded == null) return;
            string filter = (searchBox.Text ?? "").Trim();
            IEnumerable<InvoiceRecord> source = loaded.Invoices;
            bool isMarketplaceMode = inputTypeBox.SelectedIndex >= 3 && inputTypeBox.SelectedIndex <= 5;
            if (inputTypeBox.SelectedIndex == 0)
            {
                HashSet<string> types = localTypeFilterBox.CheckedValues;
                source = source.Where(i => types.Contains(i.Type));
            }
            else if (inputTypeBox.SelectedIndex == 3)
            {
                HashSet<string> statuses = localTypeFilterBox.CheckedValues;
                source = source.Where(i => statuses.Contains(i.SourceStatus));
                // NIP filter index 1 keeps orders whose buyer has a NIP, index 2 those without
                // one, and index 0 keeps all.
                int mode = allegroNipFilterBox.SelectedIndex; if (mode > 0) { bool requireNip = mode == 1; source = source.Where(i => !string.IsNullOrWhiteSpace(i.Receiver.Nip) == requireNip); }
            }
            if (isMarketplaceMode)
            {
                // Grouped records are new objects on each call, so they are validated here; single
                // orders were already validated in ApplyTaxRulesAndValidation.
                marketplaceViewInvoices = marketplaceGroupingBox.SelectedIndex == 0 ? source.ToList() : BuildMarketplaceGroups(source, marketplaceGroupingBox.SelectedIndex);
                if (marketplaceGroupingBox.SelectedIndex != 0) VatValidationEngine.Apply(marketplaceViewInvoices, matchedWfirmaCompany, nonEuAsExport);
                source = marketplaceViewInvoices;
                // The Number column header follows the order-number option, matching the label
                // EppConverter.ExportCsv is given for the same option.
                invoiceGrid.Columns["Number"].HeaderText = TwoLineHeader(marketplaceOrderAsInvoice.Checked ? "Nr faktury" : "Nr zamówienia");
            }
            else
            {
                marketplaceViewInvoices.Clear();
                invoiceGrid.Columns["Number"].HeaderText = TwoLineHeader("Nr faktury");
            }
            // Case-insensitive substring search across most text fields, using the current
            // culture; money amounts and dates are not searched.
            if (filter.Length > 0)
                source = source.Where(i => Contains(i.Type, filter) || Contains(i.SourceStatus, filter) || Contains(i.InvoiceNumber, filter)
                    || Contains(i.CorrectedInvoiceNumber, filter) || Contains(i.KsefNumber, filter) || Contains(i.IssuePlace, filter)
                    || Contains(i.Seller.Name, filter) || Contains(i.Seller.Nip, filter) || Contains(i.Receiver.Name, filter)
                    || Contains(i.Receiver.Nip, filter) || Contains(i.Receiver.City, filter) || Contains(i.Receiver.PostalCode, filter)
                    || Contains(i.Receiver.CountryCode, filter) || Contains(i.Currency, filter));
            if (inputTypeBox.SelectedIndex == 0)
            {
                PopulateEppGrids(source);
                return;
            }

            // Bulk row adds run with grid events suppressed, so the checkbox values written from
            // the records are not read back as user changes.
            suppressGridEvents = true;
            invoiceGrid.Rows.Clear();
            foreach (InvoiceRecord invoice in source)
            {
                int row = invoiceGrid.Rows.Add(
                    invoice.Selected, invoice.Type, invoice.SourceStatus, invoice.ApiStatusLabel, EppConverter.FormatInvoiceNumber(invoice.Type, invoice.InvoiceNumber, includeTypeInNumber.Checked), invoice.CorrectedInvoiceNumber,
                    EppConverter.FormatDate(invoice.CorrectedInvoiceDate, dateOrder, dateSeparator), invoice.KsefNumber, invoice.IssuePlace,
                    EppConverter.FormatDate(invoice.IssueDate, dateOrder, dateSeparator), EppConverter.FormatDate(invoice.SaleDate, dateOrder, dateSeparator),
                    invoice.Seller.Name, invoice.Seller.Nip, invoice.Receiver.Name, invoice.Receiver.Nip, invoice.Receiver.City,
                    invoice.Receiver.PostalCode, invoice.Receiver.Street, invoice.Receiver.Country, invoice.Receiver.CountryCode,
                    FormatMoney(invoice.Net, invoice.NetAvailable), FormatMoney(invoice.Vat, invoice.VatAvailable), FormatMoney(invoice.Gross, invoice.GrossAvailable), invoice.VatRates,
                    invoice.ValidationMessage, invoice.Currency, EppConverter.FormatExchangeRate(invoice.ExchangeRate));
                // Tag links the row to its record; selection handling, status refresh and EDI++
                // export all reach the record through it.
                invoiceGrid.Rows[row].Tag = invoice;
                ApplyValidationStyle(invoiceGrid.Rows[row], invoice);
            }
            suppressGridEvents = false;
            AutoFitGrid(invoiceGrid);
            UpdateSelectionInfo();
        }

        /// <summary>
        /// Sorts the filtered records into the five EDI++ tabs by EppCategory and adds the count to
        /// each tab title. For example, three corrections give "Korekty (3)".
        /// </summary>
        private void PopulateEppGrids(IEnumerable<InvoiceRecord> source)
        {
            var groups = new Dictionary<int, List<InvoiceRecord>>();
            for (int i = 0; i < 5; i++) groups[i] = new List<InvoiceRecord>();
            foreach (InvoiceRecord invoice in source) groups[EppCategory(invoice.Type)].Add(invoice);
            suppressGridEvents = true;
            DataGridView[] grids = EppGrids().ToArray();
            string[] names = { "Faktury", "Korekty", "Paragony", "Dok. magazynowe", "Pozostałe" };
            for (int i = 0; i < grids.Length; i++)
            {
                grids[i].Rows.Clear();
                foreach (InvoiceRecord invoice in groups[i]) AddInvoiceRow(grids[i], invoice, false);
                AutoFitGrid(grids[i]);
                eppTabs.TabPages[i].Text = names[i] + " (" + groups[i].Count + ")";
            }
            suppressGridEvents = false;
            UpdateSelectionInfo();
        }

        /// <summary>
        /// Tests run in priority order, so the first match wins. For example, "WZK" becomes
        /// warehouse (3) before the K test, "KPAR" becomes receipt (2) before the correction test,
        /// and "KFS" becomes correction (1). "FS", "FV", "FP" and "PF" go to invoices (0). Anything
        /// else, including blank or "ZK", goes to other (4).
        /// </summary>
        private int EppCategory(string documentType)
        {
            string normalized = (documentType ?? "").Trim().ToUpperInvariant();
            if (normalized == "PZ" || normalized == "WZ" || normalized.StartsWith("PZ") || normalized.StartsWith("WZ")) return 3;
            if (normalized.StartsWith("PA") || normalized.Contains("PAR")) return 2;
            if (normalized.StartsWith("K") || normalized.Contains("KOR")) return 1;
            if (normalized.StartsWith("FS") || normalized.StartsWith("FV") || normalized == "FP" || normalized.StartsWith("PF")) return 0;
            return 4;
        }

        /// <summary>
        /// Builds the values in the column order of ConfigureInvoiceColumns, adding the transaction
        /// ID only for grids that have that column; the EDI++ tabs pass false.
        /// </summary>
        private void AddInvoiceRow(DataGridView grid, InvoiceRecord invoice, bool includeTransactionId)
        {
            var values = new List<object> { invoice.Selected, invoice.Type, invoice.SourceStatus, invoice.ApiStatusLabel, EppConverter.FormatInvoiceNumber(invoice.Type, invoice.InvoiceNumber, includeTypeInNumber.Checked) };
            if (includeTransactionId) values.Add(invoice.TransactionEventId);
            values.AddRange(new object[] { invoice.CorrectedInvoiceNumber,
                EppConverter.FormatDate(invoice.CorrectedInvoiceDate, dateOrder, dateSeparator), invoice.KsefNumber, invoice.IssuePlace,
                EppConverter.FormatDate(invoice.IssueDate, dateOrder, dateSeparator), EppConverter.FormatDate(invoice.SaleDate, dateOrder, dateSeparator),
                invoice.Seller.Name, invoice.Seller.Nip, invoice.Receiver.Name, invoice.Receiver.Nip, invoice.Receiver.City,
                invoice.Receiver.PostalCode, invoice.Receiver.Street, invoice.Receiver.Country, invoice.Receiver.CountryCode,
                FormatMoney(invoice.Net, invoice.NetAvailable), FormatMoney(invoice.Vat, invoice.VatAvailable), FormatMoney(invoice.Gross, invoice.GrossAvailable), invoice.VatRates,
                invoice.ValidationMessage, invoice.Currency, EppConverter.FormatExchangeRate(invoice.ExchangeRate) });
            int row = grid.Rows.Add(values.ToArray());
            grid.Rows[row].Tag = invoice;
            ApplyValidationStyle(grid.Rows[row], invoice);
        }

        /// <summary>
        /// A wFirma send state takes priority and colors the whole row, including its selection
        /// colors. State 1 is green, 2 is red, and any other non-zero value is blue, and the send
        /// message becomes the status cell's tooltip. Without a send state, validation colors only
        /// the money, rates and validation cells. Validation state 1 is green, 3 is red and any
        /// other non-zero state is amber, and state 0 leaves the row unstyled.
        /// </summary>
        private static void ApplyValidationStyle(DataGridViewRow row, InvoiceRecord invoice)
        {
            if (row == null || invoice == null) return;
            if (invoice.ApiSendState != 0)
            {
                Color apiBackground = invoice.ApiSendState == 1 ? Color.FromArgb(215, 245, 226)
                    : invoice.ApiSendState == 2 ? Color.FromArgb(255, 218, 218)
                    : Color.FromArgb(215, 232, 255);
                Color apiForeground = invoice.ApiSendState == 1 ? Color.FromArgb(12, 102, 59)
                    : invoice.ApiSendState == 2 ? Color.FromArgb(157, 32, 32) : Color.FromArgb(24, 73, 145);
                row.DefaultCellStyle.BackColor = apiBackground; row.DefaultCellStyle.ForeColor = apiForeground; row.DefaultCellStyle.SelectionBackColor = apiBackground; row.DefaultCellStyle.SelectionForeColor = apiForeground;
                foreach (DataGridViewCell cell in row.Cells) { cell.Style.BackColor = apiBackground; cell.Style.ForeColor = apiForeground; cell.Style.SelectionBackColor = apiBackground; cell.Style.SelectionForeColor = apiForeground; }
                if (row.DataGridView.Columns.Contains("WfirmaStatus")) row.Cells["WfirmaStatus"].ToolTipText = invoice.ApiSendMessage ?? "";
                return;
            }
            if (invoice.ValidationState == 0) return;
            Color background = invoice.ValidationState == 1 ? Color.FromArgb(220, 247, 230)
                : invoice.ValidationState == 3 ? Color.FromArgb(255, 224, 224)
                : Color.FromArgb(255, 244, 204);
            Color foreground = invoice.ValidationState == 1 ? Color.FromArgb(14, 105, 63)
                : invoice.ValidationState == 3 ? Color.FromArgb(160, 35, 35) : Color.FromArgb(150, 96, 0);
            foreach (string column in new[] { "Net", "Vat", "Gross", "Rates", "Validation" })
            {
                if (!row.DataGridView.Columns.Contains(column)) continue;
                DataGridViewCell cell = row.Cells[column];
                cell.Style.BackColor = background;
                cell.Style.ForeColor = foreground;
                cell.ToolTipText = invoice.ValidationMessage ?? "";
            }
        }


        /// <summary>
        /// Merges marketplace orders into one record per period, country and currency, sorted in
        /// that order. The grouping mode is 1 for daily and 2 for monthly. Each group gets a stable
        /// SourceId, which restores its checkbox from marketplaceGroupSelection (checked by
        /// default) and its send result from marketplaceApiResults. VAT lines are summed per rate,
        /// and a group keeps an exchange rate only when all its orders share one.
        /// </summary>
        private List<InvoiceRecord> BuildMarketplaceGroups(IEnumerable<InvoiceRecord> source, int groupingMode)
        {
            var result = new List<InvoiceRecord>();
            var groups = source.GroupBy(invoice =>
            {
                // The sale date wins over the issue date; orders with neither fall into a single
                // "brak-daty" period per country and currency.
                DateTime date = (invoice.SaleDate ?? invoice.IssueDate ?? DateTime.MinValue).Date;
                string period = date == DateTime.MinValue ? "brak-daty" : groupingMode == 1 ? date.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) : date.ToString("yyyyMM", System.Globalization.CultureInfo.InvariantCulture);
                return new {
                    Period = period,
                    Currency = (invoice.Currency ?? "").Trim().ToUpperInvariant(),
                    Country = (invoice.Receiver.CountryCode ?? "").Trim().ToUpperInvariant()
                };
            });
            foreach (var group in groups.OrderBy(g => g.Key.Period).ThenBy(g => g.Key.Country).ThenBy(g => g.Key.Currency))
            {
                InvoiceRecord first = group.First();
                DateTime? periodDate = null;
                if (group.Key.Period != "brak-daty")
                {
                    string format = groupingMode == 1 ? "yyyyMMdd" : "yyyyMM";
                    DateTime parsed;
                    // Daily keys parse straight to their day. Monthly keys parse to the first day,
                    // and adding one month then subtracting one day gives the month's last day,
                    // which becomes both the issue and the sale date.
                    if (DateTime.TryParseExact(group.Key.Period, format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed))
                        periodDate = groupingMode == 1 ? parsed : parsed.AddMonths(1).AddDays(-1);
                }
                string number = periodDate == null ? "Zestawienie sprzedaży brak-daty"
                    : "Zestawienie sprzedaży " + periodDate.Value.ToString(groupingMode == 1 ? "dd-MM-yyyy" : "MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
                // The ID holds the mode, period, country and currency. For Allegro the NIP filter
                // index is added, so the same period filtered "Z NIP" and "Bez NIP" keeps separate
                // checkbox and send states.
                string id = "MARKETPLACE-GROUP|" + groupingMode + "|" + group.Key.Period + "|" + group.Key.Country + "|" + group.Key.Currency;
                if (inputTypeBox.SelectedIndex == 3) id += "|" + allegroNipFilterBox.SelectedIndex;
                bool selected;
                if (!marketplaceGroupSelection.TryGetValue(id, out selected)) selected = true;
                var combined = new InvoiceRecord
                {
                    Selected = selected,
                    Type = first.Type,
                    InvoiceNumber = number,
                    SourceId = id,
                    SourceStatus = string.Join(", ", group.Select(i => i.SourceStatus).Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v).ToArray()),
                    IssueDate = periodDate,
                    SaleDate = periodDate,
                    Seller = first.Seller,
                    Receiver = new EppConverter.Party
                    {
                        Name = "Zestawienie sprzedaży",
                        CountryCode = group.Key.Country,
                        Country = !string.IsNullOrWhiteSpace(first.Receiver.Country) ? first.Receiver.Country : VtrConverter.CountryName(group.Key.Country)
                    },
                    Currency = group.Key.Currency,
                    ExchangeRate = group.Select(i => i.ExchangeRate).Distinct().Count() == 1 ? group.Select(i => i.ExchangeRate).FirstOrDefault() : null
                };
                // Rates are grouped by their text, with a missing rate as "", and ordered by that
                // text descending, not numerically. For example, "8" comes before "23". An amount
                // counts as available only if it was available on every merged line.
                foreach (var vat in group.SelectMany(i => i.VatBreakdown).GroupBy(v => v.Rate ?? "").OrderByDescending(g => g.Key))
                {
                    combined.VatBreakdown.Add(new VatTotals { Rate = vat.Key, Net = vat.Sum(v => v.Net), Vat = vat.Sum(v => v.Vat), Gross = vat.Sum(v => v.Gross), NetAvailable = vat.All(v => v.NetAvailable), VatAvailable = vat.All(v => v.VatAvailable), GrossAvailable = vat.All(v => v.GrossAvailable) });
                }
                WfirmaApiDisplayResult displayResult;
                if (marketplaceApiResults.TryGetValue(id, out displayResult))
                {
                    combined.ApiSendState = displayResult.State; combined.ApiSendMessage = displayResult.Message; combined.WfirmaInvoiceId = displayResult.InvoiceId;
                }
                result.Add(combined);
            }
            return result;
        }

        /// <summary>
        /// Filters downloaded invoices by document type, exact country code, a VAT rate present in
        /// any breakdown line, and then the search text. Unlike file sources, it shows DisplayType
        /// in the type column and the invoice number without the include-type formatting.
        /// </summary>
        private void PopulateFakturowniaGrid()
        {
            string filter = (searchBox.Text ?? "").Trim(), country = SelectedFilterValue(apiCountryFilterBox), vat = SelectedFilterValue(apiVatFilterBox);
            IEnumerable<InvoiceRecord> source = loadedFakturownia.Invoices;
            HashSet<string> selectedTypes = apiTypeFilterBox.CheckedValues;
            source = source.Where(i => selectedTypes.Contains(i.DisplayType));
            if (country.Length > 0) source = source.Where(i => i.Receiver.CountryCode.Equals(country, StringComparison.OrdinalIgnoreCase));
            if (vat.Length > 0) source = source.Where(i => i.VatBreakdown.Any(v => v.Rate.Equals(vat, StringComparison.OrdinalIgnoreCase)));
            if (filter.Length > 0) source = source.Where(i => Contains(i.DisplayType, filter) || Contains(i.Type, filter) || Contains(i.InvoiceNumber, filter) || Contains(i.CorrectedInvoiceNumber, filter) || Contains(i.KsefNumber, filter) || Contains(i.Seller.Name, filter) || Contains(i.Seller.Nip, filter) || Contains(i.Receiver.Name, filter) || Contains(i.Receiver.Nip, filter) || Contains(i.Receiver.City, filter) || Contains(i.Receiver.CountryCode, filter));
            suppressGridEvents = true; invoiceGrid.Rows.Clear();
            foreach (InvoiceRecord invoice in source)
            {
                int row = invoiceGrid.Rows.Add(invoice.Selected, invoice.DisplayType, invoice.SourceStatus, invoice.ApiStatusLabel, invoice.InvoiceNumber, invoice.CorrectedInvoiceNumber, EppConverter.FormatDate(invoice.CorrectedInvoiceDate, dateOrder, dateSeparator), invoice.KsefNumber, invoice.IssuePlace, EppConverter.FormatDate(invoice.IssueDate, dateOrder, dateSeparator), EppConverter.FormatDate(invoice.SaleDate, dateOrder, dateSeparator), invoice.Seller.Name, invoice.Seller.Nip, invoice.Receiver.Name, invoice.Receiver.Nip, invoice.Receiver.City, invoice.Receiver.PostalCode, invoice.Receiver.Street, invoice.Receiver.Country, invoice.Receiver.CountryCode, FormatMoney(invoice.Net, invoice.NetAvailable), FormatMoney(invoice.Vat, invoice.VatAvailable), FormatMoney(invoice.Gross, invoice.GrossAvailable), invoice.VatRates, invoice.ValidationMessage, invoice.Currency, EppConverter.FormatExchangeRate(invoice.ExchangeRate));
                invoiceGrid.Rows[row].Tag = invoice;
                ApplyValidationStyle(invoiceGrid.Rows[row], invoice);
            }
            suppressGridEvents = false; AutoFitGrid(invoiceGrid); UpdateSelectionInfo();
        }

        /// <summary>
        /// Applies the search text separately to sales, returns and transfers, each over its own
        /// fields, and rebuilds all three grids at once. Tab switching then needs no repopulation.
        /// Sales amounts are always shown here, without the availability check used for other
        /// sources.
        /// </summary>
        private void PopulateVtrGrids()
        {
            string filter = (searchBox.Text ?? "").Trim();
            IEnumerable<InvoiceRecord> invoices = loadedVtr.Invoices;
            IEnumerable<VtrReturnRecord> returns = loadedVtr.Returns;
            IEnumerable<VtrTransferRecord> transfers = loadedVtr.Transfers;
            if (filter.Length > 0)
            {
                invoices = invoices.Where(i => Contains(i.Type, filter) || Contains(i.InvoiceNumber, filter) || Contains(i.TransactionEventId, filter)
                    || Contains(i.CorrectedInvoiceNumber, filter) || Contains(i.Seller.Name, filter) || Contains(i.Seller.Nip, filter)
                    || Contains(i.Receiver.Name, filter) || Contains(i.Receiver.Nip, filter) || Contains(i.Receiver.City, filter)
                    || Contains(i.Receiver.CountryCode, filter) || Contains(i.Currency, filter));

                returns = returns.Where(r => Contains(r.TransactionEventId, filter) || Contains(r.OriginalInvoiceNumber, filter)
                    || Contains(r.ActivityTransactionId, filter) || Contains(r.Sku, filter) || Contains(r.Asin, filter)
                    || Contains(r.Description, filter) || Contains(r.FromLocation, filter) || Contains(r.ToLocation, filter));

                transfers = transfers.Where(r => Contains(r.TransactionEventId, filter) || Contains(r.Sku, filter) || Contains(r.Asin, filter)
                    || Contains(r.FromLocation, filter) || Contains(r.ToLocation, filter));
            }

            suppressGridEvents = true;
            vtrSalesGrid.Rows.Clear();
            foreach (InvoiceRecord invoice in invoices)
            {
                int row = vtrSalesGrid.Rows.Add(invoice.Selected, invoice.Type, invoice.SourceStatus, invoice.ApiStatusLabel, invoice.InvoiceNumber, invoice.TransactionEventId, invoice.CorrectedInvoiceNumber,
                    EppConverter.FormatDate(invoice.CorrectedInvoiceDate, dateOrder, dateSeparator), invoice.KsefNumber, invoice.IssuePlace,
                    EppConverter.FormatDate(invoice.IssueDate, dateOrder, dateSeparator), EppConverter.FormatDate(invoice.SaleDate, dateOrder, dateSeparator),
                    invoice.Seller.Name, invoice.Seller.Nip, invoice.Receiver.Name, invoice.Receiver.Nip, invoice.Receiver.City,
                    invoice.Receiver.PostalCode, invoice.Receiver.Street, invoice.Receiver.Country, invoice.Receiver.CountryCode,
                    FormatMoney(invoice.Net), FormatMoney(invoice.Vat), FormatMoney(invoice.Gross), invoice.VatRates,
                    invoice.ValidationMessage, invoice.Currency, EppConverter.FormatExchangeRate(invoice.ExchangeRate));
                vtrSalesGrid.Rows[row].Tag = invoice;
                ApplyValidationStyle(vtrSalesGrid.Rows[row], invoice);
            }

            vtrReturnsGrid.Rows.Clear();
            foreach (VtrReturnRecord record in returns)
            {
                int row = vtrReturnsGrid.Rows.Add(record.Selected, record.TransactionEventId, record.OriginalInvoiceNumber, record.ActivityTransactionId,
                    EppConverter.FormatDate(record.Date, dateOrder, dateSeparator), record.Sku, record.Asin, record.Description, FormatQuantity(record.Quantity),
                    record.FromLocation, record.ToLocation);
                vtrReturnsGrid.Rows[row].Tag = record;
            }

            vtrTransfersGrid.Rows.Clear();
            foreach (VtrTransferRecord record in transfers)
            {
                int row = vtrTransfersGrid.Rows.Add(record.Selected, record.TransactionEventId, EppConverter.FormatDate(record.DepartDate, dateOrder, dateSeparator),
                    EppConverter.FormatDate(record.ArrivalDate, dateOrder, dateSeparator), record.FromLocation, record.ToLocation,
                    record.Sku, record.Asin, FormatQuantity(record.Quantity));
                vtrTransfersGrid.Rows[row].Tag = record;
            }
            suppressGridEvents = false;
            AutoFitGrid(vtrSalesGrid);
            AutoFitGrid(vtrReturnsGrid);
            AutoFitGrid(vtrTransfersGrid);
            UpdateSelectionInfo();
        }

        /// <summary>
        /// A null value never matches; callers pass only a non-empty trimmed filter.
        /// </summary>
        private static bool Contains(string value, string filter)
        {
            return (value ?? "").IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Always uses Polish formatting regardless of the system culture: 1234.5 becomes "1
        /// 234,50", with a space-like group separator and a decimal comma.
        /// </summary>
        private static string FormatMoney(decimal value)
        {
            return value.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pl-PL"));
        }

        private static string FormatMoney(decimal value, bool available)
        {
            return available ? FormatMoney(value) : "";
        }

        /// <summary>
        /// Sizing to all cell contents replaces the widths set when the columns were created; a
        /// grid without columns is skipped.
        /// </summary>
        private static void AutoFitGrid(DataGridView grid)
        {
            if (grid.Columns.Count == 0) return;
            grid.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
        }

        /// <summary>
        /// Shows up to four decimals and drops trailing zeros, in Polish format: 2.5000 shows as
        /// "2,5" and 3 as "3".
        /// </summary>
        private static string FormatQuantity(decimal value)
        {
            return value.ToString("0.####", System.Globalization.CultureInfo.GetCultureInfo("pl-PL"));
        }

        /// <summary>
        /// Reacts only to user edits of the checkbox column (column 0) outside bulk updates. It
        /// copies the new value to the row's record and refreshes the counters. A null cell value
        /// counts as unchecked.
        /// </summary>
        private void GridCellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (suppressGridEvents || e.RowIndex < 0 || e.ColumnIndex != 0) return;
            DataGridView grid = sender as DataGridView;
            if (grid == null || e.RowIndex >= grid.Rows.Count) return;
            object value = grid.Rows[e.RowIndex].Cells[0].Value;
            SetRecordSelection(grid.Rows[e.RowIndex].Tag, value != null && Convert.ToBoolean(value));
            UpdateSelectionInfo();
        }

        /// <summary>
        /// Checks or unchecks only the rows in the active grid, which are the rows left after
        /// filtering. Records hidden by a filter or on other tabs keep their state. Cell writes are
        /// made with events suppressed, and the counters are refreshed once at the end.
        /// </summary>
        private void SetVisibleSelection(bool selected)
        {
            DataGridView grid = GetActiveGrid();
            suppressGridEvents = true;
            foreach (DataGridViewRow row in grid.Rows)
            {
                SetRecordSelection(row.Tag, selected);
                row.Cells[0].Value = selected;
            }
            suppressGridEvents = false;
            UpdateSelectionInfo();
        }

        private DataGridView GetActiveGrid()
        {
            // For EDI++ the grid of the current tab is returned, with the index clamped to 0
            // through 4, so having no tab selected (-1) falls back to the invoices tab.
            if (loadedVtr == null && inputTypeBox.SelectedIndex == 0 && eppTabs.Visible) return EppGrids().ElementAt(Math.Max(0, Math.Min(eppTabs.SelectedIndex, 4)));
            if (loadedVtr == null) return invoiceGrid;
            if (vtrTabs.SelectedIndex == 1) return vtrReturnsGrid;
            if (vtrTabs.SelectedIndex == 2) return vtrTransfersGrid;
            return vtrSalesGrid;
        }

        /// <summary>
        /// Accepts any Tag object and sets Selected on whichever record type it is. Group records
        /// also store their state by SourceId, so the next regrouping keeps it.
        /// </summary>
        private void SetRecordSelection(object record, bool selected)
        {
            InvoiceRecord invoice = record as InvoiceRecord;
            if (invoice != null)
            {
                invoice.Selected = selected;
                if ((invoice.SourceId ?? "").StartsWith("MARKETPLACE-GROUP|", StringComparison.OrdinalIgnoreCase)) marketplaceGroupSelection[invoice.SourceId] = selected;
            }
            VtrReturnRecord returnRecord = record as VtrReturnRecord;
            if (returnRecord != null) returnRecord.Selected = selected;
            VtrTransferRecord transferRecord = record as VtrTransferRecord;
            if (transferRecord != null) transferRecord.Selected = selected;
        }

        /// <summary>
        /// Updates the count label and the enabled state of the export, send and EDI++ menu
        /// actions. Counting depends on the source. API data counts selected rows among visible
        /// rows. File data counts across the whole list, including filtered-out records, using the
        /// grouped view for marketplaces. VTR data counts the list of the current tab. For example,
        /// 10 EDI++ invoices with 4 visible on the tab and 6 checked give "Widoczne: 4 Zaznaczone:
        /// 6 z 10".
        /// </summary>
        private void UpdateSelectionInfo()
        {
            if (loaded == null && loadedVtr == null && loadedFakturownia == null)
            {
                selectionInfo.Text = "Nie wczytano danych";
                exportButton.Enabled = false;
                apiButton.Enabled = false;
                eppExportItem.Enabled = false;
                return;
            }

            DataGridView activeGrid = GetActiveGrid();
            int selected;
            int total;
            if (loadedFakturownia != null)
            {
                selected = GetVisibleFakturowniaInvoices().Count(i => i.Selected);
                total = activeGrid.Rows.Count;
            }
            else if (loadedVtr == null)
            {
                IList<InvoiceRecord> invoices = inputTypeBox.SelectedIndex >= 3 && inputTypeBox.SelectedIndex <= 5 ? marketplaceViewInvoices : loaded.Invoices;
                selected = invoices.Count(i => i.Selected);
                total = invoices.Count;
            }
            else if (vtrTabs.SelectedIndex == 1)
            {
                selected = loadedVtr.Returns.Count(i => i.Selected);
                total = loadedVtr.Returns.Count;
            }
            else if (vtrTabs.SelectedIndex == 2)
            {
                selected = loadedVtr.Transfers.Count(i => i.Selected);
                total = loadedVtr.Transfers.Count;
            }
            else
            {
                selected = loadedVtr.Invoices.Count(i => i.Selected);
                total = loadedVtr.Invoices.Count;
            }
            selectionInfo.Text = "Widoczne: " + activeGrid.Rows.Count + "    Zaznaczone: " + selected + " z " + total;
            // VTR export is enabled if anything is selected in any of its three lists, since one
            // export writes all three files.
            exportButton.Enabled = loadedFakturownia != null ? selected > 0
                : loadedVtr == null ? selected > 0
                : loadedVtr.Invoices.Any(i => i.Selected) || loadedVtr.Returns.Any(i => i.Selected) || loadedVtr.Transfers.Any(i => i.Selected);
            // In the OSS edition the send button also stays off while a download holds loadButton
            // disabled.
            apiButton.Enabled = GetSelectedInvoicesForApi().Count > 0 && (!OssEdition.Enabled || loadButton.Enabled);
            eppExportItem.Enabled = GetActiveGrid().Rows.Cast<DataGridViewRow>().Any(row => row.Tag is InvoiceRecord && ((InvoiceRecord)row.Tag).Selected);
        }
        private IEnumerable<InvoiceRecord> GetVisibleFakturowniaInvoices() { return invoiceGrid.Rows.Cast<DataGridViewRow>().Select(row => row.Tag).OfType<InvoiceRecord>(); }

        /// <summary>
        /// Builds the list of records to send. In the OSS edition these are visible, checked rows
        /// that OssEdition.IsInvoice accepts. Otherwise they are visible checked rows for API data,
        /// all checked VTR invoices, or checked file records, using the grouped view for
        /// marketplaces. Records of type "PF" are always left out.
        /// </summary>
        private List<InvoiceRecord> GetSelectedInvoicesForApi()
        {
            if (OssEdition.Enabled) return loadedFakturownia == null ? new List<InvoiceRecord>() : GetVisibleFakturowniaInvoices().Where(i => i.Selected && OssEdition.IsInvoice(i)).ToList();
            IEnumerable<InvoiceRecord> source = Enumerable.Empty<InvoiceRecord>();
            if (loadedFakturownia != null) source = GetVisibleFakturowniaInvoices();
            else if (loadedVtr != null) source = loadedVtr.Invoices;
            else if (loaded != null) { source = inputTypeBox.SelectedIndex >= 3 && inputTypeBox.SelectedIndex <= 5 ? marketplaceViewInvoices : loaded.Invoices; }
            return source.Where(i => i.Selected && i.Type != "PF").ToList();
        }

        /// <summary>
        /// Sends the selected records to wFirma as documents of the matched client. It checks, in
        /// order: a non-empty selection, a connection, a uniquely matched client, the order-number
        /// option for marketplaces, OSS evidence and complete VTR documents. It then verifies the
        /// connection, prepares the batch, and asks for confirmation with the license cost. Send
        /// results are recorded on the rows even when sending stops part way.
        /// </summary>
        private void SendSelectedToWfirma()
        {
            List<InvoiceRecord> selected = GetSelectedInvoicesForApi();
            int sentCountResult = 0;
            int duplicateCountResult = 0;
            if (selected.Count == 0)
            {
                ShowError(OssEdition.Enabled ? "Zaznacz co najmniej jedną fakturę OSS do wysłania." : "Zaznacz co najmniej jeden dokument do wysłania. Proformy są pomijane.");
                return;
            }
            if (!HasWfirmaConnection())
            {
                ShowError(OssEdition.Enabled ? "Połącz konto wFirma przez OAuth w Ustawieniach aplikacji." : "Uzupełnij appKey, accessKey i secretKey w Ustawieniach.");
                return;
            }
            if (matchedWfirmaCompany == null || string.IsNullOrWhiteSpace(matchedWfirmaCompany.Id))
            {
                ShowError("Nie dopasowano jednoznacznie klienta BR wFirma po NIP. Pobierz klientów w menu „Ustawienia → BR wFirma” i sprawdź NIP w imporcie.");
                return;
            }
            if (inputTypeBox.SelectedIndex >= 3 && inputTypeBox.SelectedIndex <= 5 && !marketplaceOrderAsInvoice.Checked)
            {
                ShowError("Dla danych marketplace zaznacz opcję „Nr zamówienia = Nr faktury” przed wysłaniem do wFirma.");
                return;
            }
            try
            {
                if (OssEdition.Enabled) OssEvidence.Validate(ossEvidence);
                if (loadedVtr != null)
                {
                    // A VTR document may span several VAT rows. Once any row of a document is
                    // selected, an unselected row with the same document key stops the send, so no
                    // document is sent in part.
                    var allowedVatGroups = new HashSet<string>(selected.Select(WfirmaInvoiceApi.VtrDocumentKey).Where(key => key != null), StringComparer.OrdinalIgnoreCase);
                    InvoiceRecord hiddenVtr = loadedVtr.Invoices.FirstOrDefault(i => !i.Selected && allowedVatGroups.Contains(WfirmaInvoiceApi.VtrDocumentKey(i)));
                    if (hiddenVtr != null) throw new InvalidOperationException("Zaznacz wszystkie wiersze VAT dokumentu „" + hiddenVtr.InvoiceNumber + "” przed wysłaniem z Amazon VTR.");
                }
                EnsureWfirmaConnectionVerified();
                List<WfirmaVatMatrixRow> matrix = WfirmaApi.LoadVatMatrix(wfirmaAccountId);
                WfirmaPreparedBatch batch = WfirmaInvoiceApi.PrepareBatch(selected, matchedWfirmaCompany, matrix, nonEuAsExport,
                    inputTypeBox.SelectedIndex == 0 && includeTypeInNumber.Checked, OssEdition.Enabled ? ossEvidence : null);
                // At most 12 errors are listed. For example, 15 errors show 12 lines and then "…i
                // 3 kolejnych błędów."
                if (batch.Errors.Count > 0)
                {
                    throw new InvalidOperationException("Nie można rozpocząć wysyłki:\r\n\r\n" + string.Join("\r\n", batch.Errors.Take(12).Select(e => "• " + e).ToArray())
                        + (batch.Errors.Count > 12 ? "\r\n• …i " + (batch.Errors.Count - 12) + " kolejnych błędów." : ""));
                }
                string proceduresText = string.Join(", ", batch.Items.GroupBy(i => i.ProcedureLabel).Select(g => g.Key + ": " + g.Count()).ToArray());
                // Gross totals are summed per currency, uppercased, with a blank currency counted
                // as PLN. For example, two EUR orders of 100 and 50.5 show as "150,50 EUR".
                string grossText = string.Join(", ", selected.GroupBy(i => string.IsNullOrWhiteSpace(i.Currency) ? "PLN" : i.Currency.ToUpperInvariant())
                    .Select(g => g.Sum(i => i.Gross).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pl-PL")) + " " + g.Key).ToArray());
                string confirmationQuote;
                DialogResult confirmed;
                // The license lock is held from the cost quote through the send itself, so both
                // run under the same lock.
                using (license.Lock())
                {
                    confirmationQuote = license.ConfirmCost("api", batch.Items.Count);
                    confirmed = MessageBox.Show(this,
                        "Dokumenty zostaną dodane do firmy:\r\n" + matchedWfirmaCompany.Name + " (ID " + matchedWfirmaCompany.Id + ")\r\n\r\n"
                        + "Rodzaj dokumentu: Inny przychód\r\n"
                        + "Liczba dokumentów: " + batch.Items.Count + "\r\n"
                        + "Procedury: " + proceduresText + "\r\n"
                        + "Wartość brutto: " + grossText + "\r\n\r\n"
                        + confirmationQuote + "\r\n\r\n"
                        + "Wysyłka tworzy dokumenty w wFirma i nie może zostać automatycznie cofnięta. Kontynuować?", "Potwierdź wysyłkę do wFirma", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                    if (confirmed != DialogResult.Yes) return;
                    using (var sendForm = new WfirmaSendForm(batch.Items, wfirmaAccessKey, wfirmaSecretKey, wfirmaAppKey, license))
                    {
                        sendForm.ShowDialog(this);
                        sentCountResult = sendForm.SentCount;
                        duplicateCountResult = sendForm.DuplicateCount;
                        // Results are stored before the success check, so documents sent before a
                        // failure keep their status after the next grid rebuild.
                        RememberMarketplaceApiResults(batch.Items);
                        RefreshApiStatusesOnVisibleRows();
                        if (!sendForm.Succeeded)
                            throw new InvalidOperationException("Wysłano " + sendForm.SentCount + ", pominięto duplikatów: " + sendForm.DuplicateCount + ". Wysyłka została zatrzymana przy dokumencie „" + sendForm.FailedInvoiceNumber + "”.\r\n\r\n" + sendForm.FailureMessage + "\r\n\r\nSprawdź „Ustawienia → Logi” przed ponowieniem wysyłki.");
                    }
                }
                status.Text = "wFirma: wysłano " + sentCountResult + ", pominięto duplikatów: " + duplicateCountResult + ". Szczegóły są dostępne w „Ustawienia → Logi”.";
                status.ForeColor = SuccessColor;
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
            finally
            {
                UpdateSelectionInfo();
            }
        }

        /// <summary>
        /// Only group records need this, because PopulateGrid rebuilds them; single records keep
        /// their send state on the object itself.
        /// </summary>
        private void RememberMarketplaceApiResults(IEnumerable<WfirmaPreparedInvoice> items)
        {
            foreach (WfirmaPreparedInvoice item in items ?? Enumerable.Empty<WfirmaPreparedInvoice>())
            {
                InvoiceRecord source = item.Source; if (source == null || !(source.SourceId ?? "").StartsWith("MARKETPLACE-GROUP|", StringComparison.OrdinalIgnoreCase)) continue;
                marketplaceApiResults[source.SourceId] = new WfirmaApiDisplayResult { State = source.ApiSendState, Message = source.ApiSendMessage, InvoiceId = source.WfirmaInvoiceId };
            }
        }

        /// <summary>
        /// Updates the status cell and colors of existing rows in place, so filters and scroll
        /// position are kept; rows without an invoice record are skipped.
        /// </summary>
        private void RefreshApiStatusesOnVisibleRows()
        {
            IEnumerable<DataGridView> grids = new[] { invoiceGrid, vtrSalesGrid }.Concat(EppGrids()).Distinct();
            foreach (DataGridView grid in grids)
            {
                foreach (DataGridViewRow row in grid.Rows)
                {
                    InvoiceRecord invoice = row.Tag as InvoiceRecord;
                    if (invoice == null) continue;
                    if (grid.Columns.Contains("WfirmaStatus")) row.Cells["WfirmaStatus"].Value = invoice.ApiStatusLabel;
                    ApplyValidationStyle(row, invoice);
                }
            }
        }

        /// <summary>
        /// Writes the selected records to CSV in the output folder. API data gives one file named
        /// after the company and the downloaded range. File data gives one file named after the
        /// input file, ending in _VAT for EDI++ and _eksport otherwise. VTR data gives three files.
        /// Each write goes through WriteLicensedFiles, so it is charged and confirmed, and through
        /// SaveExportAtomically. Declining the cost ends the export without a message.
        /// </summary>
        private void ExportClicked(object sender, EventArgs e)
        {
            if (OssEdition.Enabled) return;
            if (loaded == null && loadedVtr == null && loadedFakturownia == null)
            {
                ShowError("Najpierw wczytaj plik lub pobierz faktury.");
                return;
            }
            if (string.IsNullOrWhiteSpace(outputPath.Text))
            {
                ShowError("Wskaż folder, w którym mają zostać zapisane pliki CSV.");
                return;
            }
            try
            {
                exportButton.Enabled = false;
                status.Text = "Eksportowanie zaznaczonych danych...";
                status.ForeColor = Color.FromArgb(74, 85, 104);
                string directory = Path.GetFullPath(outputPath.Text);

                if (loadedFakturownia != null)
                {
                    var selected = GetVisibleFakturowniaInvoices().Where(i => i.Selected).ToList();
                    if (selected.Count == 0) throw new InvalidOperationException("Zaznacz co najmniej jedną fakturę.");
                    FakturowniaCompany company = companyBox.SelectedItem as FakturowniaCompany;
                    string companyName = company == null ? "firma" : company.Name;
                    string range = loadedFakturownia.DateFrom.ToString("yyyyMMdd") + "-" + loadedFakturownia.DateTo.ToString("yyyyMMdd");
                    string outputFile = Path.Combine(directory, "Fakturownia_" + SafeFileName(companyName) + "_" + range + ".csv");
                    ConversionResult result = null;
                    // The estimated units are the number of VAT breakdown lines; the write returns
                    // the real row count, which is what the license is charged.
                    if (!WriteLicensedFiles(selected.Sum(i => i.VatBreakdown.Count), () =>
                    {
                        SaveExportAtomically(outputFile, staging => result = EppConverter.ExportCsv(selected, staging, "Fakturownia API", false, dateOrder, dateSeparator));
                        return result.RowCount;
                    })) return;
                    status.Text = "Zapisano " + result.DocumentCount + " dokumentów z Fakturowni.";
                    status.ForeColor = SuccessColor;
                    MessageBox.Show(this, "Zapisano plik CSV:\r\n" + outputFile +
                        "\r\n\r\nDokumenty: " + result.DocumentCount + "\r\nWiersze CSV: " + result.RowCount,
                        "Eksport zakończony", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else if (loadedVtr == null)
                {
                    string sourceName = Path.GetFileNameWithoutExtension(inputPath.Text);
                    bool marketplaceMode = inputTypeBox.SelectedIndex >= 3 && inputTypeBox.SelectedIndex <= 5;
                    IEnumerable<InvoiceRecord> sourceInvoices = marketplaceMode ? marketplaceViewInvoices : loaded.Invoices;
                    var selected = sourceInvoices.Where(i => i.Selected).ToList();
                    if (selected.Count == 0) throw new InvalidOperationException(marketplaceMode ? "Zaznacz co najmniej jedno zamówienie lub zestawienie." : "Zaznacz co najmniej jedną fakturę.");
                    string outputFile = Path.Combine(directory, sourceName + (inputTypeBox.SelectedIndex == 0 ? "_VAT.csv" : "_eksport.csv"));
                    ConversionResult result = null;
                    if (!WriteLicensedFiles(selected.Sum(i => i.VatBreakdown.Count), () =>
                    {
                        // The number column is labeled as order number only for marketplace data
                        // without the order-number option, matching the grid header.
                        SaveExportAtomically(outputFile, staging => result = EppConverter.ExportCsv(selected, staging, loaded.FormatVersion,
                            inputTypeBox.SelectedIndex == 0 && includeTypeInNumber.Checked, dateOrder, dateSeparator, marketplaceMode && !marketplaceOrderAsInvoice.Checked ? "Nr zamówienia" : "Nr faktury"));
                        return result.RowCount;
                    })) return;
                    status.Text = "Zapisano " + result.DocumentCount + " dokumentów i " + result.RowCount + " wierszy CSV.";
                    status.ForeColor = SuccessColor;
                    MessageBox.Show(this, "Zapisano plik CSV:\r\n" + outputFile +
                        "\r\n\r\nDokumenty: " + result.DocumentCount + "\r\nWiersze CSV: " + result.RowCount,
                        "Eksport zakończony", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    string sourceName = Path.GetFileNameWithoutExtension(inputPath.Text);
                    var selectedInvoices = loadedVtr.Invoices.Where(i => i.Selected).ToList();
                    var selectedReturns = loadedVtr.Returns.Where(i => i.Selected).ToList();
                    var selectedTransfers = loadedVtr.Transfers.Where(i => i.Selected).ToList();
                    if (selectedInvoices.Count + selectedReturns.Count + selectedTransfers.Count == 0) throw new InvalidOperationException("Zaznacz co najmniej jeden rekord do eksportu.");
                    string invoicesFile = GetVtrOutputPath(directory, sourceName, 0);
                    string returnsFile = GetVtrOutputPath(directory, sourceName, 1);
                    string transfersFile = GetVtrOutputPath(directory, sourceName, 2);
                    ConversionResult invoicesResult = null, returnsResult = null, transfersResult = null;
                    // The VTR estimate counts sales VAT lines plus one unit per selected return
                    // and transfer.
                    if (!WriteLicensedFiles(selectedInvoices.Sum(i => i.VatBreakdown.Count) + selectedReturns.Count + selectedTransfers.Count, () =>
                    {
                        SaveExportAtomically(invoicesFile, staging => invoicesResult = VtrConverter.ExportInvoicesCsv(selectedInvoices, staging, dateOrder, dateSeparator));
                        // Progress is recorded after each file, so if a later file fails,
                        // WriteLicensedFiles can settle the license with the rows already written.
                        license.RecordProgress(invoicesResult.RowCount);
                        // All three files are written even when a list has no selected records.
                        SaveExportAtomically(returnsFile, staging => returnsResult = VtrConverter.ExportReturnsCsv(selectedReturns, staging, dateOrder, dateSeparator));
                        license.RecordProgress(invoicesResult.RowCount + returnsResult.RowCount);
                        SaveExportAtomically(transfersFile, staging => transfersResult = VtrConverter.ExportTransfersCsv(selectedTransfers, staging, dateOrder, dateSeparator));
                        return invoicesResult.RowCount + returnsResult.RowCount + transfersResult.RowCount;
                    })) return;
                    status.Text = "Zapisano trzy pliki CSV w wybranym folderze.";
                    status.ForeColor = SuccessColor;
                    MessageBox.Show(this, "Zapisano trzy pliki CSV w folderze:\r\n" + directory +
                        "\r\n\r\nSprzedaż i refundy: " + invoicesResult.RowCount + "\r\nZwroty towaru: " + returnsResult.RowCount + "\r\nRuchy magazynowe: " + transfersResult.RowCount,
                        "Eksport zakończony", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
            finally
            {
                UpdateSelectionInfo();
            }
        }
        /// <summary>
        /// Exports the checked invoice rows of the active grid, so rows hidden by filters or on
        /// other tabs are left out, to an EDI++ file. The export form builds the file contents
        /// first. A save dialog then picks the path, and the write is charged per exported position
        /// and saved atomically.
        /// </summary>
        private void ExportEppClicked(object sender, EventArgs e)
        {
            if (OssEdition.Enabled) return;
            var selected = GetActiveGrid().Rows.Cast<DataGridViewRow>().Select(row => row.Tag as InvoiceRecord)
                .Where(invoice => invoice != null && invoice.Selected).ToList();
            if (selected.Count == 0) return;
            try
            {
                // Index 3 or higher means a marketplace source here, since API data is index 2.
                bool orderAsInvoice = inputTypeBox.SelectedIndex >= 3 && marketplaceOrderAsInvoice.Checked;
                var export = new EppAccountingExport(selected, orderAsInvoice, matchedWfirmaCompany, userNip, nonEuAsExport);
                byte[] exportedFile; using (var form = new EppExportForm(export)) { if (form.ShowDialog(this) != DialogResult.OK) return; exportedFile = form.Contents; }
                using (var dialog = new SaveFileDialog())
                {
                    dialog.Filter = "EDI++ (*.epp)|*.epp";
                    dialog.DefaultExt = "epp";
                    dialog.AddExtension = true;
                    dialog.FileName = "Eksport_EDI_" + export.Version.Replace('.', '_') + ".epp";
                    if (Directory.Exists(outputPath.Text)) dialog.InitialDirectory = outputPath.Text;
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    int positions = export.ExportedPositions;
                    if (!WriteLicensedFiles(positions, () => { SaveExportAtomically(dialog.FileName, staging => File.WriteAllBytes(staging, exportedFile)); return positions; })) return;
                    status.Text = "Zapisano " + export.Rows.Count + " dokumentów w EDI++ " + export.Version + ".";
                    status.ForeColor = SuccessColor;
                }
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Asks for confirmation of the cost for a given number of units under the license lock,
        /// then starts the license operation and runs the write. If the write throws, the operation
        /// is completed with the positions recorded so far and the exception passes on. If only
        /// completing fails, the file is already written, so the message says so. It returns false
        /// only when the user declines.
        /// </summary>
        private bool WriteLicensedFiles(int units, Func<int> write)
        {
            using (license.Lock())
            {
                string message = license.ConfirmCost("file", units);
                if (MessageBox.Show(this, message + "\r\n\r\nZapisać plik?", "Eksport pliku", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return false;
                license.Begin("file", units, "");
                int actual;
                try { actual = write(); }
                catch { license.Complete(license.RecordedPositions); throw; }
                try { license.Complete(actual); }
                catch (Exception ex) { throw new InvalidOperationException("Plik zapisano. Rozliczenie kredytów czeka na ponowienie. " + ex.Message); }
                return true;
            }
        }
        /// <summary>
        /// Writes to a uniquely named temporary file next to the target, then replaces or moves it
        /// into place. A failure during writing leaves an existing target untouched. The finally
        /// block deletes the temporary file if it is still there, for example after the write
        /// threw.
        /// </summary>
        private static void SaveExportAtomically(string path, Action<string> write)
        {
            string stagingPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { write(stagingPath); if (File.Exists(path)) File.Replace(stagingPath, path, null); else File.Move(stagingPath, path); }
            finally { if (File.Exists(stagingPath)) File.Delete(stagingPath); }
        }
        /// <summary>
        /// Replaces each character not allowed in file names with '_'; null or a blank result
        /// becomes "firma".
        /// </summary>
        private static string SafeFileName(string value)
        {
            string safe = value ?? "firma";
            foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
            return string.IsNullOrWhiteSpace(safe) ? "firma" : safe.Trim();
        }

        /// <summary>
        /// Accepts any dropped file list with a copy effect; the extension is checked only on drop.
        /// </summary>
        private void OnDragEnter(object sender, DragEventArgs e)
        {
            if (OssEdition.Enabled) return;
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
        }

        /// <summary>
        /// Only the first dropped file is used. A .csv or .txt file is sniffed for its source, .epp
        /// selects EDI++, and any other extension loads with the type already selected. Changing
        /// the type first clears old data through OnInputTypeChanged.
        /// </summary>
        private void OnDragDrop(object sender, DragEventArgs e)
        {
            if (OssEdition.Enabled) return;
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files != null && files.Length > 0)
            {
                if (Path.GetExtension(files[0]).Equals(".csv", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(files[0]).Equals(".txt", StringComparison.OrdinalIgnoreCase)) inputTypeBox.SelectedIndex = DetectCsvSource(files[0]);
                else if (Path.GetExtension(files[0]).Equals(".epp", StringComparison.OrdinalIgnoreCase)) inputTypeBox.SelectedIndex = 0;
                SetInputPath(files[0]);
                LoadSelectedFile();
            }
        }

        /// <summary>
        /// Guesses the CSV source from its first two lines. A first line starting with the Allegro
        /// header gives 3. A second line with both the order number and sale price titles gives 4.
        /// A semicolon-separated first line with date_inserted and order_number gives 5. Anything
        /// else gives 1, the VTR report, including files that cannot be read.
        /// </summary>
        private static int DetectCsvSource(string path)
        {
            try
            {
                using (var reader = new StreamReader(path, Encoding.UTF8, true))
                {
                    string firstLine = reader.ReadLine() ?? "";
                    string secondLine = reader.ReadLine() ?? "";
                    if (firstLine.StartsWith("Type,OrderId,SellerId,SellerLogin", StringComparison.OrdinalIgnoreCase)) return 3;
                    if (secondLine.IndexOf("Nr zamówienia", StringComparison.OrdinalIgnoreCase) >= 0 && secondLine.IndexOf("Cena sprzedaży", StringComparison.OrdinalIgnoreCase) >= 0) return 4;
                    if (firstLine.StartsWith("date_inserted;order_number;", StringComparison.OrdinalIgnoreCase)) return 5;
                }
            }
            catch { }
            return 1;
        }

        /// <summary>
        /// Shows the message both in the status bar, in red so the success timer leaves it alone,
        /// and in a modal error box.
        /// </summary>
        private void ShowError(string message)
        {
            status.Text = message;
            status.ForeColor = Color.FromArgb(180, 45, 45);
            MessageBox.Show(this, message, "Nie udało się wykonać operacji", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
