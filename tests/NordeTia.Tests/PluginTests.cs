/*
 * Drives the plug-in through the same string calls the POS makes and checks both the replies and
 * the side effects: INI contents, the log file, requests and screens seen by the test server, and
 * events the POS receives later. Calls pass brace-wrapped key=value strings, and Get pulls one key
 * out of a reply. Asynchronous results are awaited rather than read from the call's return value:
 * Pos.Take for POS events, WaitSeen for server lists, and short sleeps before asserting that
 * something did not happen. Tests that rebuild the configuration call SetConfiguration again after
 * editing the INI, so the change only counts once it is reloaded.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace NordeTia.Tests
{
    /// <summary>One test for each thing the plug-in does for the POS, called as the POS calls it.</summary>
    [Collection("Plugin")]
    public class PluginTests : PluginHarness
    {
        [Fact]
        public void InitNeedsParamsVersionTwo()
        {
            // Version 1.9 is refused with 101 and no SubTotalRequired key, while 2.0 is accepted
            // and requires a subtotal, so the cut-off lies between the two.
            string old = Call("Init", "{ParamsVersion=1.9}");
            Assert.Equal("101", Get(old, "Res"));
            Assert.Equal("", Get(old, "SubTotalRequired"));
            string ok = Call("Init", "{ParamsVersion=2.0}");
            Assert.Equal("0", Get(ok, "Res"));
            Assert.Equal("1", Get(ok, "SubTotalRequired"));
            Assert.Equal("NordeTia", Get(ok, "Name"));
        }

        [Fact]
        public void ConfigurationReadsSharedAndStationSectionsAndLogs()
        {
            // Logging is switched on before SetConfiguration so that the call itself writes the
            // INFO line checked below.
            IniHelper.WriteBool(IniPath, "NordeTia", "EnableLog", true);
            Call("SetConfiguration", "{MainIniFile=" + IniPath + ",StoreNumb=1,TermNumb=2}");
            Assert.Equal("test-key", Plugin.ConfigAppKey);
            Assert.Equal("LANE7", Plugin.ConfigTerminal);
            // The log goes to a "log" folder beside the INI's folder, not inside it.
            string log = Path.Combine(Path.GetDirectoryName(IniPath), "..", "log", "NordeTia.log");
            Assert.Contains("[INFO] SetConfiguration.", File.ReadAllText(log));

            // Store 1 with terminal 3 has no station section of its own, so Terminal comes back
            // empty while AppKey still comes from the shared "NordeTia" section.
            Call("SetConfiguration", "{MainIniFile=" + IniPath + ",StoreNumb=1,TermNumb=3}");
            Assert.Equal("test-key", Plugin.ConfigAppKey);
            Assert.Equal("", Plugin.ConfigTerminal);
        }

        [Fact]
        public void SetupWritesOnOkOnlyAfterValidation()
        {
            string changed = Ui.Run(() =>
            {
                using (Ui.Drive(dlg =>
                {
                    Ui.Field<TextBox>(dlg, "txtTerminal").Text = "LANE9";
                    Ui.Field<TextBox>(dlg, "txtTimeout").Text = "45";
                    Ui.Field<CheckBox>(dlg, "chkEnableTips").Checked = true;
                    Ui.Field<Button>(dlg, "btnOk").PerformClick();
                }))
                {
                    string outParams;
                    Plugin.Setup("{}", out outParams);
                    return outParams;
                }
            });
            // On OK the timeout goes to the shared section, Terminal and EnableTips go to the
            // "NordeTia_1_2" station section for store 1 and terminal 2, and the untouched AppKey
            // keeps its old value.
            Assert.Equal("1", Get(changed, "Changed"));
            Assert.Equal(45, IniHelper.ReadInt(IniPath, "NordeTia", "Timeout", 0));
            Assert.Equal("test-key", IniHelper.Read(IniPath, "NordeTia", "AppKey", ""));
            Assert.Equal("LANE9", IniHelper.Read(IniPath, "NordeTia_1_2", "Terminal", ""));
            Assert.True(IniHelper.ReadBool(IniPath, "NordeTia_1_2", "EnableTips", false));

            string before = File.ReadAllText(IniPath);
            string cancelled = Ui.Run(() =>
            {
                // A blank-looking app key of one space must fail validation on OK, and the dialog
                // must then still be open for Cancel.
                using (Ui.Drive(
                    dlg => { Ui.Field<TextBox>(dlg, "txtAppKey").Text = " "; Ui.Field<Button>(dlg, "btnOk").PerformClick(); },
                    warning => warning.Close(),
                    dlg => Ui.Field<Button>(dlg, "btnCancel").PerformClick()))
                {
                    string outParams;
                    Plugin.Setup("{}", out outParams);
                    return outParams;
                }
            });
            Assert.Equal("0", Get(cancelled, "Changed"));
            // Comparing the whole file shows that neither the rejected OK nor the Cancel wrote
            // anything, not even the fields that were valid.
            Assert.Equal(before, File.ReadAllText(IniPath));
        }

        [Fact]
        public void OpenShowsWelcomeAndWarnsWhenPingsFail()
        {
            // The welcome screen must appear without any call in this test, so the plug-in is
            // already open when the test starts.
            WaitSeen(Server.Screens, "welcome: ");
            Call("Close", "{}");
            IniHelper.Write(IniPath, "NordeTia", "AppKey", "wrong-key");
            // With a wrong key and a one-second interval, two failed pings should raise the
            // warning well inside the 8000 ms wait.
            IniHelper.Write(IniPath, "NordeTia", "PingInterval", 1);
            IniHelper.Write(IniPath, "NordeTia", "PingMaxFailures", 2);
            Call("SetConfiguration", "{MainIniFile=" + IniPath + ",StoreNumb=1,TermNumb=2}");
            Call("Open", "{}");
            Assert.Contains("not responding", Get(Pos.Take("DisplayMessage", 8000), "Message"));

            Call("Close", "{}");
            // Counting pings, waiting 2.5 intervals and counting again shows that Close stopped
            // the pinging; any further ping would raise the count.
            int pings = Snapshot(Server.Requests).Count(r => r == "GET ping");
            Thread.Sleep(2500);
            Assert.Equal(pings, Snapshot(Server.Requests).Count(r => r == "GET ping"));
            Assert.False(Pos.Has("DisplayMessage"));
        }

        [Fact]
        public void SaleIsTrackedAndTheCartShown()
        {
            Call("BeginTransaction", "{Training=0}");
            Call("ItemSold", "{ItemID=1,Desc=Apple,Amount=1.00,AmountWTx=1.10}");
            Call("ItemSold", "{ItemID=2,Desc=Bread,Amount=2.00,AmountWTx=2.20}");
            Call("ItemSold", "{ItemID=3,Desc=Cheese,Amount=4.00,AmountWTx=4.40}");
            // The totals include the deposit (record type 4) and Apple, but the expected cart
            // lines list only Bread and Cheese, and the voided Dates are left out completely.
            Call("ItemSold", "{ItemID=4,Desc=Deposit,Amount=0.10,AmountWTx=0.10,ItemRecordType=4}");
            Call("ItemSold", "{ItemID=5,Desc=Dates,Amount=8.00,AmountWTx=8.80}");
            Call("ItemVoided", "{ItemID=5}");
            // Subtotal 7.10 is 1.00 + 2.00 + 4.00 + 0.10, Total 7.80 is 1.10 + 2.20 + 4.40 + 0.10,
            // and Tax 0.70 is their difference.
            WaitSeen(Server.Screens, "message: Bread  $2.00\nCheese  $4.00\nSubtotal: $7.10\nTax: $0.70\nTotal: $7.80");
            Call("SubTotal", "{CurrentSaleAmount=7.80}");
            // After SubTotal, items sold later must not reach the customer screen; the 800 ms
            // sleep gives a late update time to show up.
            Call("ItemSold", "{ItemID=6,Desc=Figs,Amount=3.00,AmountWTx=3.00}");
            Thread.Sleep(800);
            Assert.DoesNotContain(Snapshot(Server.Screens), s => s.Contains("Figs"));

            // After a hold, the new sale's cart starts empty: it shows only Egg, and since Egg has
            // no tax the tax line is $0.00.
            Call("Hold", "{}");
            Call("BeginTransaction", "{Training=0}");
            Call("ItemSold", "{ItemID=9,Desc=Egg,Amount=0.50,AmountWTx=0.50}");
            WaitSeen(Server.Screens, "message: Egg  $0.50\nSubtotal: $0.50\nTax: $0.00\nTotal: $0.50");
            // A sale with no card payment ends with empty ReversalData.
            Assert.Equal("", Get(Call("EndTransaction", "{ContextID=E1}"), "ReversalData"));
        }

        [Fact]
        public void CardTenderCompletesPrintsAndThanks()
        {
            IniHelper.WriteBool(IniPath, "NordeTia_1_2", "EnableTips", true);
            IniHelper.Write(IniPath, "NordeTia_1_2", "TipMode", "custom");
            IniHelper.Write(IniPath, "NordeTia_1_2", "TipSuggestions", "[{\"name\":\"Two\",\"amount\":200}]");
            Call("SetConfiguration", "{MainIniFile=" + IniPath + ",StoreNumb=1,TermNumb=2}");
            // The POS totals give tax 0.50 + 0.80 = 1.30, which is what TaxAmount must report.
            Pos.Totals = "{SubTotal=10.00,Tax1=0.50,Tax2=0.80,Total=11.30}";
            Call("BeginTransaction", "{Training=0}");
            Call("ItemSold", "{ItemID=1,Desc=Widget,Amount=10.00,AmountWTx=11.30}");

            // Tender answers Async=1 at once, while the waiting dialog stays open until the result
            // arrives as a TenderCompletion event.
            string reply = Call("Tender", "{ContextID=C1,TenderFunction=104,TenderAmount=11.30,RemainingToPay=11.30}");
            Assert.Equal("1", Get(reply, "Async"));
            Assert.True(Ui.Run(() => Application.OpenForms.OfType<WaitingDialog>().Any()));

            string receipt = Pos.Take("Receipt");
            string completion = Pos.Take("TenderCompletion");
            Assert.Equal("1", Get(completion, "Res"));
            Assert.Equal("C1", Get(completion, "ContextID"));
            // An approval reports Function 130, while the decline test expects the original 104.
            Assert.Equal("130", Get(completion, "Function"));
            Assert.Equal("11.30", Get(completion, "ApprovedAmount"));
            // The single custom suggestion of 200 comes back as 2.00, so ApprovedAmount stays
            // 11.30 and the receipt total is 11.30 + 2.00 = 13.30.
            Assert.Equal("2.00", Get(completion, "TipAmount"));
            Assert.Equal("1.30", Get(completion, "TaxAmount"));
            Assert.Equal("1111", Get(completion, "Last4Digits"));
            Assert.Contains("{Line='                 PURCHASE'}", receipt);
            Assert.Contains("{Line='************1111 P                   xx/xx'}", receipt);
            Assert.Contains("{Line='Total                               $13.30'}", receipt);
            Assert.False(Ui.Run(() => Application.OpenForms.OfType<WaitingDialog>().Any()));
            WaitSeen(Server.Screens, "thank-you: ");
            // The PaymentId of the approval is what EndTransaction hands back as ReversalData,
            // which the reversal test later feeds into StartReversalValidation.
            Assert.Equal(Get(completion, "PaymentId"), Get(Call("EndTransaction", "{ContextID=C1}"), "ReversalData"));
            Assert.DoesNotContain("PUT cancel", Snapshot(Server.Requests));
        }

        [Fact]
        public void PartialApprovalIsASplitTender()
        {
            Call("BeginTransaction", "{Training=0}");
            Call("ItemSold", "{ItemID=1,Desc=Widget,Amount=10.00,AmountWTx=11.30}");
            Call("ItemSold", "{ItemID=2,Desc=Gadget,Amount=8.00,AmountWTx=8.70}");
            Call("SubTotal", "{}");
            // Only 11.30 of the 20.00 due is tendered, so the screen shows the rest: Total 8.70 =
            // 20.00 - 11.30, Tax 2.00 = 1.30 + 0.70 from both items, and Subtotal 6.70 = 8.70 -
            // 2.00. No thank-you screen appears because money is still owed.
            Call("Tender", "{ContextID=S1,TenderFunction=104,TenderAmount=11.30,RemainingToPay=20.00}");
            Assert.Equal("1", Get(Pos.Take("TenderCompletion"), "Res"));
            WaitSeen(Server.Screens, "message: Widget  $10.00\nGadget  $8.00\nSubtotal: $6.70\nTax: $2.00\nTotal: $8.70");
            Assert.False(Saw(Server.Screens, "thank-you: "));
        }

        [Fact]
        public void DeclineShowsTheDeclineScreen()
        {
            Call("BeginTransaction", "{Training=0}");
            // The test expects 150.00 to be declined: Res 103, no receipt, and a reset followed by
            // the decline message and the welcome screen.
            Call("Tender", "{ContextID=D1,TenderFunction=104,TenderAmount=150.00}");
            string completion = Pos.Take("TenderCompletion");
            Assert.Equal("103", Get(completion, "Res"));
            Assert.Equal("Payment result: DECLINED", Get(completion, "ResDesc"));
            Assert.Equal("104", Get(completion, "Function"));
            Assert.False(Pos.Has("Receipt"));
            WaitSeen(Server.Requests, "GET reset");
            WaitSeen(Server.Screens, "message: Card declined");
            WaitSeen(Server.Screens, "welcome: ");
        }

        [Fact]
        public void CashierCancelCancelsOnTheTerminal()
        {
            // A 10-second card delay keeps the payment pending long enough for the cancel below to
            // arrive first.
            Server.CardDelayMs = 10000;
            Call("BeginTransaction", "{Training=0}");
            Call("Tender", "{ContextID=X1,TenderFunction=104,TenderAmount=5.00}");
            Ui.WaitUntil(() => Server.PaymentPending, "the card wait");
            Ui.Run(() =>
            {
                Ui.Field<Button>(Application.OpenForms.OfType<WaitingDialog>().Single(), "btnCancel").PerformClick();
                return 0;
            });
            string completion = Pos.Take("TenderCompletion");
            // A cancel from the cashier still produces a completion (Res 102), unlike
            // AbortAsyncOperation below.
            Assert.Equal("102", Get(completion, "Res"));
            Assert.Equal("Cancelled by cashier", Get(completion, "ResDesc"));
            Assert.False(Ui.Run(() => Application.OpenForms.OfType<WaitingDialog>().Any()));
        }

        [Fact]
        public void AbortAsyncOperationCancelsWithoutCompletion()
        {
            Server.CardDelayMs = 10000;
            Call("BeginTransaction", "{Training=0}");
            Call("Tender", "{ContextID=A1,TenderFunction=104,TenderAmount=5.00}");
            Ui.WaitUntil(() => Server.PaymentPending, "the card wait");
            // Abort answers at once, then sends a cancel to the terminal and shows the timed-out
            // message, but the POS must never get a TenderCompletion for it.
            Assert.Equal("Cancelled", Get(Call("AbortAsyncOperation", "{}"), "ResDesc"));
            WaitSeen(Server.Requests, "PUT cancel");
            WaitSeen(Server.Screens, "message: Transaction timed out");
            Ui.WaitUntil(() => !Server.PaymentPending, "the cancelled payment");
            // The pause after the payment stops pending gives a late completion time to arrive
            // before its absence is asserted.
            Thread.Sleep(500);
            Assert.False(Pos.Has("TenderCompletion"));
            Assert.False(Ui.Run(() => Application.OpenForms.OfType<WaitingDialog>().Any()));
        }

        [Fact]
        public void BusyTerminalAnswersTryAgain()
        {
            Server.CardDelayMs = 3000;
            // A second client on the same endpoint starts a payment of 1 that holds the terminal
            // for the 3000 ms card delay, so the plug-in's own tender finds it busy.
            var other = new BriteViaApiClient(Plugin.ConfigSemiUrl, "test-key", "SN-7", "serial", 30);
            var occupier = new Thread(() => other.Payment(1m, "other", true));
            occupier.Start();
            Ui.WaitUntil(() => Server.PaymentPending, "the other payment");
            Call("BeginTransaction", "{Training=0}");
            Call("Tender", "{ContextID=B1,TenderFunction=104,TenderAmount=5.00}");
            string completion = Pos.Take("TenderCompletion");
            Assert.Equal("103", Get(completion, "Res"));
            Assert.Equal("Terminal busy, try again", Get(completion, "ResDesc"));
            // Joining waits for the occupying payment to finish before the test returns.
            occupier.Join();
        }

        [Fact]
        public void RefundRunsACreditOnTheTerminal()
        {
            // Refund mode sends a credit and prints a REFUND receipt, even though the amount is
            // positive.
            Call("BeginTransaction", "{RefundMode=1}");
            Call("Tender", "{ContextID=F1,TenderFunction=104,TenderAmount=5.00}");
            Assert.Equal("5.00", Get(Pos.Take("TenderCompletion"), "ApprovedAmount"));
            Assert.Contains("{Line='                  REFUND'}", Pos.Take("Receipt"));

            Call("BeginTransaction", "{Training=0}");
            // A negative tender outside refund mode is also sent as a credit, so both tenders
            // count as POST credit and no POST payment is made.
            Call("Tender", "{ContextID=F2,TenderFunction=104,TenderAmount=-4.00}");
            Assert.Equal("-4.00", Get(Pos.Take("TenderCompletion"), "ApprovedAmount"));
            Assert.Equal(2, Snapshot(Server.Requests).Count(r => r == "POST credit"));
            Assert.DoesNotContain("POST payment", Snapshot(Server.Requests));
        }

        [Fact]
        public void ReversalVoidsTheReversedSale()
        {
            string paymentId = PaidSale("P1");
            string reversalData = Get(Call("EndTransaction", "{ContextID=P1}"), "ReversalData");

            // The reversal data is wrapped in spaces and a trailing comma, so the plug-in must
            // trim these before it matches the payment.
            Call("StartReversalValidation", "{ReversedTransNumb=7,ReversalData=' " + reversalData + " ,'}");
            Assert.Equal("0", Get(Call("EndReversalValidation", "{ContextID=R1}"), "Res"));
            Assert.Equal("R1", Get(Pos.Take("EndReversalValidationCompletion"), "ContextID"));
            Call("BeginTransaction", "{Reversal=1}");
            Call("Tender", "{ContextID=R2,TenderFunction=104,TenderAmount=-11.30}");
            Assert.Equal("1", Get(Pos.Take("TenderCompletion"), "Res"));
            // Only the payment named in the reversal data is voided.
            Assert.Equal(new[] { paymentId }, Snapshot(Server.Voided));

            // Once that payment has been voided, a second reversal tender has nothing left to
            // void.
            Call("Tender", "{ContextID=R3,TenderFunction=104,TenderAmount=-11.30}");
            Assert.Equal("No payments to reverse.", Get(Pos.Take("TenderCompletion"), "ResDesc"));
        }

        [Fact]
        public void VoidTenderInTransAndCancelSaleVoidPayments()
        {
            string first = PaidSale("V1");
            // VoidTenderInTrans answers Res 0 at once and reports its completion as a separate
            // event, while the void itself is awaited on the server.
            Assert.Equal("0", Get(Call("VoidTenderInTrans", "{ContextID=V1}"), "Res"));
            Assert.Equal("V1", Get(Pos.Take("VoidTenderInTransCompletion"), "ContextID"));
            WaitSeen(Server.Voided, first);

            string second = PaidSale("V2");
            Call("CancelSale", "{}");
            WaitSeen(Server.Voided, second);
            // Two voids in total means CancelSale voided only the second sale's payment and did
            // not void the first one again.
            Assert.Equal(2, Snapshot(Server.Voided).Count);
        }

        [Fact]
        public void TrainingApprovesWithoutTheTerminal()
        {
            Call("BeginTransaction", "{Training=1}");
            Call("Tender", "{ContextID=T1,TenderFunction=104,TenderAmount=12.00}");
            string completion = Pos.Take("TenderCompletion");
            Assert.Equal("Approved (Training)", Get(completion, "ResDesc"));
            Assert.Equal("12.00", Get(completion, "ApprovedAmount"));
            // A training sale that is cancelled prints no receipt and voids nothing; the short
            // sleep lets any late event show up first.
            Call("CancelSale", "{}");
            Thread.Sleep(300);
            Assert.False(Pos.Has("Receipt"));
            // No POST and no void request means training never reached the terminal, neither for
            // the approval nor for the cancel.
            Assert.DoesNotContain(Snapshot(Server.Requests), r => r.StartsWith("POST") || r.EndsWith("/void"));
        }

        [Fact]
        public void ResetRestoresTheWelcomeMessage()
        {
            // The configured welcome text has to be reloaded by SetConfiguration before RESET can
            // show it as a message screen.
            IniHelper.Write(IniPath, "NordeTia", "WelcomeScreen", "Hello there");
            Call("SetConfiguration", "{MainIniFile=" + IniPath + ",StoreNumb=1,TermNumb=2}");
            Assert.Equal("0", Get(Call("GenericFunction", "{CardArgument=RESET}"), "Res"));
            WaitSeen(Server.Requests, "GET reset");
            WaitSeen(Server.Screens, "message: Hello there");
        }

        [Fact]
        public void RemainingCallsAnswerAsWritten()
        {
            // The first group answers 108, the second must answer exactly "{Res=0}" with no other
            // keys, and the notification-style calls in the last group answer with an empty
            // string.
            foreach (string method in new[] { "PrepaidActivation", "ReadCard", "IsExposeMSRReader" })
                Assert.Equal("108", Get(Call(method, "{}"), "Res"));
            // GenericFunction without a CardArgument only answers Res 0, while with RESET it also
            // resets the terminal.
            foreach (string method in new[] { "BeforeHold", "BeforeCustomerSelected", "BeforeLoyaltyCardEntered", "ItemBeforeSold", "BeforeTender", "Print", "GenericFunction" })
                Assert.Equal("{Res=0}", Call(method, "{}"));
            Assert.Equal("0", Get(Call("SignatureCapture", "{}"), "PromptForSignature"));
            foreach (string method in new[] { "Timer", "Login", "Logout", "RestoreHold", "CustomerSelected", "CustomerRemoved", "LoyaltyCardEntered", "LoyaltyCardRemoved", "ItemRefresh", "AfterTender" })
                Assert.Equal("", Call(method, "{}"));
        }
    }
}
