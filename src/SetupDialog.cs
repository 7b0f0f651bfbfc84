/*
 * Provides a modal WinForms configuration dialog for the payment plugin. The public constructor
 * fills the controls with the current settings, and after the dialog closes the caller reads the
 * edited values back through read-only properties. The checkbox and radio handlers keep dependent
 * controls enabled or disabled to match. Each numeric getter falls back to the same default that
 * the constructor writes when the stored value is not positive. OnFormClosing blocks an OK close
 * until the required fields are filled in and the timeout is valid. Tip rows are converted to and
 * from a single string through TipSuggestion.DeserializeList and SerializeList.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;

namespace NordeTia
{
    [System.ComponentModel.DesignerCategory("Form")]
    internal class SetupDialog : Form
    {
        private TabControl tabControl;
        private TabPage tabSettings;
        private TabPage tabScreen;
        private TabPage tabInfo;
        private Label lblAppKey;
        private TextBox txtAppKey;
        private Label lblTerminal;
        private TextBox txtTerminal;
        private GroupBox grpTerminalUse;
        private RadioButton rdoSerial;
        private RadioButton rdoLabel;
        private Label lblSemiUrl;
        private TextBox txtSemiUrl;
        private Label lblTimeout;
        private TextBox txtTimeout;
        private Label lblPingInterval;
        private TextBox txtPingInterval;
        private Label lblPingMaxFailures;
        private TextBox txtPingMaxFailures;
        private Label lblWelcomeScreen;
        private TextBox txtWelcomeScreen;
        private Label lblDeclineScreen;
        private TextBox txtDeclineScreen;
        private Label lblDeclineTimeout;
        private TextBox txtDeclineTimeout;
        private CheckBox chkEnableCartDisplay;
        private Label lblCartMaxItems;
        private TextBox txtCartMaxItems;
        private Label lblReceiptType;
        private ComboBox cboReceiptType;
        private RichTextBox rtbInfo;
        private PictureBox picLogo;
        private TabPage tabTips;
        private CheckBox chkEnableTips;
        private GroupBox grpTipMode;
        private RadioButton rdoTipTerminal;
        private RadioButton rdoTipCustom;
        private Label lblTipSuggestions;
        private DataGridView dgvTips;
        private DataGridViewTextBoxColumn colTipName;
        private DataGridViewComboBoxColumn colTipType;
        private DataGridViewTextBoxColumn colTipValue;
        private Button btnAddTip;
        private Button btnRemoveTip;
        private CheckBox chkTipBeforeTax;
        private CheckBox chkEnableLog;
        private Button btnOk;
        private Button btnCancel;

        public string AppKey       { get { return txtAppKey.Text.Trim(); }  }
        public string Terminal     { get { return txtTerminal.Text.Trim(); } }
        /// <summary>
        /// Any choice other than the Label radio reports "serial". The constructor checks only for
        /// "serial", so a null or unknown stored value opens with Label selected and comes back as
        /// "label".
        /// </summary>
        public string TerminalSearchBy { get { return rdoLabel.Checked ? "label" : "serial"; } }
        public string SemiUrl      { get { return txtSemiUrl.Text.Trim(); }   }
        public string WelcomeScreen { get { return txtWelcomeScreen.Text.Trim(); } }
        public string DeclineScreen { get { return txtDeclineScreen.Text.Trim(); } }
        public bool   EnableLog    { get { return chkEnableLog.Checked; }    }

        public int Timeout
        {
            get
            {
                int v;
                // Empty, non-numeric, overflowing or non-positive text gives 30. For example, "0"
                // gives 30 and "abc" gives 30. The key filter stops typed letters, but pasted text
                // still reaches this parse.
                return int.TryParse(txtTimeout.Text.Trim(), out v) && v > 0 ? v : 30;
            }
        }

        public int DeclineTimeout
        {
            get
            {
                int v;
                return int.TryParse(txtDeclineTimeout.Text.Trim(), out v) && v > 0 ? v : 5;
            }
        }

        public bool EnableTips     { get { return chkEnableTips.Checked; }   }
        public bool EnableCartDisplay { get { return chkEnableCartDisplay.Checked; } }

        public int CartDisplayMaxItems
        {
            get
            {
                int v;
                return int.TryParse(txtCartMaxItems.Text.Trim(), out v) && v > 0 ? v : 10;
            }
        }

        /// <summary>
        /// This is the index into None, Merchant, Customer and Both, so 0 through 3. It is -1 only
        /// when no item was ever selected, which the public constructor prevents.
        /// </summary>
        public int ReceiptType       { get { return cboReceiptType.SelectedIndex; } }

        public int PingInterval
        {
            get
            {
                int v;
                return int.TryParse(txtPingInterval.Text.Trim(), out v) && v > 0 ? v : 60;
            }
        }

        public int PingMaxFailures
        {
            get
            {
                int v;
                return int.TryParse(txtPingMaxFailures.Text.Trim(), out v) && v > 0 ? v : 3;
            }
        }

        public string TipMode
        {
            get { return rdoTipCustom.Checked ? "custom" : "terminal"; }
        }

        public bool TipBeforeTax   { get { return chkTipBeforeTax.Checked; } }

        /// <summary>
        /// Builds the serialized tip list from the grid. A row is kept only when its trimmed name
        /// is not empty and its value parses to a positive integer. A missing type counts as
        /// "Amount". For example, ("Ten", "Percentage", "10") becomes a 10 percent option, while
        /// ("", "Amount", "100") and ("Big", "Amount", "1.5") are dropped.
        /// </summary>
        public string TipSuggestions
        {
            get
            {
                var list = new List<TipSuggestion>();
                foreach (DataGridViewRow row in dgvTips.Rows)
                {
                    if (row.IsNewRow) continue;
                    string name  = (row.Cells[0].Value ?? string.Empty).ToString().Trim();
                    string type  = (row.Cells[1].Value ?? "Amount").ToString();
                    int    value = 0;
                    // When parsing fails, TryParse leaves value at 0, so that row is removed by
                    // the positive check below.
                    int.TryParse((row.Cells[2].Value ?? string.Empty).ToString(), out value);
                    if (!string.IsNullOrEmpty(name) && value > 0)
                    {
                        list.Add(new TipSuggestion
                        {
                            Name         = name,
                            IsPercentage = type == "Percentage",
                            Value        = value
                        });
                    }
                }
                return TipSuggestion.SerializeList(list);
            }
        }

        // Keep parameterless constructor for WinForms designer
        private SetupDialog()
        {
            InitializeComponent();
            LoadLogo();
        }

        public SetupDialog(string appKey, string terminal, string terminalSearchBy,
                           string semiUrl, int timeout, bool enableLog,
                           string welcomeScreen, string declineScreen, int declineTimeout,
                           bool enableTips, string tipMode, string tipSuggestions, bool tipBeforeTax,
                           bool enableCartDisplay, int cartDisplayMaxItems,
                           int pingInterval, int pingMaxFailures, int receiptType,
                           string stationId)
        {
            InitializeComponent();
            LoadLogo();

            // Adds the station id to the title so the station being configured is visible.
            if (!string.IsNullOrEmpty(stationId))
                this.Text = this.Text + "  —  Station " + stationId;

            txtAppKey.Text          = appKey          ?? string.Empty;
            txtTerminal.Text        = terminal        ?? string.Empty;
            chkEnableLog.Checked    = enableLog;
            // Both radios are set explicitly, so exactly one ends up checked whatever string was
            // stored.
            rdoSerial.Checked       = string.Equals(terminalSearchBy, "serial", StringComparison.OrdinalIgnoreCase);
            rdoLabel.Checked        = !rdoSerial.Checked;

            txtSemiUrl.Text         = semiUrl         ?? string.Empty;
            // These defaults match the fallbacks in the property getters, so an unset value shows
            // the same number that will be read back.
            txtTimeout.Text         = timeout > 0 ? timeout.ToString() : "30";
            txtPingInterval.Text    = pingInterval > 0 ? pingInterval.ToString() : "60";
            txtPingMaxFailures.Text = pingMaxFailures > 0 ? pingMaxFailures.ToString() : "3";
            txtWelcomeScreen.Text   = welcomeScreen   ?? string.Empty;
            txtDeclineScreen.Text   = declineScreen   ?? string.Empty;
            txtDeclineTimeout.Text  = declineTimeout > 0 ? declineTimeout.ToString() : "5";

            chkEnableCartDisplay.Checked = enableCartDisplay;
            txtCartMaxItems.Text = cartDisplayMaxItems > 0 ? cartDisplayMaxItems.ToString() : "10";
            // Setting Checked raises CheckedChanged only when the value changes. Leaving it at
            // false fires nothing, so the enabled state is applied directly here.
            UpdateCartControls();

            // An out-of-range stored value opens as 3, which is "Both".
            cboReceiptType.SelectedIndex = (receiptType >= 0 && receiptType <= 3) ? receiptType : 3;

            chkEnableTips.Checked   = enableTips;
            chkTipBeforeTax.Checked = tipBeforeTax;

            // Only "custom", in any letter case, selects custom suggestions. Anything else,
            // including null, selects terminal defaults.
            rdoTipCustom.Checked    = string.Equals(tipMode, "custom", StringComparison.OrdinalIgnoreCase);
            rdoTipTerminal.Checked  = !rdoTipCustom.Checked;
            // This runs after both checkboxes and radios are set, so the tip controls reflect the
            // final combination and not whichever handler fired last.
            UpdateTipControls();

            var items = TipSuggestion.DeserializeList(tipSuggestions);
            foreach (var item in items)
            {
                // The type is written as one of the combo column's own item strings, and the value
                // is written as text for the text column. The getter parses both back.
                dgvTips.Rows.Add(item.Name, item.IsPercentage ? "Percentage" : "Amount", item.Value.ToString());
            }
        }

        /// <summary>
        /// Builds the four tabs and the shared footer. It wires the digit-only key filter to the
        /// five numeric boxes, and pre-selects Label and terminal defaults; the public constructor
        /// then overrides both. The OK and Cancel buttons set DialogResult, which closes the form
        /// and runs OnFormClosing.
        /// </summary>
        private void InitializeComponent()
        {
            tabControl       = new TabControl();
            tabSettings      = new TabPage();
            lblAppKey        = new Label();
            txtAppKey        = new TextBox();
            lblTerminal      = new Label();
            txtTerminal      = new TextBox();
            grpTerminalUse   = new GroupBox();
            rdoSerial        = new RadioButton();
            rdoLabel         = new RadioButton();
            lblSemiUrl       = new Label();
            txtSemiUrl       = new TextBox();
            lblTimeout       = new Label();
            txtTimeout       = new TextBox();
            lblPingInterval  = new Label();
            txtPingInterval  = new TextBox();
            lblPingMaxFailures = new Label();
            txtPingMaxFailures = new TextBox();
            tabScreen        = new TabPage();
            lblWelcomeScreen = new Label();
            txtWelcomeScreen = new TextBox();
            lblDeclineScreen = new Label();
            txtDeclineScreen = new TextBox();
            lblDeclineTimeout = new Label();
            txtDeclineTimeout = new TextBox();
            chkEnableCartDisplay = new CheckBox();
            lblCartMaxItems   = new Label();
            txtCartMaxItems   = new TextBox();
            lblReceiptType    = new Label();
            cboReceiptType    = new ComboBox();
            tabTips          = new TabPage();
            chkEnableTips    = new CheckBox();
            chkTipBeforeTax  = new CheckBox();
            grpTipMode       = new GroupBox();
            rdoTipCustom     = new RadioButton();
            rdoTipTerminal   = new RadioButton();
            lblTipSuggestions = new Label();
            dgvTips          = new DataGridView();
            colTipName       = new DataGridViewTextBoxColumn();
            colTipType       = new DataGridViewComboBoxColumn();
            colTipValue      = new DataGridViewTextBoxColumn();
            btnAddTip        = new Button();
            btnRemoveTip     = new Button();
            tabInfo          = new TabPage();
            picLogo          = new PictureBox();
            rtbInfo          = new RichTextBox();
            chkEnableLog     = new CheckBox();
            btnOk            = new Button();
            btnCancel        = new Button();

            tabControl.SuspendLayout();
            tabSettings.SuspendLayout();
            grpTerminalUse.SuspendLayout();
            tabScreen.SuspendLayout();
            tabTips.SuspendLayout();
            grpTipMode.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dgvTips).BeginInit();
            tabInfo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)picLogo).BeginInit();
            SuspendLayout();

            // ==================== Tab Control ====================
            tabControl.Anchor   = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            tabControl.Controls.Add(tabSettings);
            tabControl.Controls.Add(tabScreen);
            tabControl.Controls.Add(tabTips);
            tabControl.Controls.Add(tabInfo);
            tabControl.Location = new Point(8, 8);
            tabControl.Name     = "tabControl";
            tabControl.SelectedIndex = 0;
            tabControl.Size     = new Size(483, 571);
            tabControl.TabIndex = 0;

            // ==================== tabSettings ====================
            tabSettings.BackColor = Color.FromArgb(236, 242, 248);
            tabSettings.Controls.Add(lblAppKey);
            tabSettings.Controls.Add(txtAppKey);
            tabSettings.Controls.Add(lblTerminal);
            tabSettings.Controls.Add(txtTerminal);
            tabSettings.Controls.Add(grpTerminalUse);
            tabSettings.Controls.Add(lblSemiUrl);
            tabSettings.Controls.Add(txtSemiUrl);
            tabSettings.Controls.Add(lblTimeout);
            tabSettings.Controls.Add(txtTimeout);
            tabSettings.Controls.Add(lblPingInterval);
            tabSettings.Controls.Add(txtPingInterval);
            tabSettings.Controls.Add(lblPingMaxFailures);
            tabSettings.Controls.Add(txtPingMaxFailures);
            tabSettings.Location = new Point(4, 34);
            tabSettings.Name     = "tabSettings";
            tabSettings.Padding  = new Padding(8);
            tabSettings.Size     = new Size(475, 533);
            tabSettings.TabIndex = 0;
            tabSettings.Text     = "Settings";

            // lblAppKey
            lblAppKey.Location  = new Point(10, 16);
            lblAppKey.Name      = "lblAppKey";
            lblAppKey.Size      = new Size(362, 25);
            lblAppKey.TabIndex  = 0;
            lblAppKey.Text      = "App Key:";
            lblAppKey.TextAlign = ContentAlignment.MiddleLeft;

            // txtAppKey
            txtAppKey.Anchor   = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtAppKey.Location = new Point(10, 43);
            txtAppKey.Name     = "txtAppKey";
            txtAppKey.Size     = new Size(452, 31);
            txtAppKey.TabIndex = 1;

            // lblTerminal
            lblTerminal.Location  = new Point(10, 86);
            lblTerminal.Name      = "lblTerminal";
            lblTerminal.Size      = new Size(362, 25);
            lblTerminal.TabIndex  = 2;
            lblTerminal.Text      = "Terminal (serial number or label):";
            lblTerminal.TextAlign = ContentAlignment.MiddleLeft;

            // txtTerminal
            txtTerminal.Anchor   = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtTerminal.Location = new Point(10, 114);
            txtTerminal.Name     = "txtTerminal";
            txtTerminal.Size     = new Size(452, 31);
            txtTerminal.TabIndex = 3;

            // grpTerminalUse
            grpTerminalUse.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            grpTerminalUse.Controls.Add(rdoSerial);
            grpTerminalUse.Controls.Add(rdoLabel);
            grpTerminalUse.Location = new Point(10, 152);
            grpTerminalUse.Name     = "grpTerminalUse";
            grpTerminalUse.Size     = new Size(452, 110);
            grpTerminalUse.TabIndex = 4;
            grpTerminalUse.TabStop  = false;
            grpTerminalUse.Text     = "Search terminal by";

            // rdoSerial
            rdoSerial.AutoSize  = true;
            rdoSerial.Location  = new Point(14, 67);
            rdoSerial.Name      = "rdoSerial";
            rdoSerial.Size      = new Size(146, 29);
            rdoSerial.TabIndex  = 0;
            rdoSerial.Text      = "Serial number";

            // rdoLabel
            rdoLabel.AutoSize  = true;
            rdoLabel.Checked   = true;
            rdoLabel.Location  = new Point(14, 32);
            rdoLabel.Name      = "rdoLabel";
            rdoLabel.Size      = new Size(78, 29);
            rdoLabel.TabIndex  = 1;
            rdoLabel.TabStop   = true;
            rdoLabel.Text      = "Label";

            // lblSemiUrl
            lblSemiUrl.Location  = new Point(11, 281);
            lblSemiUrl.Name      = "lblSemiUrl";
            lblSemiUrl.Size      = new Size(362, 25);
            lblSemiUrl.TabIndex  = 5;
            lblSemiUrl.Text      = "Semi URL:";
            lblSemiUrl.TextAlign = ContentAlignment.MiddleLeft;

            // txtSemiUrl
            txtSemiUrl.Anchor   = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtSemiUrl.Location = new Point(11, 308);
            txtSemiUrl.Name     = "txtSemiUrl";
            txtSemiUrl.Size     = new Size(451, 31);
            txtSemiUrl.TabIndex = 6;

            // lblTimeout
            lblTimeout.Location  = new Point(11, 460);
            lblTimeout.Name      = "lblTimeout";
            lblTimeout.Size      = new Size(178, 42);
            lblTimeout.TabIndex  = 7;
            lblTimeout.Text      = "Timeout (seconds):";
            lblTimeout.TextAlign = ContentAlignment.MiddleLeft;

            // txtTimeout
            txtTimeout.Anchor   = AnchorStyles.Top | AnchorStyles.Right;
            txtTimeout.Location = new Point(382, 466);
            txtTimeout.Name     = "txtTimeout";
            txtTimeout.Size     = new Size(80, 31);
            txtTimeout.TabIndex = 8;
            txtTimeout.KeyPress += OnNumericKeyPress;

            // lblPingInterval
            lblPingInterval.Location  = new Point(12, 360);
            lblPingInterval.Name      = "lblPingInterval";
            lblPingInterval.Size      = new Size(214, 42);
            lblPingInterval.TabIndex  = 9;
            lblPingInterval.Text      = "Ping interval (seconds):";
            lblPingInterval.TextAlign = ContentAlignment.MiddleLeft;

            // txtPingInterval
            txtPingInterval.Anchor   = AnchorStyles.Top | AnchorStyles.Right;
            txtPingInterval.Location = new Point(384, 366);
            txtPingInterval.Name     = "txtPingInterval";
            txtPingInterval.Size     = new Size(79, 31);
            txtPingInterval.TabIndex = 10;
            txtPingInterval.KeyPress += OnNumericKeyPress;

            // lblPingMaxFailures
            lblPingMaxFailures.Location  = new Point(12, 407);
            lblPingMaxFailures.Name      = "lblPingMaxFailures";
            lblPingMaxFailures.Size      = new Size(208, 42);
            lblPingMaxFailures.TabIndex  = 11;
            lblPingMaxFailures.Text      = "Max ping failures:";
            lblPingMaxFailures.TextAlign = ContentAlignment.MiddleLeft;

            // txtPingMaxFailures
            txtPingMaxFailures.Anchor   = AnchorStyles.Top | AnchorStyles.Right;
            txtPingMaxFailures.Location = new Point(384, 413);
            txtPingMaxFailures.Name     = "txtPingMaxFailures";
            txtPingMaxFailures.Size     = new Size(79, 31);
            txtPingMaxFailures.TabIndex = 12;
            txtPingMaxFailures.KeyPress += OnNumericKeyPress;

            // ==================== tabScreen ====================
            tabScreen.BackColor = Color.FromArgb(236, 242, 248);
            tabScreen.Controls.Add(lblWelcomeScreen);
            tabScreen.Controls.Add(txtWelcomeScreen);
            tabScreen.Controls.Add(lblDeclineScreen);
            tabScreen.Controls.Add(txtDeclineScreen);
            tabScreen.Controls.Add(lblDeclineTimeout);
            tabScreen.Controls.Add(txtDeclineTimeout);
            tabScreen.Controls.Add(chkEnableCartDisplay);
            tabScreen.Controls.Add(lblCartMaxItems);
            tabScreen.Controls.Add(txtCartMaxItems);
            tabScreen.Controls.Add(lblReceiptType);
            tabScreen.Controls.Add(cboReceiptType);
            tabScreen.Location = new Point(4, 34);
            tabScreen.Name     = "tabScreen";
            tabScreen.Padding  = new Padding(8);
            tabScreen.Size     = new Size(475, 533);
            tabScreen.TabIndex = 1;
            tabScreen.Text     = "Screen";

            // lblWelcomeScreen
            lblWelcomeScreen.Location  = new Point(10, 16);
            lblWelcomeScreen.Name      = "lblWelcomeScreen";
            lblWelcomeScreen.Size      = new Size(362, 25);
            lblWelcomeScreen.TabIndex  = 0;
            lblWelcomeScreen.Text      = "Welcome screen message:";
            lblWelcomeScreen.TextAlign = ContentAlignment.MiddleLeft;

            // txtWelcomeScreen
            txtWelcomeScreen.Location = new Point(10, 43);
            txtWelcomeScreen.Name     = "txtWelcomeScreen";
            txtWelcomeScreen.Size     = new Size(454, 31);
            txtWelcomeScreen.TabIndex = 1;

            // lblDeclineScreen
            lblDeclineScreen.Location  = new Point(10, 90);
            lblDeclineScreen.Name      = "lblDeclineScreen";
            lblDeclineScreen.Size      = new Size(362, 25);
            lblDeclineScreen.TabIndex  = 2;
            lblDeclineScreen.Text      = "Decline screen message:";
            lblDeclineScreen.TextAlign = ContentAlignment.MiddleLeft;

            // txtDeclineScreen
            txtDeclineScreen.Location = new Point(10, 117);
            txtDeclineScreen.Name     = "txtDeclineScreen";
            txtDeclineScreen.Size     = new Size(454, 31);
            txtDeclineScreen.TabIndex = 3;

            // lblDeclineTimeout
            lblDeclineTimeout.Location  = new Point(10, 178);
            lblDeclineTimeout.Name      = "lblDeclineTimeout";
            lblDeclineTimeout.Size      = new Size(362, 25);
            lblDeclineTimeout.TabIndex  = 4;
            lblDeclineTimeout.Text      = "Decline message display duration (seconds):";
            lblDeclineTimeout.TextAlign = ContentAlignment.MiddleLeft;

            // txtDeclineTimeout
            txtDeclineTimeout.Anchor   = AnchorStyles.Top | AnchorStyles.Right;
            txtDeclineTimeout.Location = new Point(384, 175);
            txtDeclineTimeout.Name     = "txtDeclineTimeout";
            txtDeclineTimeout.Size     = new Size(80, 31);
            txtDeclineTimeout.TabIndex  = 5;
            txtDeclineTimeout.KeyPress += OnNumericKeyPress;

            // chkEnableCartDisplay
            chkEnableCartDisplay.Location     = new Point(10, 282);
            chkEnableCartDisplay.Name         = "chkEnableCartDisplay";
            chkEnableCartDisplay.Size         = new Size(362, 26);
            chkEnableCartDisplay.TabIndex     = 6;
            chkEnableCartDisplay.Text         = "Show cart items on terminal during sale";
            chkEnableCartDisplay.CheckedChanged += OnEnableCartDisplayChanged;

            // lblCartMaxItems
            lblCartMaxItems.Location  = new Point(11, 339);
            lblCartMaxItems.Name      = "lblCartMaxItems";
            lblCartMaxItems.Size      = new Size(200, 25);
            lblCartMaxItems.TabIndex  = 7;
            lblCartMaxItems.Text      = "Max items to display:";
            lblCartMaxItems.TextAlign = ContentAlignment.MiddleLeft;

            // txtCartMaxItems
            txtCartMaxItems.Location = new Point(384, 336);
            txtCartMaxItems.Name     = "txtCartMaxItems";
            txtCartMaxItems.Size     = new Size(80, 31);
            txtCartMaxItems.TabIndex  = 8;
            txtCartMaxItems.KeyPress += OnNumericKeyPress;

            // lblReceiptType
            lblReceiptType.Location  = new Point(5, 439);
            lblReceiptType.Name      = "lblReceiptType";
            lblReceiptType.Size      = new Size(200, 25);
            lblReceiptType.TabIndex  = 9;
            lblReceiptType.Text      = "Payment receipt:";
            lblReceiptType.TextAlign = ContentAlignment.MiddleLeft;

            // cboReceiptType
            cboReceiptType.DropDownStyle = ComboBoxStyle.DropDownList;
            cboReceiptType.Items.AddRange(new object[] { "None", "Merchant", "Customer", "Both" });
            cboReceiptType.Location      = new Point(280, 436);
            cboReceiptType.Name          = "cboReceiptType";
            cboReceiptType.Size          = new Size(184, 33);
            cboReceiptType.TabIndex      = 10;

            // ==================== tabTips ====================
            tabTips.BackColor = Color.FromArgb(236, 242, 248);
            tabTips.Controls.Add(chkEnableTips);
            tabTips.Controls.Add(chkTipBeforeTax);
            tabTips.Controls.Add(grpTipMode);
            tabTips.Controls.Add(lblTipSuggestions);
            tabTips.Controls.Add(dgvTips);
            tabTips.Controls.Add(btnAddTip);
            tabTips.Controls.Add(btnRemoveTip);
            tabTips.Location = new Point(4, 34);
            tabTips.Name     = "tabTips";
            tabTips.Padding  = new Padding(8);
            tabTips.Size     = new Size(475, 533);
            tabTips.TabIndex = 2;
            tabTips.Text     = "Tips";

            // chkEnableTips
            chkEnableTips.Location     = new Point(10, 16);
            chkEnableTips.Name         = "chkEnableTips";
            chkEnableTips.Size         = new Size(452, 26);
            chkEnableTips.TabIndex     = 0;
            chkEnableTips.Text         = "Enable tip prompt on terminal";
            chkEnableTips.CheckedChanged += OnEnableTipsChanged;

            // chkTipBeforeTax
            chkTipBeforeTax.Location = new Point(11, 487);
            chkTipBeforeTax.Name     = "chkTipBeforeTax";
            chkTipBeforeTax.Size     = new Size(451, 26);
            chkTipBeforeTax.TabIndex   = 6;
            chkTipBeforeTax.Text       = "Calculate tip on amount before tax";

            // grpTipMode
            grpTipMode.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            grpTipMode.Controls.Add(rdoTipCustom);
            grpTipMode.Controls.Add(rdoTipTerminal);
            grpTipMode.Location = new Point(10, 50);
            grpTipMode.Name     = "grpTipMode";
            grpTipMode.Size     = new Size(452, 104);
            grpTipMode.TabIndex = 1;
            grpTipMode.TabStop  = false;
            grpTipMode.Text     = "Tip suggestions";

            // rdoTipCustom
            rdoTipCustom.AutoSize  = true;
            rdoTipCustom.Location  = new Point(12, 62);
            rdoTipCustom.Name      = "rdoTipCustom";
            rdoTipCustom.Size      = new Size(200, 29);
            rdoTipCustom.TabIndex  = 1;
            rdoTipCustom.Text      = "Custom suggestions";
            rdoTipCustom.CheckedChanged += OnTipModeChanged;

            // rdoTipTerminal
            rdoTipTerminal.AutoSize  = true;
            rdoTipTerminal.Checked   = true;
            rdoTipTerminal.Location  = new Point(12, 31);
            rdoTipTerminal.Name      = "rdoTipTerminal";
            rdoTipTerminal.Size      = new Size(203, 29);
            rdoTipTerminal.TabIndex  = 0;
            rdoTipTerminal.TabStop   = true;
            rdoTipTerminal.Text      = "Use terminal defaults";
            rdoTipTerminal.CheckedChanged += OnTipModeChanged;

            // lblTipSuggestions
            lblTipSuggestions.Location  = new Point(10, 166);
            lblTipSuggestions.Name      = "lblTipSuggestions";
            lblTipSuggestions.Size      = new Size(362, 23);
            lblTipSuggestions.TabIndex  = 2;
            lblTipSuggestions.Text      = "Custom tip options (amount in cents, or percentage):";
            lblTipSuggestions.TextAlign = ContentAlignment.MiddleLeft;

            // dgvTips
            dgvTips.AllowUserToAddRows       = false;
            dgvTips.AllowUserToDeleteRows    = false;
            dgvTips.Anchor                   = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            dgvTips.AutoSizeColumnsMode      = DataGridViewAutoSizeColumnsMode.Fill;
            dgvTips.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dgvTips.Columns.AddRange(new DataGridViewColumn[]
            {
                colTipName, colTipType, colTipValue
            });
            dgvTips.EditMode          = DataGridViewEditMode.EditOnEnter;
            dgvTips.Location          = new Point(10, 201);
            dgvTips.MultiSelect       = false;
            dgvTips.Name              = "dgvTips";
            dgvTips.RowHeadersVisible = false;
            dgvTips.SelectionMode     = DataGridViewSelectionMode.FullRowSelect;
            dgvTips.Size              = new Size(452, 229);
            dgvTips.TabIndex          = 3;

            // colTipName
            colTipName.HeaderText = "Name";
            colTipName.Name       = "colTipName";

            // colTipType
            DataGridViewCellStyle tipTypeCellStyle = new DataGridViewCellStyle();
            tipTypeCellStyle.NullValue = "Amount";
            colTipType.DefaultCellStyle = tipTypeCellStyle;
            colTipType.HeaderText = "Type";
            colTipType.Items.AddRange(new object[] { "Amount", "Percentage" });
            colTipType.Name = "colTipType";

            // colTipValue
            colTipValue.HeaderText = "Value";
            colTipValue.Name       = "colTipValue";

            // btnAddTip
            btnAddTip.Anchor   = AnchorStyles.Top | AnchorStyles.Right;
            btnAddTip.Location = new Point(296, 436);
            btnAddTip.Name     = "btnAddTip";
            btnAddTip.Size     = new Size(80, 32);
            btnAddTip.TabIndex = 4;
            btnAddTip.Text     = "Add";
            btnAddTip.Click   += OnAddTip;

            // btnRemoveTip
            btnRemoveTip.Anchor   = AnchorStyles.Top | AnchorStyles.Right;
            btnRemoveTip.Location = new Point(382, 436);
            btnRemoveTip.Name     = "btnRemoveTip";
            btnRemoveTip.Size     = new Size(80, 32);
            btnRemoveTip.TabIndex = 5;
            btnRemoveTip.Text     = "Remove";
            btnRemoveTip.Click   += OnRemoveTip;

            // ==================== tabInfo ====================
            tabInfo.BackColor = Color.FromArgb(236, 242, 248);
            tabInfo.Controls.Add(picLogo);
            tabInfo.Controls.Add(rtbInfo);
            tabInfo.Location = new Point(4, 34);
            tabInfo.Name     = "tabInfo";
            tabInfo.Size     = new Size(475, 533);
            tabInfo.TabIndex = 3;
            tabInfo.Text     = "Info";

            // picLogo
            picLogo.Location = new Point(167, 368);
            picLogo.Name     = "picLogo";
            picLogo.Size     = new Size(142, 159);
            picLogo.SizeMode = PictureBoxSizeMode.Zoom;
            picLogo.TabIndex = 1;
            picLogo.TabStop  = false;

            // rtbInfo
            rtbInfo.BackColor   = Color.FromArgb(236, 242, 248);
            rtbInfo.BorderStyle = BorderStyle.None;
            rtbInfo.Font        = new Font("Arial Narrow", 12F, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            rtbInfo.Location    = new Point(8, 8);
            rtbInfo.Name        = "rtbInfo";
            rtbInfo.ReadOnly    = true;
            rtbInfo.Size        = new Size(464, 350);
            rtbInfo.TabIndex    = 0;
            rtbInfo.Text        = "NordeTia\r\nVersion " + Assembly.GetExecutingAssembly().GetName().Version + "\r\n\r\nSemi-Integrated Payment Plugin\r\nfor Logivision L-POS.\r\n\r\nApp Key   : POS Velocity application key\r\nTerminal   : Terminal ID or serial number\r\nSemi URL  : Semi-integration endpoint URL\r\nTimeout    : Seconds to wait for terminal\r\nEnable log : Write to ..\\log\\NordeTia.log";

            // chkEnableLog
            chkEnableLog.Anchor   = AnchorStyles.Bottom | AnchorStyles.Left;
            chkEnableLog.Location = new Point(14, 586);
            chkEnableLog.Name     = "chkEnableLog";
            chkEnableLog.Size     = new Size(273, 30);
            chkEnableLog.TabIndex = 1;
            chkEnableLog.Text     = "Enable logging";

            // btnOk
            btnOk.Anchor       = AnchorStyles.Bottom | AnchorStyles.Right;
            btnOk.DialogResult = DialogResult.OK;
            btnOk.Font         = new Font("Segoe UI", 9F, FontStyle.Bold);
            btnOk.Location     = new Point(325, 585);
            btnOk.Name         = "btnOk";
            btnOk.Size         = new Size(80, 32);
            btnOk.TabIndex     = 2;
            btnOk.Text         = "OK";

            // btnCancel
            btnCancel.Anchor       = AnchorStyles.Bottom | AnchorStyles.Right;
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location     = new Point(411, 585);
            btnCancel.Name         = "btnCancel";
            btnCancel.Size         = new Size(80, 32);
            btnCancel.TabIndex     = 3;
            btnCancel.Text         = "Cancel";

            // ==================== Form ====================
            AcceptButton         = btnOk;
            BackColor            = Color.FromArgb(236, 242, 248);
            CancelButton         = btnCancel;
            ClientSize           = new Size(503, 627);
            Controls.Add(tabControl);
            Controls.Add(chkEnableLog);
            Controls.Add(btnOk);
            Controls.Add(btnCancel);
            Font                 = new Font("Segoe UI", 9F);
            FormBorderStyle      = FormBorderStyle.FixedDialog;
            MaximizeBox          = false;
            MinimizeBox          = false;
            Name                 = "SetupDialog";
            ShowInTaskbar        = false;
            StartPosition        = FormStartPosition.CenterParent;
            Text                 = "NordeTia - Configuration";

            tabControl.ResumeLayout(false);
            tabSettings.ResumeLayout(false);
            tabSettings.PerformLayout();
            grpTerminalUse.ResumeLayout(false);
            grpTerminalUse.PerformLayout();
            tabScreen.ResumeLayout(false);
            tabScreen.PerformLayout();
            tabTips.ResumeLayout(false);
            grpTipMode.ResumeLayout(false);
            grpTipMode.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)dgvTips).EndInit();
            tabInfo.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)picLogo).EndInit();
            ResumeLayout(false);
        }

        /// <summary>
        /// Loads the embedded logo image. If the resource is absent the picture stays empty, and
        /// any exception from reading the image is caught, so the dialog still opens.
        /// </summary>
        private void LoadLogo()
        {
            try
            {
                Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("NordeTia.briteVia.png");
                if (s != null)
                    picLogo.Image = Image.FromStream(s);
            }
            catch { }
        }

        private void OnNumericKeyPress(object sender, KeyPressEventArgs e)
        {
            // Control characters such as Backspace and Ctrl+V pass through. Every non-digit is
            // rejected, so a minus sign cannot be typed.
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
                e.Handled = true;
        }

        private void OnEnableTipsChanged(object sender, EventArgs e)
        {
            UpdateTipControls();
        }

        /// <summary>
        /// Both tip-mode radios share this handler, so one switch fires it twice. The recomputation
        /// gives the same result each time.
        /// </summary>
        private void OnTipModeChanged(object sender, EventArgs e)
        {
            UpdateTipControls();
        }

        /// <summary>
        /// Derives all tip control states from two inputs. The mode group and the before-tax option
        /// need only tips enabled. The custom grid, its label and its buttons also need custom
        /// mode. For example, tips on with terminal mode enables the group but disables the grid.
        /// </summary>
        private void UpdateTipControls()
        {
            bool enabled    = chkEnableTips.Checked;
            bool useCustom  = rdoTipCustom.Checked;

            grpTipMode.Enabled        = enabled;
            chkTipBeforeTax.Enabled   = enabled;
            lblTipSuggestions.Enabled = enabled && useCustom;
            dgvTips.Enabled           = enabled && useCustom;
            btnAddTip.Enabled         = enabled && useCustom;
            btnRemoveTip.Enabled      = enabled && useCustom;
        }

        private void OnEnableCartDisplayChanged(object sender, EventArgs e)
        {
            UpdateCartControls();
        }

        private void UpdateCartControls()
        {
            bool enabled = chkEnableCartDisplay.Checked;
            lblCartMaxItems.Enabled = enabled;
            txtCartMaxItems.Enabled = enabled;
        }

        private void OnAddTip(object sender, EventArgs e)
        {
            // Inserts a placeholder row of 100 in Amount type (cents, per the tab label). It then
            // puts the cursor on the name cell and starts editing with the text selected, so
            // typing replaces "Option".
            int idx = dgvTips.Rows.Add("Option", "Amount", "100");
            dgvTips.CurrentCell = dgvTips.Rows[idx].Cells[0];
            dgvTips.BeginEdit(true);
        }

        private void OnRemoveTip(object sender, EventArgs e)
        {
            // Does nothing when no row is current.
            if (dgvTips.CurrentRow != null && !dgvTips.CurrentRow.IsNewRow)
                dgvTips.Rows.Remove(dgvTips.CurrentRow);
        }

        /// <summary>
        /// Validates only a close with OK. Cancel or the close box skip all checks. The first
        /// failing check shows a warning, switches to Settings, focuses the field and cancels the
        /// close. The ping, decline and cart values are not checked here; their getters use
        /// defaults instead.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (DialogResult != DialogResult.OK)
                return;

            if (txtAppKey.Text.Trim().Length == 0)
            {
                MessageBox.Show("App Key is required.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                tabControl.SelectedTab = tabSettings;
                txtAppKey.Focus();
                e.Cancel = true;
                return;
            }

            if (txtTerminal.Text.Trim().Length == 0)
            {
                MessageBox.Show("Terminal is required.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                tabControl.SelectedTab = tabSettings;
                txtTerminal.Focus();
                e.Cancel = true;
                return;
            }

            if (txtSemiUrl.Text.Trim().Length == 0)
            {
                MessageBox.Show("Semi URL is required.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                tabControl.SelectedTab = tabSettings;
                txtSemiUrl.Focus();
                e.Cancel = true;
                return;
            }

            int timeout;
            // Empty text or "0" fails here and keeps the dialog open. This is the last check, so
            // no return is needed after it.
            if (!int.TryParse(txtTimeout.Text, out timeout) || timeout <= 0)
            {
                MessageBox.Show("Timeout must be a positive number of seconds.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                tabControl.SelectedTab = tabSettings;
                txtTimeout.Focus();
                e.Cancel = true;
            }
        }
    }
}
