using System;

namespace NordeTia
{
    /// <summary>Maps the approved card's type to the host's TenderFunction code.</summary>
    internal static class CardTypeMapper
    {
        /// <summary>An unknown or empty card type keeps the requested function, or "0" when there is none.</summary>
        public static string Resolve(string cardType, string requestedFunction)
        {
            switch ((cardType ?? String.Empty).Trim().ToUpperInvariant())
            {
                case "VISA":       return TenderFunction.Visa.ToString();
                case "MC":
                case "MASTERCARD": return TenderFunction.MasterCard.ToString();
                case "AMEX":       return TenderFunction.Amex.ToString();
                case "DISCOVER":   return TenderFunction.Discover.ToString();
                case "DINERS":     return TenderFunction.Diner.ToString();
                case "DEBIT":
                case "INTERAC":    return TenderFunction.Debit.ToString();
                default:           return String.IsNullOrEmpty(requestedFunction) ? "0" : requestedFunction;
            }
        }
    }
}
