/*
 * Holds one tender's settings as plain settable properties, with no logic and no checks. The
 * tender, refund, reversal, training and tip fields travel together unvalidated.
 * ReversalPaymentIds stays null until something assigns a list.
 */
using System.Collections.Generic;

namespace NordeTia
{
    /// <summary>One tender handed to PaymentProcessor.BeginPayment. Amounts are in dollars.</summary>
    internal class PaymentRequest
    {
        public string  ContextID         { get; set; }
        public string  TenderFunction    { get; set; }
        public decimal Amount            { get; set; }
        public decimal TaxAmount         { get; set; }
        public bool    IsTraining        { get; set; }
        public bool    IsRefund          { get; set; }
        public bool    IsReversal        { get; set; }
        public bool    TipEnabled        { get; set; }
        public string  TipMode           { get; set; }
        public string  TipSuggestionsRaw { get; set; }
        public bool    TipBeforeTax      { get; set; }
        public List<string> ReversalPaymentIds { get; set; }
    }
}
