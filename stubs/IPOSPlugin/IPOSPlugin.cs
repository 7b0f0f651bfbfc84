// Stand-in for the POS host's interface assembly (IPOSPlugin.dll). The real assembly ships
// with the point-of-sale program, which these machines lack; this one declares the interfaces
// that NordeTiaPlugin implements and calls, with the same signatures, so the plug-in builds
// and a test or example host can drive it.
using System.Runtime.InteropServices;

namespace IPOSPlugin
{
    /// <summary>Callbacks the plug-in makes into the POS host.</summary>
    public interface IPOS
    {
        void DisplayMessage(string inParams, out string outParams);
        void CurrentTotals(string inParams, ref string outParams);
        void TenderCompletion(string inParams, ref string outParams);
        void Receipt(string inParams, out string outParams);
    }

    public interface IPOS_5_1_0 : IPOS
    {
        void EndReversalValidationCompletion(string inParams, out string outParams);
        void VoidTenderInTransCompletion(string inParams, out string outParams);
    }

    /// <summary>Calls the POS host makes into the plug-in.</summary>
    public interface IPOSTransactionExtension
    {
        void Init(string inParams, out string outParams);
        void SetConfiguration(string inParams, out string outParams);
        void Setup(string inParams, out string outParams);
        void Open([MarshalAs(UnmanagedType.IUnknown)] object pos, string inParams, out string outParams);
        void Close(string inParams, out string outParams);
        void Timer(string inParams, out string outParams);
        void AbortAsyncOperation(string inParams, out string outParams);
        void Login(string inParams, out string outParams);
        void Logout(string inParams, out string outParams);
        void BeginTransaction(string inParams, out string outParams);
        void EndTransaction(string inParams, out string outParams);
        void BeforeHold(string inParams, out string outParams);
        void Hold(string inParams, out string outParams);
        void RestoreHold(string inParams, out string outParams);
        void CancelSale(string inParams, out string outParams);
        void StartReversalValidation(string inParams, out string outParams);
        void EndReversalValidation(string inParams, out string outParams);
        void BeforeCustomerSelected(string inParams, out string outParams);
        void CustomerSelected(string inParams, out string outParams);
        void CustomerRemoved(string inParams, out string outParams);
        void BeforeLoyaltyCardEntered(string inParams, out string outParams);
        void LoyaltyCardEntered(string inParams, out string outParams);
        void LoyaltyCardRemoved(string inParams, out string outParams);
        void ItemBeforeSold(string inParams, out string outParams);
        void ItemSold(string inParams, out string outParams);
        void ItemRefresh(string inParams, out string outParams);
        void ItemVoided(string inParams, out string outParams);
        void SubTotal(string inParams, out string outParams);
        void BeforeTender(string inParams, out string outParams);
        void Tender(string inParams, out string outParams);
        void AfterTender(string inParams, out string outParams);
        void PrepaidActivation(string inParams, out string outParams);
        void GenericFunction(string inParams, out string outParams);
    }

    public interface IPOSTransactionExtension_4_1_2 : IPOSTransactionExtension
    {
        void Print(string inParams, out string outParams);
        void SignatureCapture(string inParams, out string outParams);
        void VoidTenderInTrans(string inParams, out string outParams);
    }

    public interface IPOSTransactionExtension_4_1_3_19 : IPOSTransactionExtension_4_1_2
    {
        void IsExposeMSRReader(string inParams, out string outParams);
        void ReadCard(string inParams, out string outParams);
    }

    public interface IPOSTransactionExtension_4_1_4 : IPOSTransactionExtension_4_1_3_19 { }

    public interface IPOSTransactionExtension_5_0_4 : IPOSTransactionExtension_4_1_4 { }

    public interface IPOSTransactionExtension_5_0_5 : IPOSTransactionExtension_5_0_4 { }

    public interface IPOSTransactionExtension_5_1_0 : IPOSTransactionExtension_5_0_5 { }
}
