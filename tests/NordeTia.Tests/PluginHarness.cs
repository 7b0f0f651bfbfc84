using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BriteViaServer;
using Xunit;

namespace NordeTia.Tests
{
    /// <summary>The POS side of the tests: one UI thread with a message loop, as the host has.</summary>
    internal static class Ui
    {
        /// <summary>
        /// A static initializer, so the UI thread starts the first time Ui is used, and that first
        /// use blocks until the thread's context exists.
        /// </summary>
        private static readonly SynchronizationContext Context = Start();

        private static SynchronizationContext Start()
        {
            SynchronizationContext ctx = null;
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                // The WinForms context is installed before Application.Run, so Send calls run
                // through this thread's message loop.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                ctx = SynchronizationContext.Current;
                // With ThrowException, an exception in a form event is not routed to the WinForms
                // ThreadException path, such as its error dialog, but propagates instead.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            return ctx;
        }

        public static T Run<T>(Func<T> action)
        {
            T result = default(T);
            Exception error = null;
            // Send blocks the caller until the action has run on the UI thread. The exception is
            // caught there and rethrown on the calling thread, wrapped with the original as
            // InnerException.
            Context.Send(_ => { try { result = action(); } catch (Exception ex) { error = ex; } }, null);
            if (error != null) throw new Exception("On the UI thread: " + error.Message, error);
            return result;
        }

        /// <summary>
        /// Runs each step on the topmost open form, one timer a step, so that a step can answer a
        /// modal window that the step before it opened.
        /// </summary>
        public static IDisposable Drive(params Action<Form>[] steps)
        {
            return Step(steps, 0);
        }

        /// <summary>
        /// Each timer ticks every 150 ms until a visible form exists. It then stops and arms the
        /// next step's timer before running its own step. A step that opens a modal dialog blocks
        /// inside ShowDialog's nested loop, and the next timer must already be ticking to reach
        /// that dialog.
        /// </summary>
        private static System.Windows.Forms.Timer Step(Action<Form>[] steps, int index)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 150 };
            timer.Tick += (s, e) =>
            {
                // OpenForms keeps forms in opening order, so the last visible one is taken as
                // topmost, for example a dialog shown over the main form.
                Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                if (top == null) return;
                timer.Stop();
                if (index + 1 < steps.Length) Step(steps, index + 1);
                steps[index](top);
            };
            timer.Start();
            return timer;
        }

        public static T Field<T>(object owner, string name)
        {
            // Reads a private instance field by name. A wrong name makes GetField return null, and
            // the GetValue call then throws a NullReferenceException.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// Polls every 50 ms until the condition holds or ms runs out, then checks once more, so a
        /// success in the last interval still passes.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, string what, int ms = 15000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!condition() && DateTime.UtcNow < end) Thread.Sleep(50);
            Assert.True(condition(), "Timed out waiting for " + what);
        }
    }

    /// <summary>Records the plug-in's callbacks into the POS.</summary>
    internal class FakePos : IPOSPlugin.IPOS_5_1_0
    {
        /// <summary>
        /// Callbacks can be recorded on the UI thread while Take reads from the test thread, so
        /// every access locks this list.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _calls = new List<KeyValuePair<string, string>>();
        public string Totals = string.Empty;

        private void Record(string name, string payload)
        {
            lock (_calls) _calls.Add(new KeyValuePair<string, string>(name, payload));
        }

        public bool Has(string name)
        {
            lock (_calls) return _calls.Any(c => c.Key == name);
        }

        /// <summary>Wait for the next callback of that name and take it.</summary>
        public string Take(string name, int ms = 15000)
        {
            Ui.WaitUntil(() => Has(name), name, ms);
            lock (_calls)
            {
                // Takes the oldest recorded call of that name, so repeated callbacks are consumed
                // in the order they came.
                var call = _calls.First(c => c.Key == name);
                _calls.Remove(call);
                return call.Value;
            }
        }

        /// <summary>
        /// Each recorded callback answers {Res=0} to the plug-in.
        /// </summary>
        public void DisplayMessage(string inParams, out string outParams) { Record("DisplayMessage", inParams); outParams = "{Res=0}"; }
        /// <summary>
        /// The totals are not recorded. The plug-in gets whatever text a test put in Totals, which
        /// is empty by default.
        /// </summary>
        public void CurrentTotals(string inParams, ref string outParams) { outParams = Totals; }
        public void TenderCompletion(string inParams, ref string outParams) { Record("TenderCompletion", inParams); outParams = "{Res=0}"; }
        public void Receipt(string inParams, out string outParams) { Record("Receipt", inParams); outParams = "{Res=0}"; }
        public void EndReversalValidationCompletion(string inParams, out string outParams) { Record("EndReversalValidationCompletion", inParams); outParams = "{Res=0}"; }
        public void VoidTenderInTransCompletion(string inParams, out string outParams) { Record("VoidTenderInTransCompletion", inParams); outParams = "{Res=0}"; }
    }

    /// <summary>
    /// A configured and opened plug-in, its POS INI (store 1, terminal 2) and the terminal
    /// service stand-in on a free loopback port with a $100.00 limit.
    /// </summary>
    public abstract class PluginHarness : IDisposable
    {
        internal readonly NordeTiaPlugin Plugin = new NordeTiaPlugin();
        internal readonly FakePos Pos = new FakePos();
        internal readonly TerminalService Server;
        internal readonly string IniPath;

        protected PluginHarness()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new TerminalService(port, "test-key", "LANE7", "SN-7", 10000) { CardDelayMs = 300, Log = TextWriter.Null };
            Server.Start();

            // Each harness gets its own temp folder with an ini subfolder. The plug-in's log,
            // resolved one level above the INI folder, then lands inside this harness's folder.
            string dir = Path.Combine(Path.GetTempPath(), "nordetia-" + Guid.NewGuid().ToString("N"), "ini");
            Directory.CreateDirectory(dir);
            IniPath = Path.Combine(dir, "pos.ini");
            File.WriteAllLines(IniPath, new[]
            {
                "[NordeTia]", "AppKey=test-key", "SemiUrl=http://127.0.0.1:" + port, "DeclineScreen=Card declined",
                "DeclineTimeout=1", "EnableCartDisplay=1", "CartDisplayMaxItems=2",
                "[NordeTia_1_2]", "Terminal=LANE7", "TerminalSearchBy=label"
            });
            // The host's order is followed: SetConfiguration names the INI and station, then Open
            // hands over the FakePos.
            Call("SetConfiguration", "{MainIniFile=" + IniPath + ",StoreNumb=1,TermNumb=2}");
            Call("Open", "{}");
        }

        public void Dispose()
        {
            Call("Close", "{}");
            Server.Dispose();
        }

        /// <summary>Call the plug-in on the UI thread as the host does and return its outParams.</summary>
        internal string Call(string method, string inParams)
        {
            return Ui.Run(() =>
            {
                // Only Open takes the POS object first. Every method takes inParams and an out
                // string, and Invoke writes that out value back into the last slot of args.
                object[] args = method == "Open" ? new object[] { Pos, inParams, null } : new object[] { inParams, null };
                typeof(NordeTiaPlugin).GetMethod(method).Invoke(Plugin, args);
                return (string)args[args.Length - 1];
            });
        }

        internal static string Get(string block, string key)
        {
            return ProtocolHelper.Unpack(block, key);
        }

        internal bool Saw(List<string> list, string entry)
        {
            lock (list) return list.Contains(entry);
        }

        /// <summary>A copy of one of the stand-in's lists, taken under its lock.</summary>
        internal List<string> Snapshot(List<string> list)
        {
            lock (list) return new List<string>(list);
        }

        internal void WaitSeen(List<string> list, string entry)
        {
            Ui.WaitUntil(() => Saw(list, entry), entry);
        }

        /// <summary>A sale of one $10.00 item ($11.30 with tax), paid by card; returns the payment id.</summary>
        internal string PaidSale(string context)
        {
            Call("BeginTransaction", "{Training=0}");
            Call("ItemSold", "{ItemID=1,Desc=Widget,Amount=10.00,AmountWTx=11.30}");
            Call("Tender", "{ContextID=" + context + ",TenderFunction=104,TenderAmount=11.30}");
            // The approval comes back as a TenderCompletion callback, which Take waits for. Res
            // must be 1, and the payment id is read from the same block.
            string completion = Pos.Take("TenderCompletion");
            Assert.Equal("1", Get(completion, "Res"));
            return Get(completion, "PaymentId");
        }
    }
}
