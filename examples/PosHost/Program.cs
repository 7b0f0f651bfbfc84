// A short stand-in for the point-of-sale program that loads the plug-in. It runs a Windows
// Forms message loop, creates NordeTiaPlugin, and plays lines "Method {Key=value,...}" from a
// file or standard input on the UI thread, printing "Method -> <outParams>". "wait N" keeps
// the loop running N seconds; "#" starts a comment. Its IPOS prints every callback and answers
// CurrentTotals from the ItemSold and ItemVoided lines it has passed on.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NordeTia;

namespace PosHost
{
    /// <summary>
    /// Receives the plug-in's callbacks. Each one is printed, and every callback except
    /// CurrentTotals answers {Res=0}.
    /// </summary>
    internal class Host : IPOSPlugin.IPOS_5_1_0
    {
        /// <summary>
        /// Holds the items of the current sale so that CurrentTotals can add them up.
        /// </summary>
        private readonly Dictionary<string, decimal[]> _items = new Dictionary<string, decimal[]>(); // ItemID: Amount, AmountWTx

        public void Track(string method, string inParams)
        {
            // BeginTransaction starts a new sale, so the items are dropped.
            if (method == "BeginTransaction") _items.Clear();
            // A second ItemSold with the same ItemID replaces the first instead of adding to it.
            if (method == "ItemSold") _items[ProtocolHelper.Unpack(inParams, "ItemID")] = new[] { ProtocolHelper.UnpackDecimal(inParams, "Amount"), ProtocolHelper.UnpackDecimal(inParams, "AmountWTx") };
            // Track runs before the plug-in call, so the totals already reflect this line when the
            // plug-in asks for CurrentTotals.
            if (method == "ItemVoided") _items.Remove(ProtocolHelper.Unpack(inParams, "ItemID"));
        }

        public void CurrentTotals(string inParams, ref string outParams)
        {
            // Tax1 is derived as total minus subtotal. Amount 10.00 with AmountWTx 10.80 gives
            // SubTotal 10.00, Tax1 0.80 and Total 10.80.
            decimal sub = _items.Values.Sum(a => a[0]), total = _items.Values.Sum(a => a[1]);
            outParams = ProtocolHelper.Pack("SubTotal", Money(sub), "Tax1", Money(total - sub), "Total", Money(total));
            Console.WriteLine("  <- CurrentTotals -> " + outParams);
        }

        private static string Money(decimal amount)
        {
            return amount.ToString("F2", CultureInfo.InvariantCulture);
        }

        public void DisplayMessage(string inParams, out string outParams) { Print("DisplayMessage", inParams); outParams = "{Res=0}"; }
        public void TenderCompletion(string inParams, ref string outParams) { Print("TenderCompletion", inParams); outParams = "{Res=0}"; }
        public void Receipt(string inParams, out string outParams) { Print("Receipt", inParams); outParams = "{Res=0}"; }
        public void EndReversalValidationCompletion(string inParams, out string outParams) { Print("EndReversalValidationCompletion", inParams); outParams = "{Res=0}"; }
        public void VoidTenderInTransCompletion(string inParams, out string outParams) { Print("VoidTenderInTransCompletion", inParams); outParams = "{Res=0}"; }

        private static void Print(string callback, string payload)
        {
            Console.WriteLine("  <- " + callback + " " + payload);
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            TextReader script = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
            var plugin = new NordeTiaPlugin();
            var host = new Host();
            var loop = new ApplicationContext();
            // Installed before the reader thread starts, so that `ui` targets the thread that will
            // run Application.Run.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            SynchronizationContext ui = SynchronizationContext.Current;

            new Thread(() =>
            {
                string line;
                // Runs on a background thread, so the UI thread stays free to pump messages and
                // run posted plug-in callbacks.
                while ((line = script.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    // "Method {params}" is split at the first space. A line with no space calls
                    // the method with empty parameters.
                    int space = line.IndexOf(' ');
                    string method = space < 0 ? line : line.Substring(0, space);
                    string inParams = space < 0 ? "" : line.Substring(space + 1).Trim();
                    // "wait 1.5" sleeps 1500 ms on the reader thread while the message loop keeps
                    // running.
                    if (method == "wait") { Thread.Sleep((int)(double.Parse(inParams, CultureInfo.InvariantCulture) * 1000)); continue; }
                    // Send blocks until Play has finished on the UI thread, so script lines run
                    // strictly one after another.
                    ui.Send(_ => Play(plugin, host, method, inParams), null);
                }
                // At end of input the message loop is ended, Application.Run returns, and Main
                // exits with 0.
                ui.Post(_ => loop.ExitThread(), null);
            }) { IsBackground = true }.Start();

            Application.Run(loop);
            return 0;
        }

        private static void Play(NordeTiaPlugin plugin, Host host, string method, string inParams)
        {
            try
            {
                host.Track(method, inParams);
                // Looks up a public method by its exact name. An unknown name is reported and
                // skipped.
                var call = typeof(NordeTiaPlugin).GetMethod(method);
                if (call == null) { Console.WriteLine(method + " !! no such method"); return; }
                // Open also receives the host. The trailing null slot is the out or ref parameter,
                // which Invoke writes back into the array.
                object[] callArgs = method == "Open" ? new object[] { host, inParams, null } : new object[] { inParams, null };
                call.Invoke(plugin, callArgs);
                Console.WriteLine(method + " -> " + callArgs[callArgs.Length - 1]);
            }
            catch (Exception ex)
            {
                // Errors thrown by the invoked method arrive wrapped by reflection, so the inner
                // message is printed when there is one.
                Console.WriteLine(method + " !! " + (ex.InnerException ?? ex).Message);
            }
        }
    }
}
