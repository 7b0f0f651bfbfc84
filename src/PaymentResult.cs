/*
 * A plain bag of settable properties with no logic: the approval flags and amounts, the payment,
 * order and tender identifiers, and the card details. Any property that is not set stays false,
 * zero or null.
 */
namespace NordeTia
{
    /// <summary>Outcome of a tender, posted to the plug-in's completion handler. Amounts are in dollars.</summary>
    internal class PaymentResult
    {
        public bool    Approved          { get; set; }
        public bool    IsTraining        { get; set; }
        public bool    Offline           { get; set; }
        public string  ErrorMessage      { get; set; }
        /// <summary>
        /// ApprovedAmount, TipAmount and TaxAmount are independent fields, and nothing here ties
        /// them together or checks how they add up.
        /// </summary>
        public decimal ApprovedAmount    { get; set; }
        public decimal TipAmount         { get; set; }
        public decimal TaxAmount         { get; set; }
        public string  PaymentId         { get; set; }
        public string  ExternalPaymentId { get; set; }
        public string  OrderId           { get; set; }
        public string  TenderLabel       { get; set; }
        public string  AuthNumber        { get; set; }
        public string  Last4Digits       { get; set; }
        public string  CardType          { get; set; }
        public string  CardholderName    { get; set; }
        public string  EntryType         { get; set; }
        public string  ReferenceId       { get; set; }
        public string  TransactionNo     { get; set; }
        public string  ApplicationIdentifier { get; set; }
        public string  ApplicationLabel  { get; set; }
        public string  AuthorizingNetwork { get; set; }
    }
}
