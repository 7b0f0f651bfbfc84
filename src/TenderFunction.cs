/*
 * Maps each tender kind, such as cash, check, debit, credit, card brands, EBT, gift and loyalty,
 * to the integer the host uses. UseButton is the only zero entry.
 */
namespace NordeTia
{
    /// <summary>
    /// TenderFunction values used by the IPOSPlugin host.
    /// </summary>
    internal static class TenderFunction
    {
        public const int UseButton = 0;
        public const int Cash = 101;
        public const int Check = 102;
        public const int Debit = 103;
        public const int Credit = 104;
        public const int CheckECC = 128;
        public const int Visa = 130;
        public const int MasterCard = 131;
        public const int Amex = 132;
        public const int Discover = 133;
        public const int Diner = 134;
        public const int DebitVisa = 136;
        /// <summary>
        /// Charge breaks the listing order with 106, between the 101 to 104 group and the 121 to
        /// 124 EBT and gift group.
        /// </summary>
        public const int Charge = 106;
        public const int EBTFoodstamp = 121;
        public const int EBTCash = 122;
        public const int PrepaidGift = 124;
        public const int Loyalty = 152;
    }
}
