/*
 * Integer codes that tell the host which kind of record an item line is, from ordinary items
 * through coupons, bottle lines, fees, discounts, prompts and departments. Compare them as plain
 * ints.
 */
namespace NordeTia
{
    /// <summary>
    /// Item RecordType values used by the IPOSPlugin host.
    /// </summary>
    internal static class ItemRecordType
    {
        public const int Item = 1;
        public const int VendorCoupon = 2;
        public const int StoreCoupon = 3;
        public const int BottleSale = 4;
        public const int BottleRefund = 5;
        public const int EnvFee = 6;
        public const int ReceiveOnAcct = 7;
        public const int GiftCert = 8;
        public const int GlobalDiscount = 9;
        public const int ItemDiscount = 10;
        public const int Prompt = 11;
        public const int Department = 12;
        public const int SubDepartment = 13;
        /// <summary>
        /// Misc stands apart at 99, so the codes are not a continuous range; a range check on 1 to
        /// 13 would miss it.
        /// </summary>
        public const int Misc = 99;
    }
}
