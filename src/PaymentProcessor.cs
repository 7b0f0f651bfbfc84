/*
 * Sends terminal and payment requests to the payment service through a BriteViaApiClient. The
 * client is built from the settings properties at each call, so a settings change applies to the
 * next operation. Ping, Reset and SetScreen run on the caller's thread and return the service
 * result. Cancel and void requests run on the thread pool and only log their outcome. BeginPayment
 * runs Process on the thread pool and posts the result to the given context. Process handles a
 * training, reversal, refund or sale request. FromApi copies the service fields and converts
 * amounts from cent strings to dollars.
 */
using System;
using System.Globalization;
using System.Threading;

namespace NordeTia
{
    /// <summary>
    /// Runs terminal operations through BriteViaApiClient, built from the current settings on
    /// every call. Payments, cancels and voids run on a worker thread.
    /// </summary>
    internal class PaymentProcessor
    {
        /// <summary>
        /// Prefix of the external reference sent with a sale, as "&lt;name&gt;-&lt;ContextID&gt;".
        /// </summary>
        private readonly string _name;

        public string BaseUrl          { get; set; }
        public string ApiKey           { get; set; }
        public string Terminal         { get; set; }
        public string TerminalSearchBy { get; set; }
        public int    TimeoutSecs      { get; set; }

        public PaymentProcessor(string name)
        {
            _name = name;
        }

        private BriteViaApiClient Client()
        {
            return new BriteViaApiClient(BaseUrl, ApiKey, Terminal, TerminalSearchBy, TimeoutSecs);
        }

        public BriteViaApiResult Ping()  { return Client().Ping(); }
        public BriteViaApiResult Reset() { return Client().Reset(); }

        public BriteViaApiResult SetScreen(string message, string screen)
        {
            return Client().SetScreen(message, screen);
        }

        public void BeginCancel()
        {
            // The client is built before queuing, so a settings change made afterwards does not
            // affect this request.
            BriteViaApiClient client = Client();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                BriteViaApiResult r = client.Cancel();
                PluginLogger.Info("Cancel " + (r.Success ? "sent." : "failed: " + r.ErrorMessage));
            });
        }

        public void BeginVoid(string paymentId, string reason)
        {
            BriteViaApiClient client = Client();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                BriteViaApiResult r = client.Void(paymentId, reason);
                PluginLogger.Info("Void " + paymentId + " " + (r.Success ? "done." : "failed: " + r.ErrorMessage));
            });
        }

        /// <summary>Run the payment on a worker thread and post onComplete exactly once to context.</summary>
        public void BeginPayment(PaymentRequest request, Action<PaymentResult> onComplete, SynchronizationContext context)
        {
            BriteViaApiClient client = Client();
            // Without a context, the base SynchronizationContext posts the callback to the thread
            // pool.
            SynchronizationContext ctx = context ?? new SynchronizationContext();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                PaymentResult result;
                // An exception becomes a declined result, so the callback still runs.
                try { result = Process(client, request); }
                catch (Exception ex)
                {
                    PluginLogger.Error("Payment failed.", ex);
                    result = new PaymentResult { Approved = false, ErrorMessage = ex.Message };
                }
                ctx.Post(state => onComplete(result), null);
            });
        }

        private PaymentResult Process(BriteViaApiClient client, PaymentRequest request)
        {
            // Training requests never reach the terminal. They are approved with the requested
            // amounts.
            if (request.IsTraining)
                return new PaymentResult { Approved = true, IsTraining = true, ApprovedAmount = request.Amount, TaxAmount = request.TaxAmount };

            if (request.IsReversal)
            {
                if (request.ReversalPaymentIds == null || request.ReversalPaymentIds.Count == 0)
                    return new PaymentResult { Approved = false, ErrorMessage = "No payments to reverse." };
                string error = null;
                // Every ID is voided even after a failure, and only the first error is kept. With
                // IDs A and B where A fails, B is still voided, and the result is declined with
                // amount 0 and PaymentId "A,B".
                foreach (string id in request.ReversalPaymentIds)
                {
                    BriteViaApiResult v = client.Void(id, "USER_CANCEL");
                    if (!v.Success && error == null) error = v.ErrorMessage ?? "Void failed.";
                }
                return new PaymentResult
                {
                    Approved       = error == null,
                    ErrorMessage   = error,
                    ApprovedAmount = error == null ? request.Amount : 0m,
                    PaymentId      = String.Join(",", request.ReversalPaymentIds.ToArray())
                };
            }

            if (request.IsRefund)
            {
                PaymentResult refund = FromApi(client.BlindRefund(request.Amount));
                // A negative request keeps the refund negative. A request of -5 with 500 cents
                // approved gives -5.00.
                if (request.Amount < 0) refund.ApprovedAmount = -Math.Abs(refund.ApprovedAmount);
                return refund;
            }

            return FromApi(client.Payment(
                request.Amount, _name + "-" + request.ContextID, true,
                taxAmount: request.TaxAmount,
                tipEnabled: request.TipEnabled, tipMode: request.TipMode,
                tipSuggestionsRaw: request.TipSuggestionsRaw, tipBeforeTax: request.TipBeforeTax));
        }

        private static PaymentResult FromApi(BriteViaApiResult r)
        {
            // Offline is true only when the service returned "true", in any case.
            return new PaymentResult
            {
                Approved          = r.Success,
                ErrorMessage      = r.ErrorMessage,
                Offline           = String.Equals(r.Offline, "true", StringComparison.OrdinalIgnoreCase),
                ApprovedAmount    = Dollars(r.ApprovedAmount),
                TipAmount         = Dollars(r.TipAmount),
                TaxAmount         = Dollars(r.TaxAmount),
                PaymentId         = r.PaymentId,
                ExternalPaymentId = r.ExternalPaymentId,
                OrderId           = r.OrderId,
                TenderLabel       = r.TenderLabel,
                AuthNumber        = r.AuthNumber,
                Last4Digits       = r.Last4Digits,
                CardType          = r.CardType,
                CardholderName    = r.CardholderName,
                EntryType         = r.EntryType,
                ReferenceId       = r.ReferenceId,
                TransactionNo     = r.TransactionNo,
                ApplicationIdentifier = r.ApplicationIdentifier,
                ApplicationLabel  = r.ApplicationLabel,
                AuthorizingNetwork = r.AuthorizingNetwork
            };
        }

        /// <summary>The service's amounts are cents.</summary>
        private static decimal Dollars(string cents)
        {
            decimal value;
            // "1234" gives 12.34. A null or unparsable value gives 0.
            return Decimal.TryParse(cents, NumberStyles.Any, CultureInfo.InvariantCulture, out value) ? value / 100m : 0m;
        }
    }
}
