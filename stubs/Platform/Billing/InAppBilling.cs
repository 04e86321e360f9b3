// Stand-in for Plugin.InAppBilling (not served here). There is no store on this machine, so no one
// can pay: a purchase flow ends as when the user backs out of it, and the account owns nothing.
// Only a test's own call (StandInBilling.AddPurchaseForTest) gives the account a purchase, and a test's
// ClearPurchasesForTest takes them away again.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
    public enum ItemType
    {
        Subscription,
    }

    public enum PurchaseState
    {
        Purchased,
        Purchasing,
        Restored,
        Deferred,
        PaymentPending,
    }

    public enum ConsumptionState
    {
        NoYetConsumed,
    }

    public enum PurchaseError
    {
        ServiceUnavailable,
        UserCancelled,
    }

    public class InAppBillingPurchase
    {
        public string ProductId { get; set; }
        public DateTime TransactionDateUtc { get; set; }
        public string PurchaseToken { get; set; }
        public string Payload { get; set; }
        public bool AutoRenewing { get; set; }
        public PurchaseState State { get; set; }
        public ConsumptionState ConsumptionState { get; set; }
        public bool IsAcknowledged { get; set; }
    }

    public class InAppBillingPurchaseException : Exception
    {
        public InAppBillingPurchaseException(PurchaseError error, string message = "Unable to process purchase.") : base(message)
        {
            PurchaseError = error;
        }

        public PurchaseError PurchaseError { get; }
    }

    public static class CrossInAppBilling
    {
        public static bool IsSupported => true;

        public static StandInBilling Current { get; } = new StandInBilling();
    }

    public class StandInBilling
    {
        static readonly List<InAppBillingPurchase> s_purchases = new List<InAppBillingPurchase>();
        bool m_connected;

        /// <summary>For tests only: the store account gets this purchase. GetPurchasesAsync lists it
        /// and a purchase flow for its product ends with it, as if the user had paid.</summary>
        public static void AddPurchaseForTest(InAppBillingPurchase purchase)
        {
            lock (s_purchases)
                s_purchases.Add(purchase);
        }

        /// <summary>For tests only: the store account owns nothing again.</summary>
        public static void ClearPurchasesForTest()
        {
            lock (s_purchases)
                s_purchases.Clear();
        }

        public Task<bool> ConnectAsync(bool enablePendingPurchases = true)
        {
            m_connected = true;
            return Task.FromResult(true);
        }

        public Task DisconnectAsync()
        {
            m_connected = false;
            return Task.CompletedTask;
        }

        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null)
        {
            return Answer(() =>
            {
                var purchase = s_purchases.FirstOrDefault(p => p.ProductId == productId);
                if (purchase == null)
                    throw new InAppBillingPurchaseException(PurchaseError.UserCancelled);
                return purchase;
            });
        }

        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
        {
            return Answer<IEnumerable<InAppBillingPurchase>>(() => s_purchases.ToList());
        }

        /// <summary>Acknowledges the purchases with these tokens; each answers whether it was found.</summary>
        public Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifier)
        {
            return Answer<IEnumerable<(string Id, bool Success)>>(() =>
            {
                var results = new List<(string, bool)>();
                foreach (var token in transactionIdentifier)
                {
                    var purchase = s_purchases.FirstOrDefault(p => p.PurchaseToken == token);
                    if (purchase != null)
                        purchase.IsAcknowledged = true;
                    results.Add((token, purchase != null));
                }
                return results;
            });
        }

        /// <summary>Runs a store call on the account; its failures come back in the task, as the plugin's do.</summary>
        Task<T> Answer<T>(Func<T> call)
        {
            // the store answers from its own process: the answer comes later, never within the call
            bool connected = m_connected;
            return Task.Run(() =>
            {
                if (!connected)
                    throw new InAppBillingPurchaseException(PurchaseError.ServiceUnavailable, "Billing is not connected: call ConnectAsync first.");
                lock (s_purchases)
                    return call();
            });
        }
    }
}
