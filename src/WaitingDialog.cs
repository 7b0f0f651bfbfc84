/*
 * Shows a borderless, topmost form while a payment is pending, with the amount, a status line
 * whose dots animate every half second, and, for a positive timeout, a countdown label and bar.
 * The constructor sets the timeout fields before building the controls and starting the timers.
 * Clicking Cancel, or closing the form as a user, leads to one cancel path that stops the timers,
 * runs the cancel callback and then raises CancelRequested. The countdown only changes what is
 * shown: at zero the status reads "Timed out" but the form stays open. Callers close it through
 * CloseDialog, which marks its own close so the close-to-cancel rule lets it through.
 */
namespace NordeTia
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Forms;

    /// <summary>
    /// Modal dialog shown while waiting for a card-present payment to complete
    /// (e.g. tap/insert/read on the remote reader). Displays the amount being
    /// charged, an elapsed-time / timeout countdown, and a Cancel button.
    /// </summary>
    [System.ComponentModel.DesignerCategory("Form")]
    internal class WaitingDialog : Form
    {
        // ---- Widgets ----
        private Label lblTitle;
        private Label lblAmount;
        private Label lblStatus;
        private Label lblCountdown;
        private ProgressBar prgCountdown;
        private Button btnCancel;
        private Timer tmrCountdown;
        private Timer tmrPulse;

        // ---- State ----
        private readonly MethodInvoker _cancelAction;
        /// <summary>
        /// Starts at the timeout and drops by one on each countdown tick, down to zero.
        /// </summary>
        private int _remainingSecs;
        /// <summary>
        /// Sets the progress bar maximum, so the bar starts full and empties as _remainingSecs
        /// falls.
        /// </summary>
        private int _totalSecs;
        /// <summary>
        /// False for a zero or negative timeout, which hides the countdown label and bar and
        /// creates no countdown timer.
        /// </summary>
        private bool _hasCountdown;
        private int _pulseStep;
        /// <summary>
        /// Once set, stays set: it makes repeat cancels do nothing, stops the pulse from rewriting
        /// the status, and lets a later user close go through.
        /// </summary>
        private bool _cancelled;
        /// <summary>
        /// Set only by CloseDialog, so OnFormClosing can tell its close apart from a user close.
        /// </summary>
        private bool _closing;

        /// <summary>
        /// Raised when the user clicks Cancel. Subscribers should attempt to
        /// cancel the in-flight transaction.
        /// </summary>
        public event EventHandler CancelRequested;

        // ---- Theme colours (dark) ----
        private static readonly System.Drawing.Color BgDark = System.Drawing.Color.FromArgb(30, 34, 42);
        private static readonly System.Drawing.Color BgPanel = System.Drawing.Color.FromArgb(40, 45, 55);
        private static readonly System.Drawing.Color AccentBlue = System.Drawing.Color.FromArgb(56, 152, 236);
        private static readonly System.Drawing.Color AccentGreen = System.Drawing.Color.FromArgb(72, 199, 142);
        private static readonly System.Drawing.Color TextWhite = System.Drawing.Color.FromArgb(240, 240, 245);
        private static readonly System.Drawing.Color TextDim = System.Drawing.Color.FromArgb(160, 165, 175);
        private static readonly System.Drawing.Color CancelRed = System.Drawing.Color.FromArgb(220, 75, 75);
        private static readonly System.Drawing.Color CancelRedHover = System.Drawing.Color.FromArgb(240, 95, 95);

        // ---- Constructors ----

        /// <summary>
        /// Creates a waiting dialog showing the amount and a timeout countdown.
        /// </summary>
        /// <param name="amount">Amount being charged.</param>
        /// <param name="timeoutSecs">Total timeout seconds (display-only).</param>
        /// <param name="cancelAction">Invoked to cancel the transaction.</param>
        /// <param name="onCancel">Event invoked when user clicks Cancel.</param>
        public WaitingDialog(decimal amount, int timeoutSecs, MethodInvoker cancelAction, EventHandler onCancel)
        {
            _totalSecs = timeoutSecs;
            _remainingSecs = timeoutSecs;
            // For example, a timeoutSecs of 0 gives false and the dialog shows only the title,
            // amount, status and Cancel.
            _hasCountdown = timeoutSecs > 0;
            _cancelAction = cancelAction;
            // A null onCancel is allowed and simply leaves the event with no subscriber.
            if (onCancel != null)
            {
                CancelRequested += onCancel;
            }
            // Must come after the fields above, because building the controls reads _hasCountdown,
            // _remainingSecs and _totalSecs. Timers start afterwards because their ticks write to
            // these labels.
            this.InitializeComponent(amount);
            this.StartTimers();
        }

        /// <summary>Designer-only constructor.</summary>
        private WaitingDialog()
        {
            // Leaves _totalSecs at 0 and starts no timers, so this form shows no countdown.
            this.InitializeComponent(0m);
        }

        // ---- UI ----

        /// <summary>
        /// Title bar caption (e.g. "Waiting for Credit Card").
        /// </summary>
        public string TitleText
        {
            set
            {
                // If the label does not exist yet, the new text is dropped.
                if (this.lblTitle != null)
                {
                    this.lblTitle.Text = value;
                }
            }
        }

        /// <summary>
        /// Lays out fixed positions on a 420 by 320 form. The amount uses the current culture's
        /// currency format. The bar maximum is at least 1, so a zero timeout never sets a zero
        /// maximum. For example, a timeout of 90 gives maximum 90, value 90 and the label "Timeout
        /// in 1:30".
        /// </summary>
        private void InitializeComponent(decimal amount)
        {
            this.SuspendLayout();

            // Form properties
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Size = new System.Drawing.Size(420, 320);
            this.BackColor = BgDark;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.DoubleBuffered = true;
            this.Padding = new Padding(2);

            // Title
            this.lblTitle = new Label();
            this.lblTitle.Text = "\U0001F4B3  Processing Payment";
            this.lblTitle.Font = new System.Drawing.Font("Segoe UI", 16, System.Drawing.FontStyle.Bold);
            this.lblTitle.ForeColor = TextWhite;
            this.lblTitle.BackColor = System.Drawing.Color.Transparent;
            this.lblTitle.TextAlign = ContentAlignment.MiddleCenter;
            this.lblTitle.Dock = DockStyle.None;
            this.lblTitle.Location = new System.Drawing.Point(0, 30);
            this.lblTitle.Size = new System.Drawing.Size(420, 40);

            // Amount (big, green)
            this.lblAmount = new Label();
            this.lblAmount.Text = amount.ToString("C2");
            this.lblAmount.Font = new System.Drawing.Font("Segoe UI", 32, System.Drawing.FontStyle.Bold);
            this.lblAmount.ForeColor = AccentGreen;
            this.lblAmount.BackColor = System.Drawing.Color.Transparent;
            this.lblAmount.TextAlign = ContentAlignment.MiddleCenter;
            this.lblAmount.Location = new System.Drawing.Point(0, 78);
            this.lblAmount.Size = new System.Drawing.Size(420, 56);

            // Status ("Waiting for terminal...")
            this.lblStatus = new Label();
            this.lblStatus.Text = "Waiting for terminal";
            this.lblStatus.Font = new System.Drawing.Font("Segoe UI", 11);
            this.lblStatus.ForeColor = TextDim;
            this.lblStatus.BackColor = System.Drawing.Color.Transparent;
            this.lblStatus.TextAlign = ContentAlignment.MiddleCenter;
            this.lblStatus.Location = new System.Drawing.Point(0, 146);
            this.lblStatus.Size = new System.Drawing.Size(420, 28);

            // Countdown label
            this.lblCountdown = new Label();
            this.lblCountdown.Font = new System.Drawing.Font("Segoe UI", 10);
            this.lblCountdown.ForeColor = TextDim;
            this.lblCountdown.BackColor = System.Drawing.Color.Transparent;
            this.lblCountdown.TextAlign = ContentAlignment.MiddleCenter;
            this.lblCountdown.Location = new System.Drawing.Point(0, 178);
            this.lblCountdown.Size = new System.Drawing.Size(420, 22);
            this.lblCountdown.Visible = this._hasCountdown;
            if (this._hasCountdown)
            {
                this.lblCountdown.Text = FormatCountdown(this._remainingSecs);
            }

            // Countdown bar
            this.prgCountdown = new ProgressBar();
            this.prgCountdown.Style = ProgressBarStyle.Continuous;
            this.prgCountdown.Minimum = 0;
            this.prgCountdown.Maximum = Math.Max(this._totalSecs, 1);
            this.prgCountdown.Value = Math.Max(this._totalSecs, 0);
            this.prgCountdown.Location = new System.Drawing.Point(40, 206);
            this.prgCountdown.Size = new System.Drawing.Size(340, 8);
            this.prgCountdown.Visible = this._hasCountdown;

            // Cancel button
            this.btnCancel = new Button();
            this.btnCancel.Text = "Cancel";
            this.btnCancel.Font = new System.Drawing.Font("Segoe UI", 12, System.Drawing.FontStyle.Bold);
            this.btnCancel.ForeColor = System.Drawing.Color.White;
            this.btnCancel.BackColor = CancelRed;
            this.btnCancel.FlatStyle = FlatStyle.Flat;
            this.btnCancel.FlatAppearance.BorderSize = 0;
            this.btnCancel.FlatAppearance.MouseOverBackColor = CancelRedHover;
            this.btnCancel.Cursor = Cursors.Hand;
            this.btnCancel.Size = new System.Drawing.Size(160, 44);
            this.btnCancel.Location = new System.Drawing.Point(130, 240);
            this.btnCancel.Click += new EventHandler(this.OnCancelClick);

            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.lblAmount);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.lblCountdown);
            this.Controls.Add(this.prgCountdown);
            this.Controls.Add(this.btnCancel);

            this.ResumeLayout(false);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Border around the form
            using (System.Drawing.Pen borderPen = new System.Drawing.Pen(AccentBlue, 2))
            {
                // Inset by one pixel and shrunk by three, so the 2-pixel stroke stays inside the
                // form's edges.
                g.DrawRectangle(borderPen, 1, 1, this.Width - 3, this.Height - 3);
            }
        }

        // ---- Timers ----

        private void StartTimers()
        {
            if (this._hasCountdown)
            {
                this.tmrCountdown = new Timer();
                this.tmrCountdown.Interval = 1000;
                this.tmrCountdown.Tick += new EventHandler(this.OnCountdownTick);
                this.tmrCountdown.Start();
            }

            // Animated dots on the status label so the user sees activity.
            this.tmrPulse = new Timer();
            // With four pulse steps this cycles through zero to three dots every two seconds.
            this.tmrPulse.Interval = 500;
            this.tmrPulse.Tick += new EventHandler(this.OnPulseTick);
            this.tmrPulse.Start();
        }

        /// <summary>
        /// Stops both timers.
        /// </summary>
        private void StopTimers()
        {
            // Nulling each timer after disposing it lets cancel, close and dispose all call this
            // without harm.
            if (this.tmrCountdown != null)
            {
                this.tmrCountdown.Stop();
                this.tmrCountdown.Dispose();
                this.tmrCountdown = null;
            }
            if (this.tmrPulse != null)
            {
                this.tmrPulse.Stop();
                this.tmrPulse.Dispose();
                this.tmrPulse = null;
            }
        }

        private void OnCountdownTick(object sender, EventArgs e)
        {
            if (this._remainingSecs > 0)
            {
                this._remainingSecs--;
                this.lblCountdown.Text = FormatCountdown(this._remainingSecs);
                // The lower bound of 0 keeps the value inside the bar's minimum.
                this.prgCountdown.Value = Math.Max(this._remainingSecs, 0);
            }

            // For example, with 1 second left the tick lowers it to 0 and briefly writes "Timeout
            // in 0s", then this block stops both timers and clears the label. The form is not
            // closed.
            if (this._remainingSecs <= 0)
            {
                this.StopTimers();
                this.lblStatus.Text = "Timed out";
                this.lblStatus.ForeColor = CancelRed;
                this.lblCountdown.Text = "";
            }
        }

        private void OnPulseTick(object sender, EventArgs e)
        {
            // Keeps the "Cancelling payment" status from being overwritten with waiting dots.
            if (this._cancelled)
            {
                return;
            }
            this._pulseStep = (this._pulseStep + 1) % 4;
            string dots = new string('.', this._pulseStep);
            this.lblStatus.Text = "Waiting for terminal" + dots;
        }

        // ---- Cancel ----

        private void OnCancelClick(object sender, EventArgs e)
        {
            // A second click, or a user close after cancelling, does nothing here.
            if (this._cancelled)
            {
                return;
            }

            this._cancelled = true;
            this.StopTimers();
            this.btnCancel.Enabled = false;
            this.btnCancel.Text = "Cancelling...";
            this.lblStatus.Text = "Cancelling payment";
            this.lblStatus.ForeColor = CancelRed;

            // Fire the cancel callback so the transaction can be cancelled mid-flight.
            if (this._cancelAction != null)
            {
                // Any exception from the callback is discarded, so the UI update stands and
                // CancelRequested is still raised.
                try
                {
                    this._cancelAction();
                }
                catch
                {
                    // Swallow
                }
            }

            // Also let subscribers react
            EventHandler handler = this.CancelRequested;
            // Runs after the callback, and reads the handler once into a local before invoking it.
            handler?.Invoke(this, EventArgs.Empty);
        }

        private static string FormatCountdown(int secs)
        {
            // For example, 75 seconds gives 1 and 15, shown as "Timeout in 1:15"; 45 gives
            // "Timeout in 45s"; 0 gives "Timeout in 0s".
            int mins = secs / 60;
            int s = secs % 60;
            if (mins <= 0)
            {
                return string.Format("Timeout in {0}s", s);
            }
            return string.Format("Timeout in {0}:{1:D2}", mins, s);
        }

        // ---- Close handlers ----

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close before cancelling is turned into a Cancel. Once _cancelled is set, a
            // later user close goes through.
            // Close() from code also reports UserClosing, so CloseDialog marks its own close.
            if (e.CloseReason == CloseReason.UserClosing && !this._cancelled && !this._closing)
            {
                // Prevent Alt-F4 from killing the dialog mid-charge.
                // Drive Cancel instead.
                e.Cancel = true;
                // The form stays open showing the cancelling state. A second user close then
                // passes because _cancelled is set.
                this.OnCancelClick(this, EventArgs.Empty);
                return;
            }

            this.StopTimers();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Timers are stopped only on a managed dispose.
                this.StopTimers();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Thin explicit close; used by callers after a successful or failed Wait.
        /// </summary>
        public void CloseDialog()
        {
            if (this.InvokeRequired)
            {
                // Posts the call to the UI thread and returns at once, before the form has closed.
                this.BeginInvoke((MethodInvoker)this.CloseDialog);
                return;
            }
            this.StopTimers();
            // Set before Close, so OnFormClosing lets this close through even when Cancel was
            // never clicked.
            this._closing = true;
            this.Close();
        }
    }
}
