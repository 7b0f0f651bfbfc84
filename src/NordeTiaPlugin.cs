/*
 * Runs a card-payment plugin that a point-of-sale host loads through COM and drives through
 * callbacks. Registration adds the class to a component category, and SetConfiguration loads INI
 * settings into the Config properties and pushes them into the processor, cart and monitor. Sale
 * callbacks keep running sale and tax totals and a customer cart in step. Tender starts a terminal
 * payment and returns Async=1, and OnPaymentComplete later prints a receipt, drives terminal
 * screens on pool threads and calls TenderCompletion. Host calls such as DisplayMessage and the
 * completion replies are posted to the context captured in Open, so Open has to run before any
 * tender.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace NordeTia
{
    // IPOSTransactionExtension_5_1_0 is the widest IPOSPlugin interface implemented.
    [ComVisible(true)]
    [Guid("1A45E0FF-30F7-4F25-89A9-E3050A74A36B")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("NordeTia.Plugin")]
    public class NordeTiaPlugin :
        IPOSPlugin.IPOSTransactionExtension_5_1_0,
        IPOSPlugin.IPOSTransactionExtension_5_0_5,
        IPOSPlugin.IPOSTransactionExtension_5_0_4,
        IPOSPlugin.IPOSTransactionExtension_4_1_4,
        IPOSPlugin.IPOSTransactionExtension_4_1_3_19,
        IPOSPlugin.IPOSTransactionExtension_4_1_2,
        IPOSPlugin.IPOSTransactionExtension
    {
        /// <summary>
        /// The CLSCTX-free COM import binds to the standard category manager through IUnknown, so
        /// the members' declaration order defines their vtable slots. Reordering, removing or
        /// inserting a member would make each call land on a different native method.
        /// </summary>
        [ComImport, Guid("0002E012-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ICatRegister
        {
            void RegisterCategories(int cCategories,
                [MarshalAs(UnmanagedType.LPArray)] CATEGORYINFO[] rgCategoryInfo);
            void UnRegisterCategories(int cCategories,
                [MarshalAs(UnmanagedType.LPArray)] Guid[] rgcatid);
            /// <summary>
            /// Only RegisterClassImplCategories and UnRegisterClassImplCategories are called here.
            /// The other members stay declared so that these two keep their slot positions.
            /// </summary>
            void RegisterClassImplCategories(ref Guid rclsid, int cCategories,
                [MarshalAs(UnmanagedType.LPArray)] Guid[] rgcatid);
            void UnRegisterClassImplCategories(ref Guid rclsid, int cCategories,
                [MarshalAs(UnmanagedType.LPArray)] Guid[] rgcatid);
            void RegisterClassReqCategories(ref Guid rclsid, int cCategories,
                [MarshalAs(UnmanagedType.LPArray)] Guid[] rgcatid);
            void UnRegisterClassReqCategories(ref Guid rclsid, int cCategories,
                [MarshalAs(UnmanagedType.LPArray)] Guid[] rgcatid);
        }

        // Field order (guid, lcid, description) is required by the C++ CATEGORYINFO layout.
        private struct CATEGORYINFO
        {
            /// <summary>
            /// The category GUID comes first and the locale id second, followed by the inline
            /// description buffer.
            /// </summary>
            public Guid catid;
            public int lcid;

            /// <summary>
            /// ByValArray with SizeConst 128 lays the description out inline as a fixed 128-element
            /// buffer inside the struct, not as a pointer to separate memory.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public char[] szDescription;
        }

        // POSTransactionExtension component category
        private static readonly Guid PosPluginCategoryGuid = new Guid("{A2C6152B-3F16-40D0-8BA6-F23CF171F97E}");
        // StdComponentCategoriesMgr CLSID — fixed by COM spec
        private static readonly Guid ClsidStdComponentCategoriesMgr = new Guid("{0002E005-0000-0000-C000-000000000046}");

        /// <summary>
        /// Registration tools call this during COM registration. It creates the category manager
        /// from its CLSID and marks the registered class as implementing the POS plugin category,
        /// so the host can find it by category rather than by ProgId alone.
        /// </summary>
        [ComRegisterFunction]
        static void RegisterPlugin(Type type)
        {
            try
            {
                // GetTypeFromCLSID plus CreateInstance activates the COM object, and the cast
                // performs the interface query for ICatRegister. The cast throws if the object
                // does not expose that interface.
                ICatRegister catRegister = (ICatRegister)Activator.CreateInstance(
                    Type.GetTypeFromCLSID(ClsidStdComponentCategoriesMgr));
                // type.GUID is the value from the class's Guid attribute. It is copied to a local
                // because the interop method takes it by ref.
                Guid clsid = type.GUID;
                Guid[] cats = { PosPluginCategoryGuid };
                catRegister.RegisterClassImplCategories(ref clsid, 1, cats);
                // Releasing the runtime callable wrapper right away frees the COM object now
                // instead of whenever the garbage collector finalises it. If an earlier call
                // throws, this step is skipped.
                Marshal.ReleaseComObject(catRegister);
            }
            catch (Exception ex)
            {
                // Any failure is rethrown with a plugin-specific prefix and the original exception
                // as inner exception, so the registration tool reports the failure instead of
                // silently registering without the category.
                throw new Exception("NordeTia: COM category registration failed. " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Mirrors RegisterPlugin but removes the category mapping. Every exception is swallowed,
        /// so unregistration of the class continues even when the category was never registered or
        /// the manager cannot be created.
        /// </summary>
        [ComUnregisterFunction]
        static void UnregisterPlugin(Type type)
        {
            try
            {
                ICatRegister catRegister = (ICatRegister)Activator.CreateInstance(
                    Type.GetTypeFromCLSID(ClsidStdComponentCategoriesMgr));
                Guid clsid = type.GUID;
                Guid[] cats = { PosPluginCategoryGuid };
                // The same class GUID and single-category array used at registration are passed,
                // so exactly the mapping added there is removed.
                catRegister.UnRegisterClassImplCategories(ref clsid, 1, cats);
                Marshal.ReleaseComObject(catRegister);
            }
            catch { }
        }

        // ── Config (loaded from INI after SetConfiguration) ─────────────────

        private string _iniFilePath;

        // INI key constants
        private static readonly string
            KeyAppKey             = "AppKey",
            KeyTerminal           = "Terminal",
            KeyTerminalSearchBy   = "TerminalSearchBy",
            KeySemiUrl            = "SemiUrl",
            KeyTimeout            = "Timeout",
            KeyEnableLog          = "EnableLog",
            KeyWelcomeScreen      = "WelcomeScreen",
            KeyDeclineScreen      = "DeclineScreen",
            KeyDeclineTimeout     = "DeclineTimeout",
            KeyEnableTips         = "EnableTips",
            KeyTipMode            = "TipMode",
            KeyTipSuggestions     = "TipSuggestions",
            KeyTipBeforeTax       = "TipBeforeTax",
            KeyEnableCartDisplay  = "EnableCartDisplay",
            KeyCartDisplayMaxItems = "CartDisplayMaxItems",
            KeyPingInterval       = "PingInterval",
            KeyPingMaxFailures    = "PingMaxFailures",
            KeyReceiptType        = "ReceiptType";

        /// <summary>
        /// Fallbacks handed to the IniHelper reads when a key is absent. Timeout, DeclineTimeout
        /// and PingInterval are seconds, as their use in TimeoutSecs, IntervalSecs and the delay
        /// multiplied by 1000 shows.
        /// </summary>
        private const int DefaultTimeout         = 30;
        private const string DefaultTerminalSearchBy = "label";
        private const int DefaultDeclineTimeout  = 5;
        private const string DefaultTipMode      = "terminal";
        private const int DefaultCartDisplayMaxItems = 10;
        private const int DefaultPingInterval    = 60;
        private const int DefaultPingMaxFailures = 3;
        /// <summary>
        /// A receipt type above zero turns on receipt printing in OnPaymentComplete, and the value
        /// is forwarded as the ReceiptType key of the host Receipt call. A value of 0 or less turns
        /// printing off.
        /// </summary>
        private const int DefaultReceiptType     = 3;

        // Plugin identity
        private const string PluginName = "NordeTia";
        /// <summary>
        /// The name, description and file version are returned in both branches of Init, so the
        /// host can identify the plugin even when it rejects the host's params version.
        /// </summary>
        private const string PluginDesc = "NordeTia-Integrated Payment";
        private const string FileVersion = "2.1.0.34";
        /// <summary>
        /// The params version advertised back to the host. Init itself refuses any host
        /// ParamsVersion below 2.0.
        /// </summary>
        private const string ReqParamsVersion = "2.0";

        // Payment timeout returned to POS host in the async Tender() reply (Timeout key, seconds)
        private const int TenderTimeout = 60;

        /// <summary>
        /// These properties are only set by LoadConfig. Until SetConfiguration runs, the strings
        /// are null, the numbers 0 and the flags false, and Setup would show those values.
        /// </summary>
        internal string ConfigAppKey            { get; private set; }
        internal string ConfigTerminal          { get; private set; }
        internal string ConfigTerminalSearchBy  { get; private set; }
        internal string ConfigSemiUrl           { get; private set; }
        internal int    ConfigTimeout           { get; private set; }
        internal bool   ConfigEnableLog         { get; private set; }
        internal string ConfigWelcomeScreen     { get; private set; }
        internal string ConfigDeclineScreen     { get; private set; }
        internal int    ConfigDeclineTimeout    { get; private set; }
        internal bool   ConfigEnableTips        { get; private set; }
        internal string ConfigTipMode           { get; private set; }
        internal string ConfigTipSuggestions    { get; private set; }
        internal bool   ConfigTipBeforeTax      { get; private set; }
        internal bool   ConfigEnableCartDisplay { get; private set; }
        internal int    ConfigCartDisplayMaxItems { get; private set; }
        internal int    ConfigPingInterval      { get; private set; }
        internal int    ConfigPingMaxFailures   { get; private set; }
        internal int    ConfigReceiptType       { get; private set; }

        // ── INI helpers ───────────────────────────────────────────────────────

        private void LoadConfig()
        {
            // Shared keys live in a section named after the plugin. Before SetConfiguration
            // computes the station section, _stationSection also equals the plugin name, so the
            // per-station keys are then read from the shared section too.
            string sec = PluginName; // shared settings
            string station = _stationSection; // per-station settings
            ConfigAppKey  = IniHelper.Read(_iniFilePath, sec, KeyAppKey, string.Empty);
            ConfigSemiUrl = IniHelper.Read(_iniFilePath, sec, KeySemiUrl, string.Empty);
            ConfigTimeout               = IniHelper.ReadInt (_iniFilePath, sec, KeyTimeout,              DefaultTimeout);
            ConfigEnableLog             = IniHelper.ReadBool(_iniFilePath, sec, KeyEnableLog,            false);
            ConfigWelcomeScreen         = IniHelper.Read    (_iniFilePath, sec, KeyWelcomeScreen,        string.Empty);
            ConfigDeclineScreen         = IniHelper.Read    (_iniFilePath, sec, KeyDeclineScreen,        string.Empty);
            ConfigDeclineTimeout        = IniHelper.ReadInt (_iniFilePath, sec, KeyDeclineTimeout,       DefaultDeclineTimeout);
            ConfigEnableCartDisplay     = IniHelper.ReadBool(_iniFilePath, sec, KeyEnableCartDisplay,    false);
            ConfigCartDisplayMaxItems   = IniHelper.ReadInt (_iniFilePath, sec, KeyCartDisplayMaxItems,  DefaultCartDisplayMaxItems);
            ConfigPingInterval          = IniHelper.ReadInt (_iniFilePath, sec, KeyPingInterval,         DefaultPingInterval);
            ConfigPingMaxFailures       = IniHelper.ReadInt (_iniFilePath, sec, KeyPingMaxFailures,      DefaultPingMaxFailures);
            ConfigReceiptType           = IniHelper.ReadInt (_iniFilePath, sec, KeyReceiptType,          DefaultReceiptType);

            // Terminal selection and all tip settings are read per station, so each till can
            // target its own terminal and tip behaviour while sharing the API key, URL and screen
            // texts.
            ConfigTerminal          = IniHelper.Read    (_iniFilePath, station, KeyTerminal,          string.Empty);
            ConfigTerminalSearchBy  = IniHelper.Read    (_iniFilePath, station, KeyTerminalSearchBy,  DefaultTerminalSearchBy);
            ConfigEnableTips        = IniHelper.ReadBool(_iniFilePath, station, KeyEnableTips,        false);
            ConfigTipMode           = IniHelper.Read    (_iniFilePath, station, KeyTipMode,           DefaultTipMode);
            ConfigTipSuggestions    = IniHelper.Read    (_iniFilePath, station, KeyTipSuggestions,    string.Empty);
            ConfigTipBeforeTax      = IniHelper.ReadBool(_iniFilePath, station, KeyTipBeforeTax,      false);

            // The loaded values are pushed into the processor on every load, so saving in Setup
            // reaches later payments without reopening the plugin.
            _processor.BaseUrl      = ConfigSemiUrl;
            _processor.ApiKey       = ConfigAppKey;
            _processor.Terminal     = ConfigTerminal;
            _processor.TerminalSearchBy = ConfigTerminalSearchBy;
            _processor.TimeoutSecs  = ConfigTimeout;

            // The cart item limit and monitor ping settings are refreshed the same way. Whether a
            // running monitor picks up the new interval depends on TerminalMonitor.
            _cart.MaxItems   = ConfigCartDisplayMaxItems;
            _monitor.IntervalSecs  = ConfigPingInterval;
            _monitor.MaxFailures   = ConfigPingMaxFailures;
        }

        /// <summary>
        /// Writes each setting into the same shared or station section that LoadConfig reads it
        /// from. A key moved to the other section in only one of the two methods would appear to
        /// save but reload the old value.
        /// </summary>
        private void SaveConfig(
            string appKey, string terminal, string terminalSearchBy, string semiUrl, int timeout, bool enableLog,
            string welcomeScreen, string declineScreen, int declineTimeout,
            bool enableTips, string tipMode, string tipSuggestions, bool tipBeforeTax,
            bool enableCartDisplay, int cartDisplayMaxItems,
            int pingInterval, int pingMaxFailures, int receiptType)
        {
            string sec     = PluginName; // shared settings
            string station = _stationSection; // per-station settings
            IniHelper.Write(_iniFilePath, sec, KeyAppKey,            appKey);
            IniHelper.Write(_iniFilePath, sec, KeySemiUrl,           semiUrl);
            IniHelper.Write(_iniFilePath, sec, KeyTimeout,           timeout);
            IniHelper.WriteBool(_iniFilePath, sec, KeyEnableLog,     enableLog);
            IniHelper.Write(_iniFilePath, sec, KeyWelcomeScreen,     welcomeScreen);
            IniHelper.Write(_iniFilePath, sec, KeyDeclineScreen,     declineScreen);
            IniHelper.Write(_iniFilePath, sec, KeyDeclineTimeout,    declineTimeout);
            IniHelper.WriteBool(_iniFilePath, sec, KeyEnableCartDisplay,   enableCartDisplay);
            IniHelper.Write(_iniFilePath, sec, KeyCartDisplayMaxItems, cartDisplayMaxItems);
            IniHelper.Write(_iniFilePath, sec, KeyPingInterval,      pingInterval);
            IniHelper.Write(_iniFilePath, sec, KeyPingMaxFailures,   pingMaxFailures);
            IniHelper.Write(_iniFilePath, sec, KeyReceiptType,       receiptType);

            IniHelper.Write(_iniFilePath, station, KeyTerminal,          terminal);
            IniHelper.Write(_iniFilePath, station, KeyTerminalSearchBy,  terminalSearchBy);
            IniHelper.WriteBool(_iniFilePath, station, KeyEnableTips,    enableTips);
            IniHelper.Write(_iniFilePath, station, KeyTipMode,           tipMode);
            IniHelper.Write(_iniFilePath, station, KeyTipSuggestions,    tipSuggestions);
            IniHelper.WriteBool(_iniFilePath, station, KeyTipBeforeTax,  tipBeforeTax);

            // Reloading after the writes means the properties and collaborators hold exactly what
            // the INI now contains, after IniHelper's own parsing of the written text.
            LoadConfig();
        }

        /// <summary>
        /// Converts a host number field to an int with 0 as fallback. For example " 12 " gives 12,
        /// while null, an empty string or "abc" gives 0.
        /// </summary>
        private static int ParseNumber(string value)
        {
            int result;
            // Null is mapped to an empty string before Trim, so a missing field does not throw and
            // simply fails the parse.
            return int.TryParse((value ?? string.Empty).Trim(), out result) ? result : 0;
        }

        // ── State ────────────────────────────────────────────────────────────

        private IPOSPlugin.IPOS      _pos;
        /// <summary>
        /// _pos510 is the newer host interface, obtained with a separate cast in Open, and stays
        /// null on hosts that lack it. The reversal-validation and void-in-transaction completion
        /// callbacks are only sent when it is present.
        /// </summary>
        private IPOSPlugin.IPOS_5_1_0 _pos510;
        /// <summary>
        /// Set in Open only when the basic IPOS interface was obtained, and cleared in Close.
        /// </summary>
        private bool     _isOpen;
        private bool     _trainingMode;
        /// <summary>
        /// Starting at the plugin name keeps station-scoped reads in the shared section until
        /// SetConfiguration replaces it with the store and terminal section.
        /// </summary>
        private string   _stationSection = PluginName;
        /// <summary>
        /// Set by Tender and EndTransaction, cleared by AbortAsyncOperation, and echoed back to the
        /// host as ContextID in TenderCompletion.
        /// </summary>
        private string   _pendingContextID;
        private string   _pendingTenderFunction;
        /// <summary>
        /// Kept from the Tender request, next to the remaining balance that decides full versus
        /// partial payment.
        /// </summary>
        private decimal  _pendingTenderAmount;
        /// <summary>
        /// OnPaymentComplete compares the approved amount with this remaining balance to tell a
        /// full payment from a split tender.
        /// </summary>
        private decimal  _pendingRemainingToPay;
        /// <summary>
        /// Holds the approved, non-training payment ids of the current sale. CancelSale and
        /// VoidTenderInTrans void them, and EndTransaction joins them into ReversalData.
        /// </summary>
        private readonly System.Collections.Generic.List<string>        _paymentIds  = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Keyed by ItemID. Selling an item with an ID already present replaces the stored pair, so
        /// a later void subtracts the most recently stored amounts.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, decimal[]> _itemAmounts = new System.Collections.Generic.Dictionary<string, decimal[]>(); // ItemID [0]=amount [1]=taxAmount
        private string   _cashierName;
        private decimal  _saleTotal;
        private decimal  _taxTotal;
        /// <summary>
        /// Receipt width in characters. It is replaced by the host's ReceiptWidth in
        /// SetConfiguration only when that value is a positive integer.
        /// </summary>
        private int      _receiptWidth = 42;
        /// <summary>
        /// Filled by StartReversalValidation and consumed by Tender on a reversal. BeginTransaction
        /// does not clear it, so the ids survive from validation into the reversal's tender.
        /// </summary>
        private readonly System.Collections.Generic.List<string>        _reversalPaymentIds = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Captured in Open. Host callbacks from background work are posted through it so they run
        /// on the thread that called Open.
        /// </summary>
        private SynchronizationContext _mainThreadContext;
        private WaitingDialog _waitingDialog;
        /// <summary>
        /// Makes sure a tender is completed only once. Tender resets it to false, and
        /// AbortAsyncOperation or the first OnPaymentComplete sets it to true, after which a late
        /// result is ignored.
        /// </summary>
        private bool _tenderCompleted;
        /// <summary>
        /// Only changes the cancel description sent to the host. The cancellation itself is still
        /// reported through the processor's result.
        /// </summary>
        private bool _cashierCancelled;
        private bool _isReversal;
        private bool _isRefundMode;

        /// <summary>
        /// The three collaborators are created once in the constructor and reconfigured by
        /// LoadConfig, never replaced.
        /// </summary>
        private readonly BriteViaCart _cart;
        private readonly TerminalMonitor _monitor;
        private readonly PaymentProcessor _processor;

        /// <summary>
        /// The processor is built first because the cart and monitor both take it. The monitor also
        /// gets WarnTerminalDown, its way to report an unreachable terminal.
        /// </summary>
        public NordeTiaPlugin()
        {
            _processor = new PaymentProcessor(PluginName);
            _cart      = new BriteViaCart(_processor);
            _monitor   = new TerminalMonitor(_processor, WarnTerminalDown);
        }

        /// <summary>
        /// Shows a terminal-down message on the host. The fields are copied to locals first, so a
        /// Close that nulls _pos afterwards cannot break the posted callback. Posting moves the
        /// host call onto the main thread whichever thread invoked this.
        /// </summary>
        private void WarnTerminalDown(string message)
        {
            IPOSPlugin.IPOS pos = _pos;
            SynchronizationContext ctx = _mainThreadContext;
            // Before Open, or after an Open that failed, either reference is null and the warning
            // is dropped without any host call.
            if (pos == null || ctx == null) return;
            ctx.Post(_ =>
            {
                // Exceptions are caught inside the posted callback, because one escaping there
                // would surface on the host's UI thread and not in the caller.
                try
                {
                    string outParams;
                    pos.DisplayMessage(ProtocolHelper.Pack(
                        "PluginName", PluginName, "MessageType", "2", "Destination", "1",
                        "Message", message, "Duration", "10"), out outParams);
                }
                catch (Exception ex) { PluginLogger.Error("WarnTerminalDown DisplayMessage failed.", ex); }
            }, null);
        }

        // ── IPOSPlugin / IPOSTransactionExtension ────────────────────────────

        /// <summary>Called once at POS startup to verify the param format version and advertise capabilities.</summary>
        public void Init(string inParams, out string outParams)
        {
            // A missing or unparseable ParamsVersion unpacks as 0 and is therefore rejected.
            double ver = ProtocolHelper.UnpackDouble(inParams, "ParamsVersion", 0);
            PluginLogger.Info("Init. ParamsVersion=" + ver.ToString());
            // For example, a host sending 1.5 receives HigherVersion with the required version.
            // The identity fields are still filled in, so the host can report which plugin
            // refused.
            if (ver < 2.0)
            {
                PluginLogger.Warn("Init rejected — ParamsVersion " + ver.ToString() + " < 2.0");
                outParams = ProtocolHelper.Pack(
                    "Res",           ResultCodes.HigherVersion,
                    "ResDesc",       "Requires ParamsVersion >= 2.0",
                    "Name",          PluginName,
                    "Desc",          PluginDesc,
                    "FileVersion",   FileVersion,
                    "ParamsVersion", ReqParamsVersion);
                return;
            }
            // The accepted reply carries OK, the plugin identity and the two capability flags
            // SubTotalRequired and ItemSoldBehavior, both set to "1".
            outParams = ProtocolHelper.Pack(
                "Res",              ResultCodes.OK,
                "Name",             PluginName,
                "Desc",             PluginDesc,
                "FileVersion",      FileVersion,
                "ParamsVersion",    ReqParamsVersion,
                "SubTotalRequired", "1",
                "ItemSoldBehavior", "1");
        }

        /// <summary>Called with the path to the POS root INI file — config is loaded here.</summary>
        public void SetConfiguration(string inParams, out string outParams)
        {
            // Every later INI read and write, and the logger setup, uses this path, so this call
            // has to come before Setup or Open for settings to load.
            _iniFilePath    = ProtocolHelper.Unpack(inParams, "MainIniFile");
            string rw = ProtocolHelper.Unpack(inParams, "ReceiptWidth");
            int rwVal;
            // Only a positive integer replaces the width. For example "0", "-5" or "abc" keep the
            // current value, which is 42 by default.
            if (!string.IsNullOrEmpty(rw) && int.TryParse(rw, out rwVal) && rwVal > 0)
                _receiptWidth = rwVal;
            // Store and terminal numbers that are missing or non-numeric become 0 through
            // ParseNumber.
            _stationSection = IniHelper.StationSection(
                ParseNumber(ProtocolHelper.Unpack(inParams, "StoreNumb")),
                ParseNumber(ProtocolHelper.Unpack(inParams, "TermNumb")));
            // LoadConfig has to run after _stationSection is set, or station keys come from the
            // shared section. The logger is initialised afterwards, so it sees the loaded
            // EnableLog flag.
            LoadConfig();
            PluginLogger.Init(_iniFilePath, ConfigEnableLog);
            PluginLogger.Info("SetConfiguration. INI=" + _iniFilePath + " Station=[" + _stationSection + "] Terminal=" + (string.IsNullOrEmpty(ConfigTerminal) ? "<not configured — run Setup on this station>" : ConfigTerminal));
            outParams = string.Empty;
        }

        /// <summary>Open the setup dialog pre-loaded with current config.</summary>
        public void Setup(string inParams, out string outParams)
        {
            PluginLogger.Info("Setup dialog opening.");
            // Setup is modal. The dialog starts from the current Config values and the station id
            // derived from the section name, so the user edits the settings of this station only.
            using (var dlg = new SetupDialog(
                ConfigAppKey, ConfigTerminal, ConfigTerminalSearchBy, ConfigSemiUrl, ConfigTimeout, ConfigEnableLog,
                ConfigWelcomeScreen, ConfigDeclineScreen, ConfigDeclineTimeout,
                ConfigEnableTips, ConfigTipMode, ConfigTipSuggestions, ConfigTipBeforeTax,
                ConfigEnableCartDisplay, ConfigCartDisplayMaxItems,
                ConfigPingInterval, ConfigPingMaxFailures,
                ConfigReceiptType,
                IniHelper.StationId(_stationSection)))
            {
                // Only OK persists. SaveConfig reloads everything, and the logger is
                // re-initialised so an EnableLog change applies at once. The host learns through
                // Changed 1 or 0 whether anything was saved.
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    SaveConfig(
                        dlg.AppKey, dlg.Terminal, dlg.TerminalSearchBy, dlg.SemiUrl, dlg.Timeout, dlg.EnableLog,
                        dlg.WelcomeScreen, dlg.DeclineScreen, dlg.DeclineTimeout,
                        dlg.EnableTips, dlg.TipMode, dlg.TipSuggestions, dlg.TipBeforeTax,
                        dlg.EnableCartDisplay, dlg.CartDisplayMaxItems,
                        dlg.PingInterval, dlg.PingMaxFailures,
                        dlg.ReceiptType);
                    PluginLogger.Init(_iniFilePath, ConfigEnableLog);
                    PluginLogger.Info("Setup saved. Terminal=" + dlg.Terminal + " TerminalSearchBy=" + dlg.TerminalSearchBy + " EnableLog=" + dlg.EnableLog.ToString() + " EnableTips=" + dlg.EnableTips.ToString() + " TipMode=" + dlg.TipMode);
                    outParams = ProtocolHelper.Pack("Res", ResultCodes.OK, "Changed", "1");
                }
                else
                {
                    PluginLogger.Info("Setup cancelled.");
                    outParams = ProtocolHelper.Pack("Res", ResultCodes.OK, "Changed", "0");
                }
            }
        }

        /// <summary>POS passes its MainForm so the plugin can call back into POS.</summary>
        public void Open([MarshalAs(UnmanagedType.IUnknown)] object pos, string inParams, out string outParams)
        {
            // The `as` casts query the host object for each interface and yield null when it is
            // not supported. The basic interface is required, while the 5.1.0 one is optional.
            _pos     = pos as IPOSPlugin.IPOS;
            _pos510  = pos as IPOSPlugin.IPOS_5_1_0;
            _isOpen  = _pos != null;

            // Without the basic interface the plugin stays closed. No context is captured, no
            // welcome screen is sent and no monitor is started.
            if (!_isOpen)
            {
                PluginLogger.Error("Open failed — could not acquire IPOS interface.");
                outParams = ProtocolHelper.Error(ResultCodes.Error, "Failed to acquire IPOS interface.");
                return;
            }

            // The context is captured on the host's calling thread. When that thread has none, the
            // base SynchronizationContext is used, whose Post runs callbacks on the thread pool
            // instead of the host thread.
            _mainThreadContext = SynchronizationContext.Current ?? new SynchronizationContext();
            PluginLogger.Info("Open. IPOS_5_1_0=" + (_pos510 != null ? "yes" : "no") + " SyncCtx=" + _mainThreadContext.GetType().Name);
            // The terminal is set to its idle screen and monitoring begins only after the host
            // interface is confirmed.
            SendWelcomeOrCustomScreenAsync();
            _monitor.Start();
            outParams = ProtocolHelper.Pack("Res", ResultCodes.OK);
        }

        /// <summary>POS is shutting down — release resources.</summary>
        public void Close(string inParams, out string outParams)
        {
            PluginLogger.Info("Close.");
            // The monitor is stopped before the references are cleared, and WarnTerminalDown also
            // returns early once _pos is null, so no warning reaches a host that is closing.
            _monitor.Stop();
            DismissWaitingDialog();
            // The cart is disposed here, though the cart and monitor objects themselves are kept,
            // since they are readonly and created only in the constructor.
            _cart.Dispose();
            _pos     = null;
            _pos510  = null;
            _isOpen  = false;
            outParams = string.Empty;
        }

        /// <summary>Called every N seconds by POS for periodic tasks.</summary>
        public void Timer(string inParams, out string outParams)
        {
            // The periodic host tick needs no work; terminal health checks run on the monitor's
            // own schedule.
            outParams = string.Empty;
        }

        // ── IPOSTransactionExtension ─────────────────────────────────────────

        /// <summary>Cancel a pending async operation (e.g. tender timeout).</summary>
        public void AbortAsyncOperation(string inParams, out string outParams)
        {
            // The host gave up waiting for the tender. The guard is set first, so a result
            // arriving later from the processor is dropped instead of completing an abandoned
            // context.
            PluginLogger.Warn("AbortAsyncOperation. PendingContextID=" + (_pendingContextID ?? "none"));
            _tenderCompleted = true;
            DismissWaitingDialog();
            // The terminal operation is cancelled and the monitor that Tender paused is resumed,
            // because OnPaymentComplete, which normally resumes it, may never run.
            _processor.BeginCancel();
            _monitor.Resume();
            _pendingContextID = null;
            // A configured decline timeout of 0 or less falls back to 5 seconds before the timeout
            // message is shown.
            int delay = ConfigDeclineTimeout > 0 ? ConfigDeclineTimeout : DefaultDeclineTimeout;
            ShowDeclineScreenThenRestoreAsync("Transaction timed out", delay);
            outParams = ProtocolHelper.Pack("Res", ResultCodes.OK, "ResDesc", "Cancelled");
        }

        /// <summary>A cashier logged in.</summary>
        public void Login(string inParams, out string outParams)
        {
            // The cashier name is kept between Login and Logout and is used here only for log
            // lines.
            _cashierName = ProtocolHelper.Unpack(inParams, "CashierName");
            PluginLogger.Info("Login. Cashier=" + (_cashierName ?? string.Empty));
            outParams = string.Empty;
        }

        /// <summary>The cashier logged out.</summary>
        public void Logout(string inParams, out string outParams)
        {
            PluginLogger.Info("Logout. Cashier=" + (_cashierName ?? string.Empty));
            _cashierName = null;
            outParams = string.Empty;
        }

        /// <summary>A sale transaction began — store the training, reversal and refund flags.</summary>
        public void BeginTransaction(string inParams, out string outParams)
        {
            // Each flag defaults to false when absent. Reversal and RefundMode steer how Tender
            // builds its request and how the receipt is labelled.
            _trainingMode  = ProtocolHelper.UnpackBool(inParams, "Training", false);
            _isReversal    = ProtocolHelper.UnpackBool(inParams, "Reversal", false);
            _isRefundMode  = ProtocolHelper.UnpackBool(inParams, "RefundMode", false);
            // Per-sale totals, payment ids, item amounts and the cart restart from zero. The
            // reversal ids are left in place for the reversal's tender.
            _saleTotal       = 0;
            _taxTotal        = 0;
            _paymentIds.Clear();
            _itemAmounts.Clear();
            _cart.Clear();
            PluginLogger.Info("BeginTransaction. Training=" + _trainingMode + " Reversal=" + _isReversal + " RefundMode=" + _isRefundMode + " ReversalPaymentIds=" + _reversalPaymentIds.Count);
            outParams = ProtocolHelper.Ok();
        }

        /// <summary>Sale completed — clear the cart and restore the terminal screen.</summary>
        public void EndTransaction(string inParams, out string outParams)
        {
            string contextId = ProtocolHelper.Unpack(inParams, "ContextID");
            // The ending transaction's context id replaces the pending one.
            _pendingContextID = contextId;
            PluginLogger.Info("EndTransaction. ContextID=" + contextId + " Total=" + _saleTotal + " Payments=" + _paymentIds.Count);
            _cart.Clear();
            // The idle screen is only restored here when cart display is on, because that is when
            // the terminal was showing the cart.
            if (ConfigEnableCartDisplay)
                SendWelcomeOrCustomScreenAsync();
            // Payment IDs are handed back as ReversalData so a later reversal can void them.
            string reversalData = _paymentIds.Count > 0 ? string.Join(",", _paymentIds.ToArray()) : string.Empty;
            outParams = ProtocolHelper.Pack("Res", ResultCodes.OK, "ReversalData", reversalData);
        }

        /// <summary>The sale is about to be put on hold — no plugin action needed.</summary>
        public void BeforeHold(string inParams, out string outParams)
        {
            PluginLogger.Info("BeforeHold.");
            outParams = ProtocolHelper.Ok();
        }

        /// <summary>Sale put on hold — discard tracking state.</summary>
        public void Hold(string inParams, out string outParams)
        {
            // Holding discards all tracking. RestoreHold does no reconstruction, so totals start
            // again from whatever items the host reports after the restore.
            PluginLogger.Info("Hold. Discarding sale total=" + _saleTotal);
            _saleTotal       = 0;
            _taxTotal        = 0;
            _paymentIds.Clear();
            _itemAmounts.Clear();
            _cart.Clear();
            if (ConfigEnableCartDisplay)
                SendWelcomeOrCustomScreenAsync();
            outParams = string.Empty;
        }

        /// <summary>A held transaction is being restored.</summary>
        public void RestoreHold(string inParams, out string outParams)
        {
            PluginLogger.Info("RestoreHold.");
            outParams = string.Empty;
        }

        /// <summary>Sale cancelled — void any already-approved tenders.</summary>
        public void CancelSale(string inParams, out string outParams)
        {
            PluginLogger.Info("CancelSale. Total was=" + _saleTotal + " Payments=" + _paymentIds.Count);
            // Voids run only outside training. Training payments are never added to the list
            // anyway, because OnPaymentComplete skips them.
            if (!_trainingMode)
            {
                foreach (string id in _paymentIds)
                    _processor.BeginVoid(id, "USER_CANCEL");
            }
            _saleTotal       = 0;
            _taxTotal        = 0;
            _paymentIds.Clear();
            _itemAmounts.Clear();
            _cart.Clear();
            // A terminal cancel is also sent when tips are enabled, and only outside training.
            if (!_trainingMode && ConfigEnableTips)
                _processor.BeginCancel();
            outParams = string.Empty;
        }

        /// <summary>Validate a reversal — collect the payment IDs of the referenced transaction.</summary>
        public void StartReversalValidation(string inParams, out string outParams)
        {
            // Rebuilds the reversal ids from the ReversalData that EndTransaction produced. For
            // example " a, ,b" becomes a and b, with blank and whitespace-only parts dropped.
            string reversedNo = ProtocolHelper.Unpack(inParams, "ReversedTransNumb");
            string reversalData = ProtocolHelper.Unpack(inParams, "ReversalData");
            // Clearing first means a validation without ReversalData leaves no ids from an earlier
            // reversal behind.
            _reversalPaymentIds.Clear();
            if (!string.IsNullOrEmpty(reversalData))
            {
                foreach (string part in reversalData.Split(','))
                {
                    string id = part.Trim();
                    if (!string.IsNullOrEmpty(id)) _reversalPaymentIds.Add(id);
                }
            }
            PluginLogger.Info("StartReversalValidation. ReversedTransNumb=" + reversedNo + " ReversalData=" + reversalData + " PaymentIds=" + _reversalPaymentIds.Count);
            outParams = string.Empty;
        }

        /// <summary>Acknowledge reversal validation complete (POS always calls this).</summary>
        public void EndReversalValidation(string inParams, out string outParams)
        {
            // Replies OK at once. On 5.1.0 hosts the completion is also posted to the main-thread
            // context instead of being called inline. A non-null _pos510 implies Open captured a
            // context, so the Post has a target.
            string ctx = ProtocolHelper.Unpack(inParams, "ContextID");
            PluginLogger.Warn("EndReversalValidation. ContextID=" + ctx);
            if (_pos510 != null)
            {
                // The local copy keeps the interface for the posted callback even if Close nulls
                // the field first.
                IPOSPlugin.IPOS_5_1_0 pos510 = _pos510;
                _mainThreadContext.Post(_ =>
                {
                    try
                    {
                        string outP;
                        pos510.EndReversalValidationCompletion(
                            ProtocolHelper.Pack("PluginName", PluginName, "ContextID", ctx, "Res", ResultCodes.OK),
                            out outP);
                    }
                    catch (Exception ex) { PluginLogger.Error("EndReversalValidationCompletion threw on main thread.", ex); }
                }, null);
            }
            outParams = ProtocolHelper.Ok();
        }

        /// <summary>A customer is about to be selected — no plugin action needed.</summary>
        public void BeforeCustomerSelected(string inParams, out string outParams)
        {
            // The customer and loyalty callbacks only write Debug log lines and reply without
            // changing any state.
            PluginLogger.Debug("BeforeCustomerSelected. CustomerNumb=" + ProtocolHelper.Unpack(inParams, "CustomerNumb"));
            outParams = ProtocolHelper.Ok();
        }

        /// <summary>Customer selected — no plugin action needed.</summary>
        public void CustomerSelected(string inParams, out string outParams)
        {
            PluginLogger.Debug("CustomerSelected. CustomerNumb=" + ProtocolHelper.Unpack(inParams, "CustomerNumb"));
            outParams = string.Empty;
        }

        /// <summary>Customer removed — no plugin action needed.</summary>
        public void CustomerRemoved(string inParams, out string outParams)
        {
            PluginLogger.Debug("CustomerRemoved. CustomerNumb=" + ProtocolHelper.Unpack(inParams, "CustomerNumb"));
            outParams = string.Empty;
        }

        /// <summary>A loyalty card is about to be entered — no plugin action needed.</summary>
        public void BeforeLoyaltyCardEntered(string inParams, out string outParams)
        {
            PluginLogger.Debug("BeforeLoyaltyCardEntered. LoyaltyType=" + ProtocolHelper.Unpack(inParams, "LoyaltyType"));
            outParams = ProtocolHelper.Ok();
        }

        /// <summary>Loyalty card entered — no plugin action needed.</summary>
        public void LoyaltyCardEntered(string inParams, out string outParams)
        {
            PluginLogger.Debug("LoyaltyCardEntered. LoyaltyType=" + ProtocolHelper.Unpack(inParams, "LoyaltyType"));
            outParams = string.Empty;
        }

        /// <summary>Loyalty card removed — no plugin action needed.</summary>
        public void LoyaltyCardRemoved(string inParams, out string outParams)
        {
            PluginLogger.Debug("LoyaltyCardRemoved. LoyaltyType=" + ProtocolHelper.Unpack(inParams, "LoyaltyType"));
            outParams = string.Empty;
        }

        /// <summary>An item is about to be sold — no plugin action needed.</summary>
        public void ItemBeforeSold(string inParams, out string outParams)
        {
            // Nothing is checked before the sale. Totals are only updated once ItemSold confirms
            // the item.
            PluginLogger.Debug("ItemBeforeSold. ItemID=" + ProtocolHelper.Unpack(inParams, "ItemID") + " Amount=" + ProtocolHelper.Unpack(inParams, "Amount"));
            outParams = ProtocolHelper.Ok();
        }

        /// <summary>Item sold — keep a running total so Tender can send the right amount.</summary>
        public void ItemSold(string inParams, out string outParams)
        {
            // Tax per item is the gap between the taxed and untaxed amounts. For example Amount
            // 10.00 and AmountWTx 11.30 give tax 1.30, and the running totals grow by 10.00 and
            // 1.30.
            string itemId   = ProtocolHelper.Unpack(inParams, "ItemID");
            string desc     = ProtocolHelper.Unpack(inParams, "Desc");
            decimal amount    = ProtocolHelper.UnpackDecimal(inParams, "Amount", 0m);
            decimal amountWTx = ProtocolHelper.UnpackDecimal(inParams, "AmountWTx", 0m);
            decimal itemTax   = amountWTx - amount;
            // Record types other than the three tested below still count in the totals but never
            // appear in the cart.
            int itemRecType   = ProtocolHelper.UnpackInt(inParams, "ItemRecordType", 1);
            _saleTotal += amount;
            _taxTotal  += itemTax;
            // Items without an ID count in the totals but cannot be subtracted by ItemVoided
            // later.
            if (!string.IsNullOrEmpty(itemId))
                _itemAmounts[itemId] = new decimal[] { amount, itemTax };
            // The cart only receives item, department and subdepartment records that have a
            // description, and only when cart display is on.
            if (ConfigEnableCartDisplay && !string.IsNullOrEmpty(desc) &&
                (itemRecType == ItemRecordType.Item
                 || itemRecType == ItemRecordType.Department
                 || itemRecType == ItemRecordType.SubDepartment))
            {
                _cart.AddItem(itemId, desc, amount);
                // Each change schedules a cart refresh with the current running sale and tax
                // totals. How refreshes are batched is up to the cart.
                _cart.ScheduleUpdate(_saleTotal, _taxTotal);
            }
            PluginLogger.Debug("ItemSold. ItemID=" + itemId + " Amount=" + amount + " Tax=" + itemTax + " RunningTotal=" + _saleTotal);
            outParams = string.Empty;
        }

        /// <summary>Item refreshed — no plugin action needed.</summary>
        public void ItemRefresh(string inParams, out string outParams)
        {
            outParams = string.Empty;
        }

        /// <summary>Item voided — pull the pending amount from the total so we do not charge for it.</summary>
        public void ItemVoided(string inParams, out string outParams)
        {
            // Undoes ItemSold using the stored pair. For example totals 25.00 and 3.25 with a
            // stored entry of 10.00 and 1.30 become 15.00 and 1.95, and the entry is removed so a
            // second void of the same ID finds nothing.
            string itemId = ProtocolHelper.Unpack(inParams, "ItemID");
            decimal[] stored;
            if (!string.IsNullOrEmpty(itemId) && _itemAmounts.TryGetValue(itemId, out stored))
            {
                _saleTotal -= stored[0];
                _taxTotal  -= stored[1];
                _itemAmounts.Remove(itemId);
                if (ConfigEnableCartDisplay)
                {
                    _cart.RemoveItem(itemId);
                    _cart.ScheduleUpdate(_saleTotal, _taxTotal);
                }
                PluginLogger.Debug("ItemVoided. ItemID=" + itemId + " Reversed Amount=" + stored[0] + " Tax=" + stored[1] + " RunningTotal=" + _saleTotal);
            }
            else
            {
                // An unknown or empty ID leaves the totals and cart unchanged and only logs a
                // warning.
                PluginLogger.Warn("ItemVoided. ItemID=" + itemId + " — not found in tracked items.");
            }
            outParams = string.Empty;
        }

        /// <summary>Sub-total updated.</summary>
        public void SubTotal(string inParams, out string outParams)
        {
            // The cart is frozen at subtotal. OnPaymentComplete unfreezes it only for a split
            // tender that still owes money with cart display on.
            _cart.Freeze();
            PluginLogger.Debug("SubTotal. CurrentSaleAmount=" + ProtocolHelper.Unpack(inParams, "CurrentSaleAmount"));
            // Async 0 tells the host this step is finished synchronously. NoChange 0 is returned
            // alongside it.
            outParams = ProtocolHelper.Pack(
                "Res",      ResultCodes.OK,
                "Async",    "0",
                "NoChange", "0");
        }

        /// <summary>POS is about to start a tender — no plugin action needed.</summary>
        public void BeforeTender(string inParams, out string outParams)
        {
            PluginLogger.Debug("BeforeTender. Function=" + ProtocolHelper.Unpack(inParams, "TenderFunction") + " Amount=" + ProtocolHelper.Unpack(inParams, "TenderAmount"));
            outParams = ProtocolHelper.Ok();
        }

        /// <summary>Tender requested — start the terminal payment and return async.</summary>
        public void Tender(string inParams, out string outParams)
        {
            // Starts a terminal payment and returns before it finishes. The result arrives later
            // through OnPaymentComplete, which answers the host with TenderCompletion.
            string contextId = ProtocolHelper.Unpack(inParams, "ContextID");
            string function  = ProtocolHelper.Unpack(inParams, "TenderFunction");
            string amountStr = ProtocolHelper.Unpack(inParams, "TenderAmount");

            _pendingContextID      = contextId;
            _pendingTenderFunction = function;

            decimal amount;
            // The invariant culture keeps a "12.50" from the host parsing the same on any locale.
            // A failed parse leaves amount at 0, which is then sent to the terminal.
            decimal.TryParse(amountStr, System.Globalization.NumberStyles.Any,
                CultureInfo.InvariantCulture, out amount);

            // The guard is reset before the payment starts, so this tender's result is accepted
            // exactly once.
            _tenderCompleted = false;
            _pendingTenderAmount = amount;

            // A missing RemainingToPay defaults to the tender amount, so that tender counts as
            // paying the sale in full when the result comes back.
            _pendingRemainingToPay = ProtocolHelper.UnpackDecimal(inParams, "RemainingToPay", amount);
            PluginLogger.Info("Tender: " + inParams);
            PluginLogger.Info("Tender. ContextID=" + contextId + " Function=" + function + " Amount=" + amount
                + " Training=" + _trainingMode + " Reversal=" + _isReversal + " RefundMode=" + _isRefundMode);

            // A negative tender is treated as a refund even outside RefundMode. Refunds get no
            // tips and skip the host tax lookup below.
            bool isRefund = _isRefundMode || amount < 0m;

            // Prefer the host's current tax totals; the accumulated tax from ItemSold is the fallback.
            decimal taxAmount = _taxTotal;
            // Only ordinary sales query the host. For example Tax1 0.65, Tax2 0.65 and Tax3 and
            // Tax4 absent give 1.30. Reversals, refunds and a failing CurrentTotals call send the
            // tax accumulated from ItemSold.
            if (_pos != null && !_isReversal && !isRefund)
            {
                try
                {
                    string totals = null;
                    // The ref string starts as null and is filled by the host. A missing key in it
                    // unpacks as 0.
                    _pos.CurrentTotals(string.Empty, ref totals);
                    decimal tax1 = ProtocolHelper.UnpackDecimal(totals, "Tax1",     0m);
                    decimal tax2 = ProtocolHelper.UnpackDecimal(totals, "Tax2",     0m);
                    decimal tax3 = ProtocolHelper.UnpackDecimal(totals, "Tax3",     0m);
                    decimal tax4 = ProtocolHelper.UnpackDecimal(totals, "Tax4",     0m);
                    decimal sub  = ProtocolHelper.UnpackDecimal(totals, "SubTotal", 0m);
                    decimal tot  = ProtocolHelper.UnpackDecimal(totals, "Total",    0m);

                    taxAmount = tax1 + tax2 + tax3 + tax4;
                    PluginLogger.Info("CurrentTotals: SubTotal=" + sub + " Tax1=" + tax1 + " Tax2=" + tax2 + " Tax3=" + tax3 + " Tax4=" + tax4 + " Total=" + tot + " TaxSum=" + taxAmount + " (accumulated=" + _taxTotal + ")");
                }
                catch (Exception ex)
                {
                    PluginLogger.Warn("CurrentTotals failed, using accumulated tax. " + ex.Message);
                }
            }

            // TipEnabled is forced off for refunds whatever the station setting. The raw
            // suggestion text is passed through for the processor to interpret.
            var req = new PaymentRequest
            {
                ContextID      = contextId,
                TenderFunction = function,
                Amount         = amount,
                TaxAmount      = taxAmount,
                IsTraining     = _trainingMode,
                IsRefund       = isRefund,
                IsReversal     = _isReversal,
                TipEnabled     = ConfigEnableTips && !isRefund,
                TipMode        = ConfigTipMode,
                TipSuggestionsRaw = ConfigTipSuggestions,
                TipBeforeTax   = ConfigTipBeforeTax
            };
            if (_isReversal)
            {
                // The ids are copied into a new list before the shared one is cleared, so the
                // request keeps its own copy and a later sale cannot reuse them.
                req.ReversalPaymentIds = new System.Collections.Generic.List<string>(_reversalPaymentIds);
                _reversalPaymentIds.Clear();
            }
            _cashierCancelled = false;

            // Terminal monitoring is paused while the payment runs.
            _monitor.Pause();
            // Tender returns right after this call. The processor is handed the completion
            // callback together with the main-thread context.
            _processor.BeginPayment(req, OnPaymentComplete, _mainThreadContext);

            // Reversals get no waiting dialog, so their cancellation can only come through
            // AbortAsyncOperation.
            if (!_isReversal)
            {
                // Any dialog left from an earlier tender is closed before a new one replaces the
                // field.
                DismissWaitingDialog();
                // The dialog gets the amount and configured timeout. Its cancel action asks the
                // processor to cancel, and its close handler records a cashier cancel and
                // dismisses the dialog.
                _waitingDialog = new WaitingDialog(amount, ConfigTimeout, () => _processor.BeginCancel(), (s, ev) =>
                {
                    _cashierCancelled = true;
                    PluginLogger.Info("WaitingDialog — cashier cancel requested. Closing dialog.");
                    DismissWaitingDialog();
                });
                if (isRefund)
                    _waitingDialog.TitleText = "💳  Processing Refund";
                _waitingDialog.Show();
            }

            // Async 1 makes the host wait for TenderCompletion, with a limit of 60 seconds after
            // which the host calls AbortAsyncOperation.
            outParams = ProtocolHelper.Pack(
                "Res",      ResultCodes.OK,
                "Async",    "1",
                "Timeout",  TenderTimeout.ToString());
        }

        /// <summary>Tender received and applied — no plugin action needed.</summary>
        public void AfterTender(string inParams, out string outParams)
        {
            PluginLogger.Debug("AfterTender. Function=" + ProtocolHelper.Unpack(inParams, "TenderFunction") + " ApprovedAmount=" + ProtocolHelper.Unpack(inParams, "ApprovedAmount"));
            outParams = string.Empty;
        }

        /// <summary>Prepaid card activation signal.</summary>
        public void PrepaidActivation(string inParams, out string outParams)
        {
            PluginLogger.Info("PrepaidActivation — not supported.");
            // Prepaid activation, MSR exposure and ReadCard all answer NotSupported so the host
            // does not rely on them.
            outParams = ProtocolHelper.Error(ResultCodes.NotSupported, "PrepaidActivation not supported.");
        }

        /// <summary>POS sends a special card command (programming card etc.).</summary>
        public void GenericFunction(string inParams, out string outParams)
        {
            // Only the argument RESET, matched case-insensitively, triggers work. Any other
            // argument is answered with OK and nothing else happens.
            string arg = ProtocolHelper.Unpack(inParams, "CardArgument");
            PluginLogger.Info("GenericFunction. CardArgument=" + arg);
            if (string.Equals(arg, "RESET", StringComparison.OrdinalIgnoreCase))
            {
                // Reset the terminal on a background thread.
                PaymentProcessor proc = _processor;
                string customMsg = ConfigWelcomeScreen;
                System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        BriteViaApiResult r = proc.Reset();
                        PluginLogger.Info("GenericFunction RESET " + (r.Success ? "OK" : "failed: " + r.ErrorMessage));
                        // RESET returns the terminal to idle, overwriting the welcome screen; re-send it if configured.
                        if (!string.IsNullOrEmpty(customMsg))
                        {
                            // The custom welcome text is resent 3 seconds after the reset on the
                            // pool thread. The host call has already returned OK by then.
                            System.Threading.Thread.Sleep(3000);
                            BriteViaApiResult sr = proc.SetScreen(customMsg, "message");
                            PluginLogger.Info("GenericFunction RESET welcome " + (sr.Success ? "OK" : "failed: " + sr.ErrorMessage));
                        }
                    }
                    catch (Exception ex) { PluginLogger.Error("GenericFunction RESET failed.", ex); }
                });
                outParams = ProtocolHelper.Ok();
                return;
            }
            outParams = ProtocolHelper.Ok();
        }

        // ── IPOSTransactionExtension_4_1_3_19 ───────────────────────────────

        /// <summary>Whether the plugin wishes POS to expose the MSR reader as a scan device.</summary>
        public void IsExposeMSRReader(string inParams, out string outParams)
        {
            PluginLogger.Debug("IsExposeMSRReader — not supported.");
            outParams = ProtocolHelper.Error(ResultCodes.NotSupported, "No MSR exposed.");
        }

        /// <summary>Read a card — not applicable for SPIn flow.</summary>
        public void ReadCard(string inParams, out string outParams)
        {
            PluginLogger.Info("ReadCard — not supported.");
            outParams = ProtocolHelper.Error(ResultCodes.NotSupported, "ReadCard not supported.");
        }

        // ── IPOSTransactionExtension_4_1_2 ───────────────────────────────────

        /// <summary>POS is printing — no plugin action needed.</summary>
        public void Print(string inParams, out string outParams)
        {
            outParams = ProtocolHelper.Ok();
        }

        /// <summary>Signature capture — no signature prompt is requested.</summary>
        public void SignatureCapture(string inParams, out string outParams)
        {
            PluginLogger.Debug("SignatureCapture. ContextID=" + ProtocolHelper.Unpack(inParams, "ContextID"));
            // Answers synchronously with no signature prompt, and the completion reports
            // SignaturedCaptured as 0 to match.
            outParams = ProtocolHelper.Pack(
                "Res",                  ResultCodes.OK,
                "Async",                "0",
                "PromptForSignature",   "0");
        }

        /// <summary>Void the tenders already approved in this transaction.</summary>
        public void VoidTenderInTrans(string inParams, out string outParams)
        {
            // Voids every tracked approved payment outside training, then clears the list so
            // EndTransaction reports no ReversalData for them.
            string contextId = ProtocolHelper.Unpack(inParams, "ContextID");
            PluginLogger.Warn("VoidTenderInTrans. ContextID=" + contextId + " TrackedPayments=" + _paymentIds.Count);
            if (!_trainingMode)
                foreach (string id in _paymentIds)
                    _processor.BeginVoid(id, "USER_CANCEL");
            _paymentIds.Clear();
            // On 5.1.0 hosts the completion is posted to the main thread, following the same
            // pattern as EndReversalValidation.
            if (_pos510 != null)
            {
                IPOSPlugin.IPOS_5_1_0 pos510 = _pos510;
                _mainThreadContext.Post(_ =>
                {
                    try
                    {
                        string outP;
                        pos510.VoidTenderInTransCompletion(
                            ProtocolHelper.Pack("PluginName", PluginName, "ContextID", contextId, "Res", ResultCodes.OK),
                            out outP);
                    }
                    catch (Exception ex) { PluginLogger.Error("VoidTenderInTransCompletion threw on main thread.", ex); }
                }, null);
            }
            outParams = ProtocolHelper.Ok();
        }

        // ── Helpers ──────────────────────────────────────────────────────────

        private void OnPaymentComplete(PaymentResult result)
        {
            DismissWaitingDialog();
            _monitor.Resume();
            _monitor.ResetFailures();
            // A result arriving after AbortAsyncOperation, or a second result for the same tender,
            // stops here without a host call.
            if (_tenderCompleted)
            {
                PluginLogger.Warn("OnPaymentComplete — already completed (AbortAsyncOperation), ignoring.");
                return;
            }
            _tenderCompleted = true;
            // Once the host is closed there is nowhere to report. The guard is already set, so the
            // result is simply lost.
            if (_pos == null) { PluginLogger.Error("OnPaymentComplete — _pos is null."); return; }

            string posRes;
            string posResDesc;
            string warnMessage = null;

            // Failures are classified by the processor's message text. A message containing
            // "cancel" in any case counts as cancelled, and one containing "conflicting" as
            // terminal busy. Cancelled is tested first, so a message with both words is reported
            // as cancelled.
            bool isCancelled = !result.Approved && !string.IsNullOrEmpty(result.ErrorMessage) &&
                               result.ErrorMessage.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0;

            bool isBusy = !result.Approved &&
                          !string.IsNullOrEmpty(result.ErrorMessage) &&
                          result.ErrorMessage.IndexOf("conflicting", StringComparison.OrdinalIgnoreCase) >= 0;

            if (result.Approved)
            {
                // Approved results map to the offline or online approval code. Training approvals
                // get their own description.
                posRes     = result.Offline ? ResultCodes.ApprovedOffline : ResultCodes.ApprovedOnline;
                posResDesc = result.IsTraining ? "Approved (Training)" : "Approved";
            }
            else if (isCancelled)
            {
                posRes     = ResultCodes.Cancelled;
                // The description depends on whether the cashier pressed cancel in the waiting
                // dialog, and the same text is shown on the terminal.
                posResDesc = _cashierCancelled ? "Cancelled by cashier" : "Transaction cancelled";
                warnMessage = posResDesc;
            }
            else if (isBusy)
            {
                posRes     = ResultCodes.Declined;
                posResDesc = "Terminal busy, try again";
                warnMessage = "Terminal busy";
            }
            else
            {
                // A plain decline passes the processor's message to the host, or "Declined" when
                // there is none. The terminal instead shows the configured decline screen text,
                // which may be empty.
                posRes     = ResultCodes.Declined;
                posResDesc = string.IsNullOrEmpty(result.ErrorMessage) ? "Declined" : result.ErrorMessage;
                warnMessage = ConfigDeclineScreen;
            }

            string resolvedFunc;
            // Failed tenders echo the requested function, or "0" when none was recorded. Approved
            // tenders let CardTypeMapper choose a function from the card type.
            if (!result.Approved) resolvedFunc = _pendingTenderFunction ?? "0";
            else                  resolvedFunc = CardTypeMapper.Resolve(result.CardType, _pendingTenderFunction);

            PluginLogger.Info("TenderCompletion. Res=" + posRes + " ResDesc=" + posResDesc + " Approved=" + result.Approved + " Amount=" + result.ApprovedAmount
                + " Tip=" + result.TipAmount + " Auth=" + result.AuthNumber + " Last4=" + result.Last4Digits
                + " Card=" + result.CardType + " Entry=" + result.EntryType + " PaymentId=" + result.PaymentId
                + " Offline=" + result.Offline + " Function=" + resolvedFunc + " CashierCancel=" + _cashierCancelled);

            string posOut = null;

            // Reversal approved: no terminal screen action needed.
            if (result.Approved && _isReversal)
            {
                PluginLogger.Info("Reversal approved — no terminal screen action.");
            }
            else
            if (result.Approved && !result.IsTraining)
            {
                // Only approved, non-training, non-reversal payments with an id are tracked for
                // later voids and ReversalData.
                if (!string.IsNullOrEmpty(result.PaymentId))
                    _paymentIds.Add(result.PaymentId);
                // For example, with 50.00 remaining an approval of 50.00 or more counts as full
                // payment, while 20.00 is a split tender with 30.00 still owed.
                if (result.ApprovedAmount >= _pendingRemainingToPay)
                {
                    // Full sale approved — clear everything and show thank-you
                    _cart.Clear();
                    ShowThankYouThenRestoreAsync(5);
                }
                else if (ConfigEnableCartDisplay)
                {
                    // Partial tender — update _saleTotal to reflect what is still owed so the next running total is correct.
                    decimal stillOwed = _pendingRemainingToPay - result.ApprovedAmount;
                    // The remaining balance is split back into sale and tax for the cart. For
                    // example 30.00 owed with tax 3.25 gives sale 26.75. If the tax exceeds what
                    // is owed, e.g. tax 40 against 30, the sale is clamped to 0 and the tax set to
                    // 30.
                    _saleTotal = stillOwed - _taxTotal;
                    if (_saleTotal < 0) { _saleTotal = 0; _taxTotal = stillOwed; }
                    _cart.Unfreeze();
                    _cart.ScheduleUpdate(_saleTotal, _taxTotal);
                    PluginLogger.Info("Split-tender: paid=" + result.ApprovedAmount + " remaining=" + stillOwed + " (sale=" + _saleTotal + " tax=" + _taxTotal + ")");
                }
                else
                {
                    // Partial tender, cart display disabled — show a brief thank-you before restoring the idle screen.
                    ShowThankYouThenRestoreAsync(3);
                }
            }
            else if (result.Approved && result.IsTraining)
            {
                // Approved training payments only clear the cart. No thank-you screen is shown and
                // no receipt is printed.
                _cart.Clear();
                PluginLogger.Info("Training mode — skipping terminal thank-you screen.");
            }
            else if (!result.IsTraining && !_isReversal)
            {
                // Declined — show a decline message then restore the welcome screen after a timeout.
                int delaySecs = ConfigDeclineTimeout > 0 ? ConfigDeclineTimeout : DefaultDeclineTimeout;
                // This branch covers declined, cancelled and busy results outside training and
                // reversal. A declined training result that is not a reversal matches no branch
                // and changes no screen.
                ShowDeclineScreenThenRestoreAsync(warnMessage, delaySecs);
            }
            else if (!result.Approved && _isReversal)
            {
                // Reversal declined — only logged; POS reports the failure from ResDesc.
                PluginLogger.Error("Reversal void failed — " + posResDesc);
            }

            // The payment receipt is printed before TenderCompletion.
            if (result.Approved && !result.IsTraining && ConfigReceiptType > 0)
            {
                // A receipt failure is logged and swallowed, so TenderCompletion is still sent to
                // the host.
                try { PrintPaymentReceipt(result); }
                catch (Exception recEx) { PluginLogger.Error("PrintPaymentReceipt failed.", recEx); }
            }

            // Money values go out as two-decimal invariant text, for example 12.5 becomes "12.50",
            // and every null result field is sent as an empty string.
            _pos.TenderCompletion(ProtocolHelper.Pack(
            "PluginName",        PluginName,
            "ContextID",         _pendingContextID ?? string.Empty,
            "Res",               posRes,
            "ResDesc",           posResDesc,
            "Function",          resolvedFunc,
            "ApprovedAmount",    result.ApprovedAmount.ToString("F2", CultureInfo.InvariantCulture),
            "TipAmount",         result.TipAmount.ToString("F2", CultureInfo.InvariantCulture),
            "TaxAmount",         result.TaxAmount.ToString("F2", CultureInfo.InvariantCulture),
            "AuthNumber",        result.AuthNumber        ?? string.Empty,
            "Last4Digits",       result.Last4Digits       ?? string.Empty,
            "CardType",          result.CardType          ?? string.Empty,
            "CardholderName",    result.CardholderName    ?? string.Empty,
            "EntryType",         result.EntryType         ?? string.Empty,
            "PaymentId",         result.PaymentId         ?? string.Empty,
            "ExternalPaymentId", result.ExternalPaymentId ?? string.Empty,
            "OrderId",           result.OrderId           ?? string.Empty,
            "ReferenceId",       result.ReferenceId       ?? string.Empty,
            "TransactionNo",     result.TransactionNo     ?? string.Empty,
            "TenderLabel",       result.TenderLabel       ?? string.Empty,
            "Offline",           result.Offline ? "1" : "0",
            "SignaturedCaptured", "0",
            "TenderOptions",     string.Empty
        ), ref posOut);
        }

        /// <summary>
        /// Build and print an EFT payment receipt via POS.Receipt().
        /// Called from OnPaymentComplete.
        /// </summary>
        private void PrintPaymentReceipt(PaymentResult result)
        {
            // A non-positive width falls back to 42 characters.
            int w = _receiptWidth > 0 ? _receiptWidth : 42;

            // ── Transaction type label ───────────────────────────────────────
            string txnType;
            // A negative approved amount prints as REFUND even outside RefundMode. Refund takes
            // precedence over reversal.
            if (_isRefundMode || result.ApprovedAmount < 0) txnType = "REFUND";
            else if (_isReversal)   txnType = "PURCHASE CORRECTION";
            else                    txnType = "PURCHASE";

            // ── Entry type → single char ─────────────────────────────────────
            string entryChar = "";
            string entry = result.EntryType ?? "";
            // CONTACTLESS is tested before CONTACT because "CONTACTLESS" also contains "CONTACT".
            // In the other order a tap would print as a contact read. An unmatched entry type adds
            // no letter.
            if (entry.IndexOf("CONTACTLESS", StringComparison.OrdinalIgnoreCase) >= 0) entryChar = "C";
            else if (entry.IndexOf("CONTACT", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     entry.IndexOf("EMV",     StringComparison.OrdinalIgnoreCase) >= 0) entryChar = "P";
            else if (entry.IndexOf("SWIPE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     entry.IndexOf("MSR",   StringComparison.OrdinalIgnoreCase) >= 0) entryChar = "S";
            else if (entry.IndexOf("KEY",    StringComparison.OrdinalIgnoreCase) >= 0 ||
                     entry.IndexOf("MANUAL", StringComparison.OrdinalIgnoreCase) >= 0) entryChar = "M";

            // ── Card line ────────────────────────────────────────────────────
            string cardLine = "";
            if (!string.IsNullOrEmpty(result.Last4Digits))
            {
                // For example last four 1234 with a contactless read gives "************1234 C".
                cardLine = "************" + result.Last4Digits;
                if (!string.IsNullOrEmpty(entryChar)) cardLine += " " + entryChar;
            }

            // Expiry not returned by SPIn terminal
            string expDate = "xx/xx";

            // ── Card brand ───────────────────────────────────────────────────
            string brand = ResolveCardBrand(result.CardType, result.AuthorizingNetwork, result.ApplicationLabel);

            // ── Build receipt lines ──────────────────────────────────────────
            var lines = new System.Collections.Generic.List<string>();

            lines.Add("");
            // The transaction type is centred between blank lines to head the receipt.
            lines.Add(CenterLine(txnType, w));
            lines.Add("");

            // Each optional field is printed only when the result carries it, so a result without
            // them gives a shorter receipt.
            if (!string.IsNullOrEmpty(result.ReferenceId))
                lines.Add(ReceiptPair("Seq. #:", result.ReferenceId, w));

            if (!string.IsNullOrEmpty(result.AuthNumber))
                lines.Add(ReceiptPair("AUTH #:", result.AuthNumber, w));

            if (!string.IsNullOrEmpty(brand))
                lines.Add(brand);

            // The masked card line is printed with the placeholder expiry right-aligned against
            // it.
            if (!string.IsNullOrEmpty(cardLine))
                lines.Add(ReceiptPair(cardLine, expDate, w));

            lines.Add("");
            // The printed total includes the tip, while TenderCompletion reports the approved
            // amount without it and the tip apart.
            decimal paidAmount = result.ApprovedAmount + result.TipAmount;
            // For example an approved 20.00 with a 3.00 tip prints "$23.00". FormatDollars drops
            // the sign, so refunds print as positive amounts.
            lines.Add(ReceiptPair("Total", FormatDollars(paidAmount), w));
            lines.Add("");

            if (!string.IsNullOrEmpty(result.AuthNumber))
            {
                // The approval line is only printed when there is an auth number, with the
                // transaction number appended when present.
                string approved = "00 APPROVED " + result.AuthNumber;
                if (!string.IsNullOrEmpty(result.TransactionNo)) approved += " " + result.TransactionNo;
                lines.Add(CenterLine(approved, w));
            }

            lines.Add("");
            // The brand is printed a second time next to the application identifier in the chip
            // data block.
            if (!string.IsNullOrEmpty(brand))   lines.Add(brand);
            if (!string.IsNullOrEmpty(result.ApplicationIdentifier))
                lines.Add("AID: " + result.ApplicationIdentifier);

            lines.Add("");
            lines.Add(CenterLine("CARDHOLDER ACKNOWLEDGES RECEIPT", w));
            lines.Add(CenterLine("OF GOODS AND/OR SERVICES IN THE", w));
            lines.Add(CenterLine("AMOUNT OF THE TOTAL SHOWN ABOVE", w));
            lines.Add("");
            lines.Add(CenterLine("Thank You/Merci!", w));
            lines.Add("");

            // ── Send via POS.Receipt() ───────────────────────────────────────
            var sb = new System.Text.StringBuilder();
            // The receipt text is a header record followed by one Line record per receipt line and
            // a final ReceiptCompleted record, all joined with commas.
            sb.Append(ProtocolHelper.Pack("PluginName", PluginName, "ReceiptType", ConfigReceiptType.ToString(), "AlwaysPrint", "1"));
            foreach (string line in lines)
                sb.Append(',').Append(ProtocolHelper.Pack("Line", line));
            sb.Append(',').Append(ProtocolHelper.Pack("ReceiptCompleted", "1"));

            string receiptOut;
            // The host is called directly. OnPaymentComplete wraps this method, so a Receipt
            // failure does not stop TenderCompletion.
            _pos.Receipt(sb.ToString(), out receiptOut);
            PluginLogger.Info("PrintPaymentReceipt sent. Lines=" + lines.Count);
        }

        /// <summary>
        /// Picks the printed brand by precedence: the authorizing network, then the decoded
        /// application label, then a small card-type table. For example no network, no label and
        /// card type "mc" give MASTERCARD, and an unlisted type such as "visa" prints upper-cased.
        /// </summary>
        private static string ResolveCardBrand(string cardType, string authorizingNetwork, string applicationLabelHex)
        {
            if (!string.IsNullOrEmpty(authorizingNetwork))
                return authorizingNetwork.ToUpperInvariant();

            string decoded = DecodeHexString(applicationLabelHex);
            if (!string.IsNullOrEmpty(decoded))
                return decoded.ToUpperInvariant();

            // With nothing in any of the three sources the brand is empty, and both brand lines
            // are left off the receipt.
            if (string.IsNullOrEmpty(cardType)) return string.Empty;
            switch (cardType.ToUpperInvariant())
            {
                case "MC":       return "MASTERCARD";
                case "AMEX":     return "AMERICAN EXPRESS";
                case "DISCOVER": return "DISCOVER";
                case "INTERAC":  return "INTERAC";
                default:         return cardType.ToUpperInvariant();
            }
        }

        /// <summary>
        /// Turns each pair of hex digits into one byte and reads the bytes as ASCII. For example a
        /// six-character input yields three characters.
        /// </summary>
        private static string DecodeHexString(string hex)
        {
            // Empty or odd-length input returns an empty string, so ResolveCardBrand moves on to
            // the card type.
            if (string.IsNullOrEmpty(hex) || hex.Length % 2 != 0) return string.Empty;
            try
            {
                var bytes = new byte[hex.Length / 2];
                for (int i = 0; i < bytes.Length; i++)
                    bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                // ASCII decoding turns any byte above 0x7F into a question mark instead of
                // throwing. A non-hex digit pair throws and is caught below.
                return System.Text.Encoding.ASCII.GetString(bytes);
            }
            catch { return string.Empty; }
        }

        // Label left, value right, padded to width
        static string ReceiptPair(string label, string value, int width)
        {
            // Places the label at the left and the value flush right. For example width 42 with
            // "AUTH #:" (7 characters) and a 6-character value puts 29 spaces between them.
            string combined = label + " " + value;
            // When label, space and value together reach the width, the line is cut to the width,
            // which can truncate the value's end.
            if (combined.Length >= width) return combined.Substring(0, width);
            int spaces = width - label.Length - value.Length;
            if (spaces < 1) spaces = 1;
            return label + new string(' ', spaces) + value;
        }

        static string CenterLine(string text, int width)
        {
            // Text at or beyond the width is returned unchanged and not truncated. Only left
            // padding is added.
            if (text.Length >= width) return text;
            // Integer division rounds the left padding down. For example 15 characters in 42 get
            // 13 leading spaces.
            int pad = (width - text.Length) / 2;
            return new string(' ', pad) + text;
        }

        static string FormatDollars(decimal amount)
        {
            // The absolute value with two invariant decimals is used, so -12.5 prints "$12.50".
            return "$" + Math.Abs(amount).ToString("F2", CultureInfo.InvariantCulture);
        }

        private void DismissWaitingDialog()
        {
            if (_waitingDialog != null)
            {
                // A disposed dialog is skipped, and a failing close is only logged. The field is
                // cleared either way, so later calls do not retry the same dialog.
                try { if (!_waitingDialog.IsDisposed) _waitingDialog.CloseDialog(); }
                catch (Exception ex) { PluginLogger.Error("DismissWaitingDialog failed.", ex); }
                _waitingDialog = null;
            }
        }

        private void SendWelcomeOrCustomScreenAsync()
        {
            // Custom text selects the "message" screen showing that text. Without it the
            // terminal's own "welcome" screen is requested with an empty message.
            bool hasCustom = !string.IsNullOrEmpty(ConfigWelcomeScreen);
            string screen  = hasCustom ? "message"  : "welcome";
            string message = hasCustom ? ConfigWelcomeScreen : string.Empty;
            PaymentProcessor proc = _processor;
            // The terminal call runs on the thread pool, so the host callback returns without
            // waiting for the network round trip.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    BriteViaApiResult result = proc.SetScreen(message, screen);
                    if (!result.Success)
                        PluginLogger.Warn("SendWelcomeOrCustomScreen failed. Status=" + result.HttpStatus + " " + result.ErrorMessage);
                    else
                        PluginLogger.Info("SendWelcomeOrCustomScreen sent. Screen=" + screen);
                }
                catch (Exception ex) { PluginLogger.Error("SendWelcomeOrCustomScreen thread failed.", ex); }
            });
        }

        /// <summary>Show a thank-you message on the terminal, wait delaySecs, then restore the welcome screen.</summary>
        private void ShowThankYouThenRestoreAsync(int delaySecs)
        {
            // The restore screen is chosen on the calling thread, so a settings change during the
            // delay does not affect this restore.
            bool hasCustom = !string.IsNullOrEmpty(ConfigWelcomeScreen);
            string screen  = hasCustom ? "message"  : "welcome";
            string message = hasCustom ? ConfigWelcomeScreen : string.Empty;
            PaymentProcessor proc = _processor;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // A failed thank-you screen does not stop the wait or the restore that
                    // follows.
                    BriteViaApiResult r = proc.SetScreen(string.Empty, "thank-you");
                    if (!r.Success) PluginLogger.Warn("ShowThankYouThenRestore thank-you failed. Status=" + r.HttpStatus);
                    else PluginLogger.Info("ShowThankYouThenRestore thank-you sent.");
                    // The delay is in seconds, so for example 5 sleeps a pool thread for 5000 ms.
                    System.Threading.Thread.Sleep(delaySecs * 1000);
                    BriteViaApiResult r2 = proc.SetScreen(message, screen);
                    if (!r2.Success) PluginLogger.Warn("ShowThankYouThenRestore restore failed. Status=" + r2.HttpStatus);
                    else PluginLogger.Info("ShowThankYouThenRestore restored. Screen=" + screen);
                }
                catch (Exception ex) { PluginLogger.Error("ShowThankYouThenRestore thread failed.", ex); }
            });
        }

        /// <summary>Clear the terminal, show a decline message, wait delaySecs, then restore the welcome screen.</summary>
        private void ShowDeclineScreenThenRestoreAsync(string declineMsg, int delaySecs)
        {
            // Uses the same restore-screen choice as the thank-you helper, made before the work is
            // queued.
            bool hasCustom = !string.IsNullOrEmpty(ConfigWelcomeScreen);
            string screen  = hasCustom ? "message"  : "welcome";
            string message = hasCustom ? ConfigWelcomeScreen : string.Empty;
            PaymentProcessor proc = _processor;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // The terminal is reset before the decline text so the message replaces
                    // whatever screen the failed payment left. Failures are only logged, and the
                    // later steps still run.
                    BriteViaApiResult r1 = proc.Reset();
                    if (!r1.Success) PluginLogger.Warn("ShowDeclineScreenThenRestore reset failed. Status=" + r1.HttpStatus);
                    // An empty decline message skips the message step, leaving the reset screen up
                    // until the delayed restore.
                    if (!string.IsNullOrEmpty(declineMsg))
                    {
                        BriteViaApiResult r2 = proc.SetScreen(declineMsg, "message");
                        if (!r2.Success) PluginLogger.Warn("ShowDeclineScreenThenRestore decline failed. Status=" + r2.HttpStatus);
                        else PluginLogger.Info("ShowDeclineScreenThenRestore decline sent.");
                    }
                    // The decline delay is in seconds and blocks only the pool thread, not the
                    // host.
                    System.Threading.Thread.Sleep(delaySecs * 1000);
                    BriteViaApiResult r3 = proc.SetScreen(message, screen);
                    if (!r3.Success) PluginLogger.Warn("ShowDeclineScreenThenRestore restore failed. Status=" + r3.HttpStatus);
                    else PluginLogger.Info("ShowDeclineScreenThenRestore restored. Screen=" + screen);
                }
                catch (Exception ex) { PluginLogger.Error("ShowDeclineScreenThenRestore thread failed.", ex); }
            });
        }
    }
}
