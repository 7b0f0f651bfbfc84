/*
 * Shows the running sale on the terminal as a single message screen. AddItem and RemoveItem edit a
 * locked list of display lines, and ScheduleUpdate records the totals and restarts a one-shot
 * timer. The screen is therefore sent only once updates stop arriving for the delay. The timer
 * callback builds the text under the lock, then calls PaymentProcessor.SetScreen outside it.
 * Freeze stops both scheduling and sending, and Clear and Dispose stop any pending send.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace NordeTia
{
    /// <summary>
    /// Shows the sale's cart on the terminal. Updates that come within a short delay of each
    /// other are sent as one message screen listing the last MaxItems items and the totals.
    /// Nothing is sent while the cart is frozen.
    /// </summary>
    internal class BriteViaCart : IDisposable
    {
        /// <summary>
        /// Quiet period in milliseconds. Updates at 0, 100 and 200 ms push the due time back each
        /// time, so one screen is sent at about 500 ms.
        /// </summary>
        private const int UpdateDelayMs = 300;

        private readonly PaymentProcessor _processor;
        private readonly object _sync = new object();
        /// <summary>
        /// Items keep the order they were added in, and the same ItemID can appear more than once.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _items = new List<KeyValuePair<string, string>>(); // ItemID, display line
        /// <summary>
        /// Created on the first ScheduleUpdate and reused after that. Change re-arms it as a
        /// one-shot timer because the period is Timeout.Infinite.
        /// </summary>
        private Timer _timer;
        private bool _frozen;
        /// <summary>
        /// Clear does not reset the totals, so they keep their last values until the next
        /// ScheduleUpdate.
        /// </summary>
        private decimal _sale;
        private decimal _tax;

        public int MaxItems { get; set; }

        public BriteViaCart(PaymentProcessor processor)
        {
            _processor = processor;
        }

        public void AddItem(string itemId, string desc, decimal amount)
        {
            lock (_sync)
                _items.Add(new KeyValuePair<string, string>(itemId, desc + "  " + Money(amount)));
        }

        public void RemoveItem(string itemId)
        {
            lock (_sync)
            {
                // Removes only the most recent line with this ID. An unknown ID changes nothing.
                int index = _items.FindLastIndex(i => i.Key == itemId);
                if (index >= 0) _items.RemoveAt(index);
            }
        }

        public void ScheduleUpdate(decimal sale, decimal tax)
        {
            lock (_sync)
            {
                _sale = sale;
                _tax  = tax;
                // While frozen, the totals are still stored but no send is armed. Unfreeze does
                // not send either, so the next ScheduleUpdate is what shows them.
                if (_frozen) return;
                if (_timer == null) _timer = new Timer(_ => SendUpdate());
                _timer.Change(UpdateDelayMs, Timeout.Infinite);
            }
        }

        public void Freeze()   { lock (_sync) _frozen = true; }
        public void Unfreeze() { lock (_sync) _frozen = false; }

        /// <summary>Empty the cart for a new sale: items, pending update and freeze are dropped.</summary>
        public void Clear()
        {
            lock (_sync)
            {
                _items.Clear();
                _frozen = false;
                if (_timer != null) _timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                // Clear takes _sync again on the same thread. Monitor locks are re-entrant, so
                // this does not block.
                Clear();
                if (_timer != null) _timer.Dispose();
                _timer = null;
            }
        }

        /// <summary>
        /// Runs on a thread-pool timer thread, not on the caller's thread.
        /// </summary>
        private void SendUpdate()
        {
            string text;
            lock (_sync)
            {
                // Covers a timer that fired after Freeze was called, because Freeze does not
                // cancel it.
                if (_frozen) return;
                var sb = new StringBuilder();
                // A MaxItems of zero or less shows every item. With MaxItems 3 and 5 items, the
                // loop starts at index 2 and shows the last three.
                int max = MaxItems > 0 ? MaxItems : _items.Count;
                for (int i = Math.Max(0, _items.Count - max); i < _items.Count; i++)
                    sb.Append(_items[i].Value).Append('\n');
                sb.Append("Subtotal: ").Append(Money(_sale)).Append('\n');
                sb.Append("Tax: ").Append(Money(_tax)).Append('\n');
                sb.Append("Total: ").Append(Money(_sale + _tax));
                text = sb.ToString();
            }
            // Runs outside the lock, so a slow terminal call does not hold up AddItem or
            // ScheduleUpdate.
            try
            {
                BriteViaApiResult r = _processor.SetScreen(text, "message");
                if (!r.Success) PluginLogger.Warn("Cart display failed: " + r.ErrorMessage);
            }
            catch (Exception ex) { PluginLogger.Error("Cart display failed.", ex); }
        }

        private static string Money(decimal amount)
        {
            // For example, 3.5 becomes "$3.50".
            return "$" + amount.ToString("F2", CultureInfo.InvariantCulture);
        }
    }
}
