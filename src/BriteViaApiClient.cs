/*
 * Wraps a terminal-payment REST service. Each public operation builds a URL from the base address,
 * a fixed API path and shared query parameters (key, terminal, lookup mode and an optional
 * timeout), may serialize a JSON body with the Json helpers, and then calls Execute. Execute
 * accepts only absolute http/https URLs and sends the request with HttpWebRequest. It turns every
 * outcome (success, HTTP error, transport failure or any other exception raised after the URL
 * check) into a BriteViaApiResult. A call succeeds only on HTTP 200 with no "type" or "code" field
 * in the body; for Payment and BlindRefund the payment details are then copied into the result,
 * while failures get a message taken from the error body. Amounts go out as integer cents but come
 * back as the server's own number strings.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;

namespace NordeTia
{
    /// <summary>
    /// Result returned by BriteViaApiClient for every REST operation.
    /// </summary>
    internal class BriteViaApiResult
    {
        /// <summary>
        /// True only when the status was exactly 200, the body had no "type" or "code" field, and,
        /// for payment calls, the payment "result" was absent, empty or SUCCESS.
        /// </summary>
        public bool   Success              { get; set; }
        /// <summary>
        /// Zero when no HTTP response was received, for example after a rejected URL, a timeout or
        /// a connection failure.
        /// </summary>
        public int    HttpStatus           { get; set; }
        /// <summary>
        /// Null on success; otherwise the exception message, "Payment result: X", or "[code]
        /// message" built from the error body.
        /// </summary>
        public string ErrorMessage         { get; set; }
        public string RawResponse          { get; set; }

        // Fields populated from a successful payment response
        public string PaymentId            { get; set; }
        /// <summary>
        /// Payment fields hold JsonValue.AsString output: empty when the key is absent, and numbers
        /// in invariant form, so an amount of 1.50 arrives as "1.5" rather than as cents.
        /// </summary>
        public string ApprovedAmount       { get; set; }
        public string TipAmount            { get; set; }
        public string TaxAmount            { get; set; }
        public string ExternalPaymentId    { get; set; }
        public string OrderId              { get; set; }
        /// <summary>
        /// "true" or "false" from the JSON boolean, or empty when the key is absent.
        /// </summary>
        public string Offline              { get; set; }
        public string TenderLabel          { get; set; }
        public string AuthNumber           { get; set; }
        public string Last4Digits          { get; set; }
        public string First6Digits         { get; set; }
        public string CardType             { get; set; }
        public string CardholderName       { get; set; }
        public string EntryType            { get; set; }
        public string ReferenceId          { get; set; }
        public string TransactionNo        { get; set; }
        /// <summary>
        /// Filled only when cardTransaction.vaultedCard is present.
        /// </summary>
        public string ExpirationDate       { get; set; }

        // EMV detail from cardTransaction.extra — useful for receipt
        public string ApplicationIdentifier { get; set; }  // AID
        public string ApplicationLabel      { get; set; }
        public string CvmResult             { get; set; }
        public string AuthorizingNetwork    { get; set; }
    }

    /// <summary>
    /// HTTP client for the BriteVia REST API.
    ///
    /// Example requests:
    ///   GET  https://url_to_host/api/v2/integrations/terminal/ping?apikey=token&amp;terminal=MyTerm&amp;use=label
    ///   GET  https://url_to_host/api/v2/integrations/terminal/reset?apikey=token&amp;terminal=MyTerm
    ///   POST https://url_to_host/api/v2/integrations/terminal/payment?apikey=token&amp;terminal=MyTerm&amp;use=label&amp;timeout=60
    ///   PUT  https://url_to_host/api/v2/integrations/terminal/payment/{id}/void?apikey=token&amp;...
    ///   PUT  https://url_to_host/api/v2/integrations/terminal/payment/{id}/refund?apikey=token&amp;...
    ///   POST https://url_to_host/api/v2/integrations/terminal/credit?apikey=token&amp;terminal=MyTerm&amp;use=label
    /// </summary>
    internal class BriteViaApiClient
    {
        private const string ApiPath   = "api/v2/integrations";
        private readonly string _baseUrl;
        private readonly string _apiKey;
        private readonly string _terminal;
        private readonly string _terminalSearchBy;
        /// <summary>
        /// Seconds the terminal may wait. Above zero, the value is sent as the timeout query
        /// parameter and the HTTP timeout becomes this value plus 30 seconds; zero or less omits
        /// the parameter and removes the HTTP timeout.
        /// </summary>
        private readonly int    _timeoutSecs;

        public BriteViaApiClient(
            string baseUrl,
            string apiKey,
            string terminal,
            string terminalSearchBy,
            int    timeoutSeconds)
        {
            // Trailing slashes are removed so that BuildUrl's "{0}/{1}" never produces a double
            // slash. A null base gives an empty prefix, and the resulting URL then fails Execute's
            // absolute http/https check.
            _baseUrl          = (baseUrl ?? String.Empty).TrimEnd('/');
            _apiKey           = apiKey   ?? String.Empty;
            _terminal         = terminal ?? String.Empty;
            // Unlike the other settings, a null lookup mode falls back to "label", which is sent
            // as the use= parameter.
            _terminalSearchBy = terminalSearchBy ?? "label";
            _timeoutSecs      = timeoutSeconds;

            try
            {
                // ServicePointManager.SecurityProtocol is process-wide, so every construction
                // resets the allowed TLS versions for all HttpWebRequest calls in the application
                // domain.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls |
                    SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;
            }
            catch (NotSupportedException)
            {
                // If the combined flags are rejected, only the base TLS value is kept.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
            }
        }

        // Public API methods

        /// <summary>GET /terminal/ping</summary>
        public BriteViaApiResult Ping()
        {
            // Ping and Reset send only the shared query string as GET and never parse payment
            // fields.
            string url = BuildUrl("terminal/ping", CommonParams());
            // StripQuery keeps the API key, which travels in the query string, out of the log.
            PluginLogger.Info("BriteViaApi.Ping → " + StripQuery(url));
            return Get(url);
        }

        /// <summary>GET /terminal/reset</summary>
        public BriteViaApiResult Reset()
        {
            string url = BuildUrl("terminal/reset", CommonParams());
            PluginLogger.Info("BriteViaApi.Reset → " + StripQuery(url));
            return Get(url);
        }

        /// <summary>
        /// POST /terminal/payment
        /// isFinal       → final flag of the payment
        /// capture=true  → options.capture=true for full sale
        /// allowCashback → options.allowCashback
        /// tipEnabled    → adds the tip options (custom suggestions when tipMode is "custom")
        /// amount: dollars (converted to cents with AwayFromZero before send).
        /// </summary>
        public BriteViaApiResult Payment(
            decimal amount, string externalRef, bool isFinal,
            bool capture = true, bool allowCashback = false,
            bool cardNotPresent = false, decimal taxAmount = 0,
            bool tipEnabled = false, string tipMode = "terminal",
            string tipSuggestionsRaw = null, bool tipBeforeTax = false)
        {
            string url = BuildUrl("terminal/payment", CommonParams());
            PluginLogger.Info(
                "BriteViaApi.Payment → " + StripQuery(url) +
                "  amount=" + amount.ToString() +
                " final=" + isFinal.ToString() +
                " tips=" + tipEnabled.ToString() +
                " tipBeforeTax=" + tipBeforeTax.ToString());

            // The options object always carries these three flags; tax and tip fields are added
            // only when requested.
            JsonValue options = Json.Object(
                "capture",         Json.Bool(capture),
                "allowCashback",   Json.Bool(allowCashback),
                "cardNotPresent",  Json.Bool(cardNotPresent));
            // A zero or negative tax leaves taxAmount out entirely instead of sending 0.
            if (taxAmount > 0)
                options.Set("taxAmount", Json.Number(ToCents(taxAmount)));
            if (tipEnabled)
                BuildTipFields(options, tipMode, tipSuggestionsRaw, tipBeforeTax);

            // The amount goes out in cents: 12.345 dollars becomes 1234.5 and rounds away from
            // zero to 1235. A value beyond Int32 range makes the cast in ToCents throw before any
            // request is sent.
            JsonValue body = Json.Object(
                "amount",   Json.Number(ToCents(amount)),
                "final",    Json.Bool(isFinal),
                "options",  options);
            // A null reference is sent as an empty string, so the "external" key is always
            // present.
            body.Set("external", Json.String(externalRef ?? String.Empty));

            string json = Json.Stringify(body, false);
            PluginLogger.Info("BriteViaApi.Payment body=" + json);
            // parsePayment=true makes a successful response fill the payment fields of the result.
            return Post(url, json, true);
        }

        /// <summary>
        /// Add the tip options: tipAmount prompt, gross tip base unless tips are computed
        /// before tax, and the configured suggestions when tipMode is "custom".
        /// </summary>
        private static void BuildTipFields(JsonValue options, string tipMode, string tipSuggestionsRaw, bool tipBeforeTax)
        {
            // tipAmount=true asks the terminal to prompt for a tip.
            options.Set("tipAmount", Json.Bool(true));
            // tipBase "gross" is sent only when tips are not computed before tax; otherwise the
            // key is left out.
            if (!tipBeforeTax)
                options.Set("tipBase", Json.String("gross"));

            // Any mode other than "custom" (compared case-insensitively, null included) stops
            // here, leaving the suggestions to the terminal.
            if (!String.Equals(tipMode, "custom", StringComparison.OrdinalIgnoreCase))
                return;

            List<TipSuggestion> suggestions = TipSuggestion.DeserializeList(tipSuggestionsRaw);
            // With no parsed suggestions, the tipSuggestions key is left out rather than sent as
            // an empty array.
            if (suggestions.Count == 0)
                return;

            JsonValue list = Json.Array();
            foreach (TipSuggestion suggestion in suggestions)
            {
                JsonValue item = Json.Object("name", Json.String(suggestion.Name));
                // IsPercentage decides whether each suggestion carries a percentage key or an
                // amount key; it never carries both.
                if (suggestion.IsPercentage)
                    item.Set("percentage", Json.Number(suggestion.Value));
                else
                    item.Set("amount", Json.Number(suggestion.Value));
                list.Add(item);
            }
            options.Set("tipSuggestions", list);
        }

        /// <summary>PUT /terminal/cancel</summary>
        public BriteViaApiResult Cancel()
        {
            // Cancel uses PUT with an empty body, so Execute sends an explicit Content-Length of
            // 0.
            string url = BuildUrl("terminal/cancel", CommonParams());
            PluginLogger.Info("BriteViaApi.Cancel → " + StripQuery(url));
            return Put(url, String.Empty);
        }

        /// <summary>PUT /terminal/payment/{id}/void</summary>
        public BriteViaApiResult Void(string paymentId, string reason = "USER_CANCEL")
        {
            // The payment id is percent-escaped because it forms a path segment.
            string url = BuildUrl(
                String.Concat("terminal/payment/", Uri.EscapeDataString(paymentId), "/void"),
                CommonParams());
            PluginLogger.Info("BriteViaApi.Void → paymentId=" + paymentId + " reason=" + reason);
            // The reason, defaulting to USER_CANCEL, is the only body field.
            return Put(url, Json.Stringify(
                Json.Object("reason", Json.String(reason)), false));
        }

        /// <summary>PUT /terminal/payment/{id}/refund</summary>
        public BriteViaApiResult Refund(string paymentId, decimal amount)
        {
            string url = BuildUrl(
                String.Concat("terminal/payment/", Uri.EscapeDataString(paymentId), "/refund"),
                CommonParams());
            PluginLogger.Info("BriteViaApi.Refund → paymentId=" + paymentId + " amount=" + amount.ToString());
            // The refund amount uses the same cent conversion as payments, so 4.005 becomes 401.
            return Put(url, Json.Stringify(
                Json.Object("amount", Json.Number(ToCents(amount))), false));
        }

        /// <summary>
        /// POST /terminal/credit
        /// Processes a refund without a prior payment.
        /// amount: dollars (absolute value, converted to cents).
        /// </summary>
        public BriteViaApiResult BlindRefund(decimal amount, bool cardNotPresent = false)
        {
            string url  = BuildUrl("terminal/credit", CommonParams());
            // The sign is dropped, so a refund of -5.00 still goes out as 500 cents.
            decimal abs = Math.Abs(amount);
            string json = Json.Stringify(
                Json.Object(
                    "amount",         Json.Number(ToCents(abs)),
                    "cardNotPresent", Json.Bool(cardNotPresent)),
                false);
            PluginLogger.Info(
                "BriteViaApi.BlindRefund → amount=" + abs.ToString() +
                " body=" + json);
            // The response is parsed as a payment, so a root.credit block in it fills the result
            // fields.
            return Post(url, json, true);
        }

        /// <summary>
        /// PUT /terminal/screen
        /// Pushes a message to the terminal screen.
        /// screen: "message" (default) or "idle".
        /// </summary>
        public BriteViaApiResult SetScreen(string message, string screen = "message")
        {
            string url  = BuildUrl("terminal/screen", CommonParams());
            string json = Json.Stringify(
                Json.Object(
                    "message", Json.String(message ?? String.Empty),
                    "screen",  Json.String(screen  ?? "message")),
                false);
            // A null screen appears empty in the log but is sent as "message".
            PluginLogger.Info("BriteViaApi.SetScreen → screen=" + screen + " body=" + json);
            return Put(url, json);
        }

        // Low-level HTTP

        private BriteViaApiResult Get(string url)
        {
            return Execute("GET", url, null, false);
        }

        private BriteViaApiResult Post(string url, string json, bool parsePayment = false)
        {
            return Execute("POST", url, json, parsePayment);
        }

        private BriteViaApiResult Put(string url, string json)
        {
            return Execute("PUT", url, json, false);
        }

        private BriteViaApiResult Execute(string method, string url, string jsonBody, bool parsePayment)
        {
            // Security: only permit http / https schemes.
            Uri parsedUrl;
            // Relative or malformed URLs and any scheme other than http or https fail here before
            // any network call, returning a failure with HttpStatus 0.
            if (!Uri.TryCreate(url, UriKind.Absolute, out parsedUrl) ||
                (parsedUrl.Scheme != Uri.UriSchemeHttp  &&
                 parsedUrl.Scheme != Uri.UriSchemeHttps))
            {
                PluginLogger.Error("BriteViaApi invalid URL: " + StripQuery(url));
                return new BriteViaApiResult
                {
                    Success      = false,
                    ErrorMessage = "Incorrect URL settings.",
                };
            }

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method    = method;
                request.Accept    = "application/json";
                request.UserAgent = "GALVATRO/NordeTia/1.0";

                // The client waits 30 seconds longer than the terminal timeout so the
                // server's own timeout result arrives before the request gives up.
                request.Timeout = _timeoutSecs > 0
                    ? (_timeoutSecs + 30) * 1000
                    : -1;

                // Only a non-empty body sets Content-Type and is written out. ContentLength is the
                // length of the UTF-8 bytes, not the character count.
                if (!String.IsNullOrEmpty(jsonBody))
                {
                    byte[] bodyBytes = Encoding.UTF8.GetBytes(jsonBody);
                    request.ContentType   = "application/json";
                    request.ContentLength = bodyBytes.Length;
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(bodyBytes, 0, bodyBytes.Length);
                }
                else if (method == "PUT" || method == "POST")
                {
                    // PUT and POST without a body declare an explicit zero length; GET is left
                    // unchanged.
                    request.ContentLength = 0L;
                }

                // GetResponse throws a WebException for 4xx and 5xx statuses, so this block only
                // sees statuses below 400.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    int    statusCode = (int)response.StatusCode;
                    string body       = ReadBody(response);
                    PluginLogger.Info(String.Format("BriteViaApi response {0}: {1}", statusCode, body));

                    BriteViaApiResult result = new BriteViaApiResult
                    {
                        HttpStatus  = statusCode,
                        RawResponse = body
                    };

                    // A response body with a non-null "type" or "code" field is an error object
                    // regardless of the HTTP status code (e.g. 200 with ObjectValidation error).
                    bool bodyHasError = false;
                    try
                    {
                        JsonValue probe = Json.Parse(body);
                        // The indexers return Null for missing keys and non-object roots, so an
                        // empty or non-object body counts as error-free. A parse failure is
                        // swallowed and also counts as error-free.
                        bodyHasError = !probe["type"].IsNull || !probe["code"].IsNull;
                    }
                    catch { }

                    // Only exactly 200 counts; a 201 or 204, for example, is treated as a failure
                    // and passed to ParseErrorResponse.
                    result.Success = (statusCode == 200 && !bodyHasError);

                    if (result.Success && parsePayment)
                    {
                        // This runs inside the outer try, so if parsing throws, the catch-all
                        // returns a failure carrying the exception message but no status or raw
                        // body.
                        ParsePaymentResponse(body, result);
                    }
                    else if (!result.Success)
                    {
                        // ErrorMessage stays null when the error body has no "message".
                        ParseErrorResponse(body, result);
                    }

                    return result;
                }
            }
            catch (WebException webEx)
            {
                int    httpStatus = 0;
                string body       = String.Empty;

                // Response is null for transport-level failures such as timeouts or
                // name-resolution errors, which leaves status 0 and an empty body.
                if (webEx.Response != null)
                {
                    // Disposing the error response releases its connection.
                    using (HttpWebResponse errResp = (HttpWebResponse)webEx.Response)
                    {
                        httpStatus = (int)errResp.StatusCode;
                        body       = ReadBody(errResp);
                    }
                }

                PluginLogger.Error(
                    "BriteViaApi WebException status=" + httpStatus +
                    ": " + webEx.Message);

                BriteViaApiResult errorResult = new BriteViaApiResult
                {
                    Success     = false,
                    HttpStatus  = httpStatus,
                    RawResponse = body,
                    ErrorMessage = webEx.Message
                };

                // A readable "message" in the body replaces the WebException text in ErrorMessage.
                if (!String.IsNullOrEmpty(body))
                    ParseErrorResponse(body, errorResult);

                return errorResult;
            }
            catch (Exception ex)
            {
                // Any other exception raised inside the try becomes a failure result instead of
                // propagating out of the public methods.
                PluginLogger.Error("BriteViaApi unexpected error: " + ex.Message, ex);
                return new BriteViaApiResult
                {
                    Success      = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        // URL builder

        private string BuildUrl(string endpoint, string queryString)
        {
            // Result: {host}/api/v2/integrations/{endpoint}?{queryString}
            return String.Format(
                "{0}/{1}/{2}?{3}",
                _baseUrl, ApiPath, endpoint, queryString);
        }

        /// <summary>
        /// Each value is escaped on its own. For example, key "a b", terminal "T1" and the default
        /// lookup give apikey=a%20b&amp;terminal=T1&amp;use=label, plus &amp;timeout=60 when the
        /// timeout is 60.
        /// </summary>
        private string CommonParams()
        {
            string q = String.Concat(
                "apikey=", Uri.EscapeDataString(_apiKey),
                "&terminal=", Uri.EscapeDataString(_terminal),
                "&use=", Uri.EscapeDataString(_terminalSearchBy));

            // The timeout parameter is added for every endpoint, not only for payments.
            if (_timeoutSecs > 0)
                q = q + "&timeout=" + _timeoutSecs.ToString();

            return q;
        }

        /// <summary>Drop the query string (which carries the API key) from a URL before logging it.</summary>
        private static string StripQuery(string url)
        {
            if (url == null) return String.Empty;
            int q = url.IndexOf('?');
            // A URL without '?' is returned unchanged.
            return q < 0 ? url : url.Substring(0, q);
        }

        /// <summary>
        /// Convert a dollar decimal to an integer cent value, rounding away from zero
        /// (typical retail rounding convention).
        /// </summary>
        private static int ToCents(decimal dollars)
        {
            // Midpoints round away from zero: 0.125 becomes 12.5 and then 13, and -0.125 becomes
            // -13. The explicit cast throws OverflowException when the cent value exceeds Int32
            // range.
            return (int)Math.Round(dollars * 100m, MidpointRounding.AwayFromZero);
        }

        /// <summary>Read the full response body from an HTTP response object.</summary>
        private static string ReadBody(HttpWebResponse resp)
        {
            try
            {
                // Any read or decoding failure yields an empty body instead of an exception.
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return reader.ReadToEnd();
            }
            catch
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Populate result.* fields from a terminal payment response.
        /// Expected server JSON:
        /// {
        ///   "id":                 "...", // BriteVia payment ID
        ///   "result":             "SUCCESS",
        ///   "amount":             1.00,
        ///   "tipAmount":          0.00,
        ///   "taxAmount":          0.00,
        ///   "externalPaymentId":  "...",
        ///   "offline":            false,
        ///   "order":              { "id": "..." },
        ///   "cardTransaction":    { "authCode": "...", "last4": "...", "first6": "...", ... }
        /// }
        /// </summary>
        private static void ParsePaymentResponse(string body, BriteViaApiResult result)
        {
            // An empty body leaves every payment field unset while Success stays true.
            if (String.IsNullOrEmpty(body)) return;

            JsonValue root    = Json.Parse(body);

            // The payment block may be returned as root.payment or root.credit.
            // Fall back to the root object for other shapes.
            JsonValue payment = root["payment"];
            // The payment block is looked up in this order: root.payment, then root.credit, then
            // the root itself.
            if (payment.IsNull) payment = root["credit"];
            if (payment.IsNull) payment = root;

            // Reject a non-SUCCESS result even when HTTP status is 200 — the API can return
            // payment.result="DECLINED" or other terminal-side outcomes with HTTP 200.
            string resultField = payment["result"].AsString;
            // An absent or empty result is treated as success. Any other value, such as
            // "DECLINED", sets Success to false and skips field extraction.
            if (!String.IsNullOrEmpty(resultField) &&
                !resultField.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                result.Success      = false;
                result.ErrorMessage = "Payment result: " + resultField;
                PluginLogger.Warn("ParsePaymentResponse — result=" + resultField);
                return;
            }

            result.PaymentId         = payment["id"].AsString;
            result.ApprovedAmount    = payment["amount"].AsString;
            result.TipAmount         = payment["tipAmount"].AsString;
            result.TaxAmount         = payment["taxAmount"].AsString;
            result.ExternalPaymentId = payment["externalPaymentId"].AsString;
            result.Offline           = payment["offline"].AsString;
            // These nested lookups need no checks, because a missing level yields Null, whose
            // indexer returns Null again and whose AsString returns an empty string.
            result.OrderId           = payment["order"]["id"].AsString;
            result.TenderLabel       = payment["tender"]["label"].AsString;

            JsonValue ct = payment["cardTransaction"];
            // Card fields stay null when cardTransaction is missing, whereas the fields above
            // become empty strings.
            if (!ct.IsNull)
            {
                result.AuthNumber   = ct["authCode"].AsString;
                result.Last4Digits  = ct["last4"].AsString;
                result.First6Digits = ct["first6"].AsString;
                result.CardType     = ct["cardType"].AsString;
                result.CardholderName = ct["cardholderName"].AsString;
                result.EntryType      = ct["entryType"].AsString;
                result.ReferenceId    = ct["referenceId"].AsString;
                result.TransactionNo  = ct["transactionNo"].AsString;

                JsonValue vault = ct["vaultedCard"];
                if (!vault.IsNull)
                    result.ExpirationDate = vault["expirationDate"].AsString;

                JsonValue extra = ct["extra"];
                if (!extra.IsNull)
                {
                    result.ApplicationIdentifier = extra["applicationIdentifier"].AsString;
                    result.ApplicationLabel      = extra["applicationLabel"].AsString;
                    result.CvmResult             = extra["cvmResult"].AsString;
                    result.AuthorizingNetwork    = extra["authorizingNetworkName"].AsString;
                }
            }

            PluginLogger.Info(
                "ParsePaymentResponse — id=" + result.PaymentId +
                " amount=" + result.ApprovedAmount +
                " tip=" + result.TipAmount +
                " auth=" + result.AuthNumber +
                " last4=" + result.Last4Digits +
                " first6=" + result.First6Digits +
                " cardType=" + result.CardType +
                " entry=" + result.EntryType +
                " offline=" + result.Offline +
                " AID=" + result.ApplicationIdentifier);
        }

        /// <summary>
        /// Extract message and code from a BriteVia error response body.
        /// Observed shape:
        ///   { "message": "Missing 'amount' from input JSON, …", "code": -128, "type": "ObjectValidation" }
        /// </summary>
        private static void ParseErrorResponse(string body, BriteViaApiResult result)
        {
            try
            {
                JsonValue root  = Json.Parse(body);
                // In the observed shape code is a JSON number, and AsString renders it in
                // invariant form, so code -128 gives "[-128] Missing 'amount' ...".
                string msg      = root["message"].AsString;
                string code     = root["code"].AsString;
                // Without a message, any earlier ErrorMessage, such as the WebException text, is
                // kept.
                if (!String.IsNullOrEmpty(msg))
                {
                    result.ErrorMessage = String.IsNullOrEmpty(code) ? msg : String.Format("[{0}] {1}", code, msg);
                    PluginLogger.Info("BriteViaApi error body — code=" + code + " message=" + msg);
                }
            }
            catch { }
        }
    }
}
