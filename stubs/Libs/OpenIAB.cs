// Stand-in for the OpenIAB billing plugin (namespace OnePF): a store not rebuilt here, written from
// the scripts' calls. It answers unpaid: init succeeds, the inventory holds no purchases (only
// details of the asked SKUs), and every purchase ends in the failure event. Events fire at once,
// inside the call, except a purchase's answer: it comes on the next frame, after the store's own UI. Only a test's own OpenIAB.AddTestPurchase puts a purchase in the inventory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace OnePF
{
    public enum OptionsVerifyMode { VERIFY_EVERYTHING, VERIFY_SKIP, VERIFY_ONLY_KNOWN }

    public enum SearchStrategy { INSTALLER, BEST_FIT, INSTALLER_THEN_BEST_FIT }

    public class Options
    {
        public int discoveryTimeoutMs;
        public bool checkInventory;
        public int checkInventoryTimeoutMs;
        public OptionsVerifyMode verifyMode;
        public string[] availableStoreNames;
        public Dictionary<string, string> storeKeys = new Dictionary<string, string>();
        public SearchStrategy storeSearchStrategy;
    }

    public static class OpenIAB_Android
    {
        public const string STORE_GOOGLE = "com.google.play";
        public const string STORE_AMAZON = "com.amazon.apps";
    }

    public static class OpenIAB_iOS
    {
        public const string STORE = "appstore";
    }

    // A flat JSON object read by field name.
    public class JSON
    {
        readonly Dictionary<string, object> fields = new Dictionary<string, object>();

        public JSON(string json)
        {
            var parsed = Facebook.MiniJSON.Json.Deserialize(json) as Dictionary<string, object>;
            if (parsed != null)
                fields = parsed;
        }

        // Null when the field is absent.
        public object this[string fieldname]
        {
            get { object v; return fields.TryGetValue(fieldname, out v) ? v : null; }
        }

        public string ToString(string fieldname)
        {
            object v = this[fieldname];
            return v == null ? string.Empty : Convert.ToString(v, CultureInfo.InvariantCulture);
        }
    }

    public class Purchase
    {
        public string Sku { get; private set; }
        public int PurchaseState { get; private set; }
        public string OriginalJson { get; private set; }
        public string AppstoreName { get; private set; }

        // From the JSON that Serialize writes: {"sku":…,"purchaseState":…,"originalJson":…,"appstoreName":…}.
        public Purchase(string json)
        {
            var j = new JSON(json);
            Sku = j.ToString("sku");
            int state;
            PurchaseState = int.TryParse(j.ToString("purchaseState"), out state) ? state : 0;
            OriginalJson = j.ToString("originalJson");
            AppstoreName = j.ToString("appstoreName");
        }

        public string Serialize()
        {
            return JsonSerializer.Serialize(new Dictionary<string, object> {
                { "sku", Sku }, { "purchaseState", PurchaseState }, { "originalJson", OriginalJson }, { "appstoreName", AppstoreName }
            });
        }

        public override string ToString()
        {
            return "SKU:" + Sku + ";" + OriginalJson;
        }
    }

    public class SkuDetails
    {
        public string Sku { get; internal set; }
        public string Type { get; internal set; }
        public string Description { get; internal set; }
        public string Price { get; internal set; }
        public string PriceValue { get; internal set; }
        public string CurrencyCode { get; internal set; }

        public override string ToString()
        {
            return "[SkuDetails: type = " + Type + ", SKU = " + Sku + ", price = " + Price + "]";
        }
    }

    public class Inventory
    {
        readonly Dictionary<string, SkuDetails> _skuMap = new Dictionary<string, SkuDetails>();
        readonly Dictionary<string, Purchase> _purchaseMap = new Dictionary<string, Purchase>();

        internal void Add(SkuDetails details) { _skuMap[details.Sku] = details; }

        internal void Add(Purchase purchase) { _purchaseMap[purchase.Sku ?? string.Empty] = purchase; }

        public List<Purchase> GetAllPurchases() { return new List<Purchase>(_purchaseMap.Values); }

        public List<SkuDetails> GetAllAvailableSkus() { return new List<SkuDetails>(_skuMap.Values); }
    }

    public static class OpenIABEventManager
    {
#pragma warning disable CS0067
        public static event Action billingSupportedEvent;
        public static event Action<string> billingNotSupportedEvent;
        public static event Action<Inventory> queryInventorySucceededEvent;
        public static event Action<string> queryInventoryFailedEvent;
        public static event Action<Purchase> purchaseSucceededEvent;
        public static event Action<int, string> purchaseFailedEvent;
        public static event Action<Purchase> consumePurchaseSucceededEvent;
        public static event Action<string> consumePurchaseFailedEvent;
        public static event Action restoreSucceededEvent;
        public static event Action<string> restoreFailedEvent;
        public static event Action<string> transactionRestoredEvent;
#pragma warning restore CS0067

        internal static void BillingSupported() { billingSupportedEvent?.Invoke(); }
        internal static void QueryInventorySucceeded(Inventory inventory) { queryInventorySucceededEvent?.Invoke(inventory); }
        internal static void PurchaseFailed(int code, string message) { purchaseFailedEvent?.Invoke(code, message); }
    }

    // Runs an answer on the next frame, then goes away.
    internal sealed class StoreCallback : UnityEngine.MonoBehaviour
    {
        internal Action answer;
        void Update() { Destroy(gameObject); answer?.Invoke(); }
    }

    public static class OpenIAB
    {
        static void NextFrame(Action answer)
        {
            new UnityEngine.GameObject("store callback").AddComponent<StoreCallback>().answer = answer;
        }

        // A purchase fails with the billing library's "billing unavailable" code.
        const int BILLING_UNAVAILABLE = 3;
        const string NotAvailable = "Billing is not available here";

        static readonly Dictionary<string, string> _storeSkuToSku = new Dictionary<string, string>();
        static readonly List<Purchase> _testPurchases = new List<Purchase>();

        // For tests only: puts an owned purchase into the inventory that queryInventory reports.
        public static void AddTestPurchase(Purchase purchase)
        {
            _testPurchases.Add(purchase);
        }

        // For tests only: removes what AddTestPurchase put in.
        public static void ClearTestPurchases()
        {
            _testPurchases.Clear();
        }

        public static void mapSku(string sku, string storeName, string storeSku)
        {
            if (!string.IsNullOrEmpty(storeSku))
                _storeSkuToSku[storeSku] = sku;
        }

        public static void init(Options options)
        {
            OpenIABEventManager.BillingSupported();
        }

        public static void enableDebugLogging(bool enabled) { }

        public static void unbindService() { }

        // Details for each asked SKU (under its mapped SKU), with no price known; no purchases
        // apart from test ones.
        public static void queryInventory(string[] skus)
        {
            var inventory = new Inventory();
            foreach (var asked in skus ?? new string[0])
            {
                string sku;
                if (!_storeSkuToSku.TryGetValue(asked, out sku))
                    sku = asked;
                inventory.Add(new SkuDetails { Sku = sku, Type = "subs", Description = sku, Price = string.Empty, PriceValue = string.Empty, CurrencyCode = string.Empty });
            }
            foreach (var purchase in _testPurchases)
                inventory.Add(purchase);
            OpenIABEventManager.QueryInventorySucceeded(inventory);
        }

        public static void purchaseProduct(string sku, string developerPayload = "")
        {
            NextFrame(() => OpenIABEventManager.PurchaseFailed(BILLING_UNAVAILABLE, NotAvailable));
        }

        public static void purchaseSubscription(string sku, string developerPayload = "")
        {
            NextFrame(() => OpenIABEventManager.PurchaseFailed(BILLING_UNAVAILABLE, NotAvailable));
        }
    }
}
