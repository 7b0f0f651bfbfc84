// Stand-in for the BriteVia terminal REST service and the card terminal behind it, which
// cannot be had here. It serves, on 127.0.0.1, the endpoints BriteViaApiClient calls
// (terminal/ping, reset, screen, payment, payment/{id}/void, credit, cancel), checks the
// apikey and the terminal (by label or serial, per `use`), and answers errors in the
// {message, code, type} shape. A payment or credit waits CardDelayMs for the card; a cancel
// or reset in that time ends it as cancelled, and a second one is refused as conflicting.
// Amounts above the limit (cents) are DECLINED. It prints each request and each screen shown.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace BriteViaServer
{
    public class TerminalService : IDisposable
    {
        private const string Prefix = "/api/v2/integrations/terminal/";

        private readonly HttpListener _listener = new HttpListener();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly object _sync = new object();
        private readonly string _apiKey, _label, _serial;
        private readonly long _limitCents;
        private readonly Dictionary<string, long> _payments = new Dictionary<string, long>();
        private ManualResetEvent _pendingCancel;
        private int _counter;

        /// <summary>Milliseconds the terminal waits for the card.</summary>
        public int CardDelayMs { get; set; }
        /// <summary>Index of the tip option the customer picks.</summary>
        public int TipChoice { get; set; }
        public TextWriter Log { get; set; }
        public List<string> Screens { get; private set; }
        public List<string> Requests { get; private set; }
        public List<string> Voided { get; private set; }
        public bool PaymentPending { get { lock (_sync) return _pendingCancel != null; } }

        public TerminalService(int port, string apiKey, string label, string serial, long limitCents)
        {
            _apiKey = apiKey;
            _label = label;
            _serial = serial;
            _limitCents = limitCents;
            CardDelayMs = 1500;
            Log = Console.Out;
            Screens = new List<string>();
            Requests = new List<string>();
            Voided = new List<string>();
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    try { ctx = _listener.GetContext(); }
                    catch { return; }
                    new Thread(() => Handle(ctx)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Print(string line)
        {
            lock (Log) Log.WriteLine(line);
        }

        private static void Add(List<string> list, string item)
        {
            lock (list) list.Add(item);
        }

        private void Handle(HttpListenerContext ctx)
        {
            string body;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            string path = ctx.Request.Url.AbsolutePath;
            string method = ctx.Request.HttpMethod;
            Print(method + " " + path + (body.Length > 0 ? " " + body : ""));

            int status = 200;
            object reply;
            try { reply = Route(ctx.Request, method, path, body, ref status); }
            catch (Exception ex) { status = 400; reply = Error("Bad request: " + ex.Message, -128, "ObjectValidation"); }

            byte[] bytes = Encoding.UTF8.GetBytes(_json.Serialize(reply));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private object Route(HttpListenerRequest req, string method, string path, string body, ref int status)
        {
            if (!path.StartsWith(Prefix)) { status = 404; return Error("Unknown endpoint " + path, -404, "NotFound"); }
            string endpoint = path.Substring(Prefix.Length);
            Add(Requests, method + " " + endpoint);

            if (req.QueryString["apikey"] != _apiKey) { status = 401; return Error("Invalid API key", -401, "Unauthorized"); }
            string use = req.QueryString["use"] ?? "label";
            if (req.QueryString["terminal"] != (use == "serial" ? _serial : _label))
            { status = 404; return Error("Terminal not found by " + use, -404, "NotFound"); }

            Dictionary<string, object> data = body.Length > 0
                ? _json.Deserialize<Dictionary<string, object>>(body)
                : new Dictionary<string, object>();

            if (method == "GET" && endpoint == "ping") return new Dictionary<string, object> { { "connected", true } };
            if (method == "GET" && endpoint == "reset") return new Dictionary<string, object> { { "reset", CancelPending() } };
            if (method == "PUT" && endpoint == "cancel") return new Dictionary<string, object> { { "cancelled", CancelPending() } };
            if (method == "PUT" && endpoint == "screen")
            {
                string shown = data["screen"] + ": " + data["message"];
                Add(Screens, shown);
                Print("SCREEN " + shown);
                return new Dictionary<string, object> { { "screen", data["screen"] } };
            }
            if (method == "POST" && (endpoint == "payment" || endpoint == "credit"))
                return Charge(endpoint, data, ref status);
            if (method == "PUT" && endpoint.StartsWith("payment/") && endpoint.EndsWith("/void"))
            {
                string id = Uri.UnescapeDataString(endpoint.Substring(8, endpoint.Length - 13));
                lock (_sync)
                    if (!_payments.ContainsKey(id)) { status = 404; return Error("Payment " + id + " not found", -404, "NotFound"); }
                Add(Voided, id);
                return new Dictionary<string, object> { { "payment", new Dictionary<string, object> { { "id", id }, { "result", "SUCCESS" }, { "voided", true } } } };
            }
            status = 404;
            return Error("Unknown endpoint " + method + " " + endpoint, -404, "NotFound");
        }

        private bool CancelPending()
        {
            lock (_sync)
            {
                if (_pendingCancel == null) return false;
                _pendingCancel.Set();
                return true;
            }
        }

        private object Charge(string kind, Dictionary<string, object> data, ref int status)
        {
            if (!data.ContainsKey("amount"))
            { status = 400; return Error("Missing 'amount' from input JSON", -128, "ObjectValidation"); }
            long amount = Convert.ToInt64(data["amount"]);

            ManualResetEvent cancel = new ManualResetEvent(false);
            lock (_sync)
            {
                if (_pendingCancel != null)
                { status = 409; return Error("Conflicting request: the terminal is busy with another transaction", -409, "Conflict"); }
                _pendingCancel = cancel;
            }
            bool cancelled = cancel.WaitOne(CardDelayMs);
            lock (_sync) _pendingCancel = null;
            if (cancelled) { status = 400; return Error("Transaction cancelled on the terminal", -300, "Cancelled"); }

            int n = Interlocked.Increment(ref _counter);
            string id = "PAY" + n.ToString("D4");
            var payment = new Dictionary<string, object> { { "id", id }, { "amount", amount } };
            if (amount > _limitCents)
            {
                payment["result"] = "DECLINED";
                return new Dictionary<string, object> { { kind, payment } };
            }

            var options = data.ContainsKey("options") ? data["options"] as Dictionary<string, object> : null;
            payment["result"] = "SUCCESS";
            payment["tipAmount"] = Tip(amount, options);
            payment["taxAmount"] = options != null && options.ContainsKey("taxAmount") ? options["taxAmount"] : 0;
            payment["externalPaymentId"] = data.ContainsKey("external") ? data["external"] : "";
            payment["offline"] = false;
            payment["order"] = new Dictionary<string, object> { { "id", "ORD" + n.ToString("D4") } };
            payment["tender"] = new Dictionary<string, object> { { "label", "Credit Card" } };
            // The test card the stand-in terminal always reads.
            payment["cardTransaction"] = new Dictionary<string, object>
            {
                { "authCode", (100000 + n).ToString() }, { "last4", "1111" }, { "first6", "411111" },
                { "cardType", "VISA" }, { "cardholderName", "TEST/CARD" }, { "entryType", "EMV_CONTACT" },
                { "referenceId", "REF" + n.ToString("D4") }, { "transactionNo", n.ToString("D6") },
                { "extra", new Dictionary<string, object> { { "applicationIdentifier", "A0000000031010" }, { "authorizingNetworkName", "Visa" } } }
            };
            lock (_sync) _payments[id] = amount;
            return new Dictionary<string, object> { { kind, payment } };
        }

        /// <summary>
        /// The tip the customer picks: the TipChoice-th of the request's suggestions, else of the
        /// terminal's own 15/18/20 %. The base is the gross amount, or the amount less tax.
        /// </summary>
        private long Tip(long amount, Dictionary<string, object> options)
        {
            if (options == null || !options.ContainsKey("tipAmount") || !(bool)options["tipAmount"]) return 0;
            long tax = options.ContainsKey("taxAmount") ? Convert.ToInt64(options["taxAmount"]) : 0;
            long tipBase = options.ContainsKey("tipBase") && (string)options["tipBase"] == "gross" ? amount : amount - tax;

            var choices = new List<Dictionary<string, object>>();
            if (options.ContainsKey("tipSuggestions"))
                foreach (object o in (IEnumerable)options["tipSuggestions"]) choices.Add((Dictionary<string, object>)o);
            else
                foreach (int pct in new[] { 15, 18, 20 }) choices.Add(new Dictionary<string, object> { { "percentage", pct } });

            Dictionary<string, object> pick = choices[Math.Min(TipChoice, choices.Count - 1)];
            if (pick.ContainsKey("amount")) return Convert.ToInt64(pick["amount"]);
            return (long)Math.Round(tipBase * Convert.ToDecimal(pick["percentage"]) / 100m, MidpointRounding.AwayFromZero);
        }

        private static Dictionary<string, object> Error(string message, int code, string type)
        {
            return new Dictionary<string, object> { { "message", message }, { "code", code }, { "type", type } };
        }
    }

    public static class Program
    {
        /// <summary>BriteViaServer port apikey terminal limit-cents [serial] [card-delay-ms]</summary>
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: BriteViaServer <port> <apikey> <terminal-label> <limit-cents> [serial] [card-delay-ms]");
                return 2;
            }
            var service = new TerminalService(int.Parse(args[0]), args[1], args[2], args.Length > 4 ? args[4] : args[2], long.Parse(args[3]));
            if (args.Length > 5) service.CardDelayMs = int.Parse(args[5]);
            service.Start();
            Console.WriteLine("BriteVia terminal service stand-in on http://127.0.0.1:" + args[0] + "/  terminal=" + args[2] + " limit=" + args[3] + " cents");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
