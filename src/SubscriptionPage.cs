/*
 * Runs an in-app subscription screen: it fetches a product list from a server, registers those
 * products with the OpenIAB billing plugin, fills a fixed set of SubscriptionButton slots from the
 * store's inventory, and posts completed purchases to a server. Control moves through plugin
 * events. getProductsRunner calls OpenIAB.init, billingSupportedEvent queries the inventory, and
 * queryInventorySucceededEvent fills the buttons or gathers restorable receipts.
 * purchaseSucceededEvent then starts purchaseRunner, which posts the receipt and reloads the scene
 * after a tap on success. The same handlers serve both the normal purchase page and a restore
 * dialog, and they branch on _restoreDialogOpen. Handlers are bound in OnEnable and unbound in
 * OnDisable, so plugin events only reach an enabled page.
 */
using UnityEngine;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System;
using OnePF;
using System.Runtime.InteropServices;
using SimpleJSON;
using com.adjust.sdk;

/// <summary>
/// Most public fields are scene references assigned in the inspector; the private ones hold the
/// state that ties the asynchronous plugin callbacks together.
/// </summary>
public class SubscriptionPage : MonoBehaviour
{
    /// <summary>
    /// Both URLs go through UserDataManager.sessionURL: the first is posted to for the product
    /// list, the second for the receipt in purchaseRunner.
    /// </summary>
    public string _getProductsListUrl = null;
	public string _purchaseProductUrl = null;

	/// <summary>
	/// Key handed to the plugin for the Google store in getProductsRunner's init options.
	/// </summary>
	private string _androidPublicKey = "YOUR_GOOGLE_PLAY_PUBLIC_KEY";
	private string _iOSAppSecret = "YOUR_IOS_APP_SECRET";

	public Color _defaultColor;
	public Color _recommendedColor;

	public GameObject _spinner;
	/// <summary>
	/// Fades the subscription buttons in and out; onButtonClicked also reads its enabled flag as
	/// "fade still running" to drop repeated taps.
	/// </summary>
	public TweenAlpha _buttonsTween = null;

	public TweenAlpha _errorTween = null;
	public UILabel _errorText = null;

    public TweenAlpha _noProductsTween = null;
    public UILabel _noProductsText = null;

	public TweenAlpha _processingTween = null;
	public UILabel _processingText = null;

	public UILabel _purchaseCompleteText;
	public UILabel _purchaseHeadingText;
	public UILabel _menuButton;
	public UILabel _paymentPolicy;
	public UIWidget[] _shortUpsellWidgets;
	public UIWidget[] _longUpsellWidgets;
	public UIWidget[] _fadeWhenPurchased;
	public UILabel[] _saleLabels;
	public PanelButton _backButton;
	/// <summary>
	/// Alpha tween on the unlock button: value 1 is fully visible and 0 hidden, and Start ties the
	/// button's collider to the tween ending at 1.
	/// </summary>
	public TweenAlpha _unlockButton;

	/// <summary>
	/// Filled in Start and sorted by GameObject name, so the slot index follows name order;
	/// queryInventorySucceededEvent fills slots from index 0 upward in price order.
	/// </summary>
	private SubscriptionButton[] _subscriptionButtons = null;
	public UIGrid _buttonsGrid = null;
	/// <summary>
	/// Button whose purchase is in progress; set on the first tap, cleared by showError,
	/// showNoProductsError and Hide, and possibly null while a restore runs.
	/// </summary>
	private SubscriptionButton _buttonClicked = null;

	public UIScrollView _scrollView = null;
	private UIGrid _pagesGrid = null;

	private UICenterOnChild _scrollViewCenterer = null;
	private Transform _buttonsPanel = null;

	/// <summary>
	/// Receipt-posting coroutine; set by purchaseSucceededEvent and cleared by purchaseRunner when
	/// the server answers, and onRestoreButtonClicked does nothing while it is set.
	/// </summary>
	private Coroutine _purchaseRunner = null;

	/// <summary>
	/// Only used in analytics event names; showUpsell sets it to 1.
	/// </summary>
	private int _upsellPage = 0;
	/// <summary>
	/// Number of filled button slots; 0 means products still have to be fetched, which showUpsell
	/// checks before starting getProductsRunner.
	/// </summary>
	private int _activeProducts = 0;
	/// <summary>
	/// Set once OpenIAB.init has been called, so OnDisable only unbinds a service that was
	/// initialized.
	/// </summary>
	private bool _pluginInitialized = false;

	/// <summary>
	/// Makes the "Enter_Purchase_Page" event fire once per showUpsell, whether the user reaches the
	/// purchase page with the subscribe button or by scrolling to the last page.
	/// </summary>
	private bool _purchaseScreenSeen = false;

	public TweenAlpha _restoreDialogTween = null;
	public UILabel _restoreDialogMessage = null;
	public GameObject _restoreDialogSpinner = null;
	public UILabel _restoreDialogSpinnerMessage = null;
	public GameObject _saleBanner = null;
	/// <summary>
	/// True from onRestoreButtonClicked until onRestoreDialogDismissed; the result handlers check
	/// it to report into the restore dialog instead of the main page.
	/// </summary>
	private bool _restoreDialogOpen = false;

	/// <summary>
	/// Last receipt found during a restore and how many were found; restoreSucceededEvent only ever
	/// submits the stored one.
	/// </summary>
	private string _restoredReceipt = string.Empty;
	private int _restoredReceiptCount = 0;

    public Panel _freeContinuePanel = null;
	public Panel _contentPanel = null;
	public MenuTitle _contentTitle;
	public GameObject _background;
    private Panel _panel = null;
    private PanelManager _panelManager = null;
	private UIEventTrigger _restoreTrigger = null;
	private const bool useTrial = false;
	public bool _spoofSubscriptions = false;

	/// <summary>
	/// Subscribes to the plugin's static events. OnDisable removes the same handlers, because a
	/// static event would otherwise keep calling this component after it is disabled.
	/// </summary>
	void OnEnable()
	{
		OpenIABEventManager.billingSupportedEvent 				+= billingSupportedEvent;
		OpenIABEventManager.billingNotSupportedEvent 			+= billingNotSupportedEvent;
		OpenIABEventManager.queryInventorySucceededEvent 		+= queryInventorySucceededEvent;
		OpenIABEventManager.queryInventoryFailedEvent 			+= queryInventoryFailedEvent;
		OpenIABEventManager.purchaseSucceededEvent 				+= purchaseSucceededEvent;
		OpenIABEventManager.purchaseFailedEvent 				+= purchaseFailedEvent;
		OpenIABEventManager.consumePurchaseSucceededEvent 		+= consumePurchaseSucceededEvent;
		OpenIABEventManager.consumePurchaseFailedEvent 			+= consumePurchaseFailedEvent;

		OpenIABEventManager.restoreFailedEvent 					+= restoreFailedEvent;
		OpenIABEventManager.restoreSucceededEvent				+= restoreSucceededEvent;
		OpenIABEventManager.transactionRestoredEvent			+= transactionRestoredEvent;
	}

	void OnDisable()
	{
		OpenIABEventManager.billingSupportedEvent               -= billingSupportedEvent;
		OpenIABEventManager.billingNotSupportedEvent            -= billingNotSupportedEvent;
		OpenIABEventManager.queryInventorySucceededEvent        -= queryInventorySucceededEvent;
		OpenIABEventManager.queryInventoryFailedEvent           -= queryInventoryFailedEvent;
		OpenIABEventManager.purchaseSucceededEvent              -= purchaseSucceededEvent;
		OpenIABEventManager.purchaseFailedEvent                 -= purchaseFailedEvent;
		OpenIABEventManager.consumePurchaseSucceededEvent       -= consumePurchaseSucceededEvent;
		OpenIABEventManager.consumePurchaseFailedEvent          -= consumePurchaseFailedEvent;

		OpenIABEventManager.restoreFailedEvent                  -= restoreFailedEvent;
		OpenIABEventManager.restoreSucceededEvent				-= restoreSucceededEvent;
		OpenIABEventManager.transactionRestoredEvent			-= transactionRestoredEvent;

		if (_pluginInitialized)
		{
			OpenIAB.unbindService();
		}
	}

	/// <summary>
	/// Fades the unlock button from fully visible to hidden, then scrolls to the page that holds
	/// the button grid. The purchase-page event is logged here only if scrolling there by hand
	/// hasn't logged it already.
	/// </summary>
	public void OnSubscribeButton()
	{
		if (_unlockButton)
		{
			_unlockButton.to = 0.0f;
			_unlockButton.from = 1.0f;
			_unlockButton.ResetToBeginning();
			_unlockButton.PlayForward();
		}

		_scrollViewCenterer.CenterOn(_buttonsPanel);
		
		Analytics.LogEvent("UI Navigate_" + UserDataManager.instance.accountTypeString + " Subscription Upsell_Clicked_" + _upsellPage);
		if (_purchaseScreenSeen == false)
		{
			Analytics.LogEvent("UI Navigate_" + UserDataManager.instance.accountTypeString + " Enter_Purchase_Page");
			_purchaseScreenSeen = true;
		}
	}

	/// <summary>
	/// Caches scene references and prepares the restore dialog. The restore trigger's click list is
	/// emptied so that the one-shot dismiss delegates added later by the result handlers are its
	/// only actions.
	/// </summary>
	private void Start()
	{
		_panel = GetComponentInChildren<Panel>();
		_panelManager = FindObjectOfType<PanelManager>();
		_scrollView.horizontalScrollBar.onChange.Add(new EventDelegate(onScrollBarChanged));

		_scrollViewCenterer = _scrollView.GetComponent<UICenterOnChild>();

		_purchaseCompleteText.enabled = false;
		_buttonsPanel = _buttonsGrid.transform.parent;

		// String CompareTo orders names character by character, so slots named "Button1",
		// "Button2" and "Button10" end up in the order Button1, Button10, Button2.
		_subscriptionButtons = _buttonsGrid.GetComponentsInChildren<SubscriptionButton>();
		Array.Sort(_subscriptionButtons, delegate(SubscriptionButton left, SubscriptionButton right) {
			return left.name.CompareTo(right.name);
		});

		_pagesGrid = _scrollView.GetComponent<UIGrid>();

		if (_unlockButton)
		{
			// The collider turns on only when the tween finishes fully visible (value 1), so the
			// hidden button can't be tapped.
			_unlockButton.AddOnFinished(delegate() {
				_unlockButton.GetComponent<BoxCollider>().enabled = _unlockButton.value == 1.0f;
			});
		}
		_restoreTrigger = _restoreDialogTween.GetComponentInChildren<UIEventTrigger>();
		_restoreTrigger.onClick.Clear();
		// The dialog and the tap-to-continue background start hidden; the background is only shown
		// on the success screen.
		_restoreDialogTween.gameObject.SetActive(false);
		_background.gameObject.SetActive(false);
	}

	/// <summary>
	/// Resets the page to its first scroll page, then either re-enables buttons that are already
	/// filled or starts a fresh product fetch. It marks the user as in a transaction until Hide
	/// clears the flag. prevPanel only goes to analytics as the trigger.
	/// </summary>
	public void showUpsell(string prevPanel, bool shortVersion)
	{
		if (!_contentPanel.gameObject.activeSelf)
		{
			_contentPanel.gameObject.SetActive(true);
		}
		
		// Short and long variants only switch for this upsell panel setting. Long widgets show
		// when the long version is asked for or when there are no short widgets, so shortVersion
		// true with an empty short array still shows the long widgets.
		if (UserDataManager.instance.upsellPanel == "Subscription Panel")
		{
			foreach (UIWidget widget in _shortUpsellWidgets)
			{
				widget.gameObject.SetActive(shortVersion);
			}
			foreach(UIWidget widget in _longUpsellWidgets)
			{
				widget.gameObject.SetActive(!shortVersion || (_shortUpsellWidgets.Length == 0));
			}
		}

		_pagesGrid.Reposition();
		// One scroll bar step per page makes the value land exactly on 1 at the last page, which
		// onScrollBarChanged tests for; with 3 pages the values are 0, 0.5 and 1.
		_scrollView.horizontalScrollBar.numberOfSteps = _pagesGrid.GetChildList().Count;

		_scrollView.ResetPosition();
		_scrollViewCenterer.Recenter();

		_scrollView.horizontalScrollBar.value = 0.0f;
		_scrollView.horizontalScrollBar.ForceUpdate();
		// After its tween restarts, the unlock button is forced straight to fully visible.
		if (_unlockButton != null)
		{
			_unlockButton.ResetToBeginning();
			_unlockButton.PlayForward();
			_unlockButton.value = 1.0f;
		}

		_errorTween.ResetToBeginning();

		_noProductsTween.ResetToBeginning();
		
        _processingTween.ResetToBeginning();
		_purchaseCompleteText.enabled = false;
		
		Adjust.trackEvent(AdjustEventManager.Create("Launch_Upsell"));

        Analytics.LogTimedEvent("UI Navigate_Trial Subscription PageOpen");

        var prevPanelParams = new Dictionary<string, string> { { "Trigger", prevPanel } };
        Analytics.LogEventWithParameters("UI Navigate_" + UserDataManager.instance.accountTypeString + " Subscription Upsell_Enter", prevPanelParams);

        _errorText.text = string.Empty;
		_upsellPage = 1;

		// Once buttons are filled, they are only re-enabled and the store is not queried again.
		if (_activeProducts == 0)
		{
            StartCoroutine(getProductsRunner());
        }
		else
		{
			foreach (SubscriptionButton subscription in _subscriptionButtons)
			{
				subscription.collider.enabled = true;
			}
			_panel.EnableInput();
		}

		UserDataManager.instance.inTransaction = true;
		_purchaseScreenSeen = false;

		FindObjectOfType<PanelManager>().TransitionToPanel(_contentPanel);
	}

    /// <summary>
    /// Ends the transaction state that showUpsell set and forgets the clicked button, so the next
    /// tap starts fresh.
    /// </summary>
    public void Hide()
    {
		Analytics.LogEvent("UI Navigate_" + UserDataManager.instance.accountTypeString + " Subscription Upsell_Exit");
		_buttonClicked = null;
        UserDataManager.instance.inTransaction = false;
    }

    public void onFadeFinished()
    {
    }

	/// <summary>
	/// Hides the unlock button when the scroll bar reaches the last page and shows it again when it
	/// leaves. Each tween only starts when the button sits at the opposite end (1 or 0), so
	/// scrolling within the middle pages replays nothing.
	/// </summary>
	public void onScrollBarChanged()
	{
		if (_unlockButton != null)
		{
			if (_scrollView.horizontalScrollBar.value == 1.0f && _unlockButton.value == 1.0f)
			{
				_unlockButton.PlayReverse();
				if (_purchaseScreenSeen == false)
				{
					Analytics.LogEvent("UI Navigate_" + UserDataManager.instance.accountTypeString + " Enter_Purchase_Page");
					_purchaseScreenSeen = true;
				}
			}
			else if (_scrollView.horizontalScrollBar.value != 1.0f && _unlockButton.value == 0.0f)
			{
				_unlockButton.PlayForward();
			}
		}
	}

	/// <summary>
	/// Starts a store purchase for the tapped button. The first tap stores the button. A later tap
	/// while the button fade is still running is ignored, and a later tap after the fade has
	/// finished buys the stored button again, not obj. Navigation, heading and payment policy stay
	/// hidden and scrolling stays locked until purchaseFailedEvent or purchaseRunner restores them.
	/// </summary>
	public void onButtonClicked(GameObject obj)
	{
        if (_buttonClicked == null)
        {
			_errorText.text = string.Empty;
			_errorTween.ResetToBeginning();
			_buttonClicked = obj.GetComponent<SubscriptionButton>();
		}
		else if (_buttonsTween.enabled == true)
		{
			return;
		}

		_buttonsTween.PlayReverse();

        if (_backButton != null)
        {
            _backButton.gameObject.SetActive(false);
        }
		if (_menuButton != null)
		{
			_menuButton.gameObject.SetActive(false);
		}

        if (_purchaseHeadingText != null)
        {
            _purchaseHeadingText.gameObject.SetActive(false);
        }
		_paymentPolicy.gameObject.SetActive(false);

        _scrollView.enabled = false;

		_processingText.text = Localization.Get("MainMenu_Subscription_ProcessingGeneric");
		_processingTween.PlayForward();
        _spinner.gameObject.SetActive(true);

		// One-time products go through purchaseProduct and all others through
		// purchaseSubscription; queryInventorySucceededEvent sets the flag.
		if (_buttonClicked.oneTimeUse == true)
		{
			OpenIAB.purchaseProduct(_buttonClicked.productId, string.Empty);
		}
		else
		{
			OpenIAB.purchaseSubscription(_buttonClicked.productId, string.Empty);
		}

        // Score is the price in hundredths, so a price of 4.5 becomes "450".
        var analyticsParams = new Dictionary<string, string> {
            { "Score", (_buttonClicked.price * 100f).ToString() },
            { "Product", _buttonClicked._description.text },
            { "Product ID", _buttonClicked.productId },
            { "Currency", _buttonClicked.currency }
        };
        Analytics.LogEventWithParameters("Purchase Button_Clicked", analyticsParams);
    }

	/// <summary>
	/// Opens the restore dialog under dialogParent and runs the product fetch again, so that the
	/// inventory query reports past purchases. Nothing else happens while a receipt post is running
	/// or the dialog is already open, though the dialog is still reparented. Both branches start
	/// the same fetch; they differ only in the spinner text.
	/// </summary>
	public void onRestoreButtonClicked(Transform dialogParent)
	{
		_restoreDialogTween.gameObject.transform.parent = dialogParent;
        if ((_purchaseRunner == null) && (_restoreDialogOpen == false))
		{
			// Clears receipts from an earlier restore so that only this run's purchases count.
			_restoredReceipt = string.Empty;
			_restoredReceiptCount = 0;
			
			_restoreDialogOpen = true;

			_restoreDialogMessage.text = string.Empty;
			_restoreDialogSpinner.gameObject.SetActive(true);
			_restoreDialogTween.gameObject.SetActive(true);
			_restoreDialogTween.PlayForward();

			if (!_pluginInitialized)
			{
				_restoreDialogSpinnerMessage.text = Localization.Get("MainMenu_Subscription_ProcessingGeneric");
				StartCoroutine(getProductsRunner());
			}
			else
			{
				_restoreDialogSpinnerMessage.text = Localization.Get("MainMenu_Subscription_ProcessingRestore");
				StartCoroutine(getProductsRunner());
			}
		}
	}

	/// <summary>
	/// Marks the dialog closed at once and re-enables the account panel's subscription buttons. The
	/// dialog object is deactivated only when its tween next finishes, and oneShot removes that
	/// delegate after one call so later fades are unaffected.
	/// </summary>
	public void onRestoreDialogDismissed()
	{
		_restoreDialogOpen = false;
		FindObjectOfType<AccountPanel>().enableSubscriptionButtons();
        var dismissAfterTween = new EventDelegate(() => {
            _restoreDialogTween.gameObject.SetActive(false);
        });
        dismissAfterTween.oneShot = true;
        _restoreDialogTween.AddOnFinished(dismissAfterTween);
	}

    /// <summary>
    /// Reports an error in one of two places. In the restore dialog a tap on the trigger dismisses
    /// it. On the main page the buttons and input are re-enabled and the clicked button is
    /// forgotten, so another product can be chosen.
    /// </summary>
    private void showError(string text)
    {
		if (_restoreDialogOpen)
		{
			_restoreDialogSpinner.gameObject.SetActive(false);
			_restoreDialogMessage.text = text;
			var dismiss = new EventDelegate(() => {
				onRestoreDialogDismissed();
				_restoreDialogTween.PlayReverse();
			});
			dismiss.oneShot = true;
            _restoreTrigger.onClick.Add(dismiss);
		}
		else
		{
			_spinner.gameObject.SetActive(false);

			_errorText.text = text;
			_errorTween.ResetToBeginning();
			_errorTween.PlayForward();

			foreach (SubscriptionButton subscription in _subscriptionButtons)
			{
				subscription.collider.enabled = true;
			}

			_panel.EnableInput();

			_buttonsTween.ResetToBeginning();
			_buttonsTween.PlayForward();

			_buttonClicked = null;
		}
    }

    /// <summary>
    /// Works like showError, but on the main page it hides the processing text and deactivates
    /// every subscription button, leaving only the no-products message; _activeProducts keeps its
    /// value.
    /// </summary>
    private void showNoProductsError(string text)
    {
		if (_restoreDialogOpen)
		{
			_restoreDialogSpinner.gameObject.SetActive(false);
			_restoreDialogMessage.text = text;
			var dismiss = new EventDelegate(() => {
				onRestoreDialogDismissed();
				_restoreDialogTween.PlayReverse();
			});
			dismiss.oneShot = true;
            _restoreTrigger.onClick.Add(dismiss);
		}
		else
		{
            _processingTween.ResetToBeginning();
			_processingTween.enabled = false;

			_spinner.gameObject.SetActive(false);

			_noProductsText.text = text;
			_noProductsTween.PlayForward();

			foreach (SubscriptionButton subscription in _subscriptionButtons)
			{
				subscription.gameObject.SetActive(false);
			}

			_buttonClicked = null;
		}
    }

    /// <summary>
    /// Runs when init succeeds. It queries the inventory for every non-empty store sku, and the
    /// result arrives in queryInventorySucceededEvent or queryInventoryFailedEvent. In the restore
    /// dialog a dismiss delegate is registered at this point, so the user can close the dialog
    /// while the query runs.
    /// </summary>
    private void billingSupportedEvent()
    {
		if (_restoreDialogOpen)
		{
			_restoreDialogSpinnerMessage.text = Localization.Get("MainMenu_Subscription_ProcessingRestore");
			var dismiss = new EventDelegate(() => {
				onRestoreDialogDismissed();
				_restoreDialogTween.PlayReverse();
			});
			dismiss.oneShot = true;
        	_restoreTrigger.onClick.Add(dismiss);
		}
		else
		{
			_processingText.text = Localization.Get("MainMenu_Subscription_ProcessingInventory");
		}

        var skus = new List<string>();
        foreach (StoreProduct product in UserDataManager.instance.storeProducts)
        {
			if (!string.IsNullOrEmpty(product.sku))
			{
				skus.Add(product.sku);
			}
        }
		OpenIAB.queryInventory(skus.ToArray());
    }

    /// <summary>
    /// Runs when the store can't bill; shows the no-products message and logs the plugin's error
    /// text.
    /// </summary>
    private void billingNotSupportedEvent(string error)
    {
        showNoProductsError(Localization.Get("MainMenu_Subscription_Error_BillingNotSupported"));
        var analyticsParams = new Dictionary<string, string> {
            { "Reason", "billingNotSupportEvent" },
            { "Error", error }
        };
        Analytics.LogEventWithParameters("Purchase Failed", analyticsParams);
    }

    /// <summary>
    /// Handles the inventory in two modes. With the restore dialog open, it reports a restore
    /// failure if no purchases are owned. If qualifying purchases exist, it hands off to
    /// restoreSucceededEvent. If purchases exist but none qualify, it falls through to the normal
    /// mode, which fills the button slots from the available products.
    /// </summary>
    private void queryInventorySucceededEvent(Inventory inventory)
    {
        if (inventory == null)
        {
            showNoProductsError(Localization.Get("MainMenu_Subscription_NoProducts"));
            return;
        }

		var purchases = inventory.GetAllPurchases();

        var products = new List<SkuDetails>(inventory.GetAllAvailableSkus());

		if ((products == null) || (products.Count == 0))
        {
            showNoProductsError(Localization.Get("MainMenu_Subscription_NoProducts"));
            return;
        }

        // Sorts the highest price first. Both PriceValues are compared as numbers when present,
        // otherwise both formatted Prices are parsed with currency style, otherwise the ToString
        // texts are compared. For PriceValues "9.99" and "4.99" the second is compared against the
        // first, so 9.99 comes first.
        products.Sort(delegate(SkuDetails first, SkuDetails second)
        {
            if ((string.IsNullOrEmpty(first.PriceValue) == false) && (string.IsNullOrEmpty(second.PriceValue) == false))
            {
                return float.Parse(second.PriceValue).CompareTo(float.Parse(first.PriceValue));
            }
            else if ((string.IsNullOrEmpty(first.Price) == false) && (string.IsNullOrEmpty(second.Price) == false))
            {
				return float.Parse(second.Price, System.Globalization.NumberStyles.Currency).CompareTo(float.Parse(first.Price, System.Globalization.NumberStyles.Currency));
            }
            else
            {
                return first.ToString().CompareTo(second.ToString());
            }
        });

		if (_restoreDialogOpen == true)
		{
			if (purchases.Count > 0)
			{
				foreach (Purchase purchase in purchases)
				{
                    StoreProduct matchingProduct = null;
					foreach (StoreProduct storeProduct in UserDataManager.instance.storeProducts)
					{
						if (storeProduct.id == purchase.Sku)
						{
							matchingProduct = storeProduct;
							break;
						}
					}
					if (matchingProduct == null)
					{
						continue;
					}
					// A purchase only counts if its Sku matches a known store product id and it
					// carries OriginalJson; Google purchases with PurchaseState 1 are not counted.
					if (!string.IsNullOrEmpty(purchase.OriginalJson))
					{							
                        if (purchase.AppstoreName == OpenIAB_Android.STORE_GOOGLE && purchase.PurchaseState == 1) 
                            continue; 

						// Each qualifying purchase overwrites the stored receipt, so with two
						// owned products only the later one in the list is submitted, while the
						// count shows 2.
						_restoredReceipt = purchase.Serialize();
						_restoredReceiptCount++;
					}
				}

				if (_restoredReceiptCount > 0)
				{
					restoreSucceededEvent();
					return;
				}
			}
			else
			{
				showError(Localization.Get("MainMenu_Subscription_Error_RestoreFailed"));
				return;
			}
		}

		// Slots are filled from index 0. Products with no matching store product are skipped, and
		// filling stops once every slot is used.
		_activeProducts = 0;
		foreach (SkuDetails product in products)
		{
			StoreProduct match = null;
			foreach (StoreProduct storeProduct in UserDataManager.instance.storeProducts)
			{
				if (storeProduct.id == product.Sku)
				{
					match = storeProduct;
					break;
				}
			}

            if (match == null)
                continue;
			
			if ((_activeProducts >= _subscriptionButtons.Length) || (match == null))
			{
				break;
			}

			// With a single slot only a "1 month" product may fill it, so inventory with a yearly
			// and a monthly product shows the monthly one even though the yearly one sorts first.
			if ((_subscriptionButtons.Length == 1) && (match.duration != "1 month"))
			{
				continue;
			}

            _subscriptionButtons[_activeProducts].gameObject.SetActive(true);
            _subscriptionButtons[_activeProducts].productId = product.Sku;
            _subscriptionButtons[_activeProducts].currency = product.CurrencyCode;
			// The price prefers the numeric PriceValue and parses the display string with currency
			// style only when PriceValue is empty; if both are empty, the slot keeps its previous
			// price.
			if (string.IsNullOrEmpty(product.PriceValue) && !string.IsNullOrEmpty(product.Price))
			{
				_subscriptionButtons[_activeProducts].price = float.Parse(product.Price, System.Globalization.NumberStyles.Currency);
			}
			else if (!string.IsNullOrEmpty(product.PriceValue))
			{
				_subscriptionButtons[_activeProducts].price = float.Parse(product.PriceValue);
			}

            // Localization text supplied by the server for this product is merged into
            // Localization, so keys such as the description key used below can arrive with the
            // product.
            if (!string.IsNullOrEmpty(match.strings))
            {
                Localization.LoadCSV(System.Text.Encoding.UTF8.GetBytes(match.strings), true);
            }


            var analyticsParams = new Dictionary<string, string> {
                { "Score", ( _subscriptionButtons[ _activeProducts ].price * 100f ).ToString() },
                { "Product", product.Description },
                { "Product SKU", product.Sku },
                { "Currency", product.CurrencyCode },
                { "Recommended", match.recommended ? "1" : "0" }
            };
            Analytics.LogEventWithParameters("Purchase Button_Shown", analyticsParams);


            // On iPhone and on Amazon builds, the label and the one-time flag come from the server
            // product list; on other platforms they come from the store's description and its
            // "inapp" type.
            if (Application.platform == RuntimePlatform.IPhonePlayer || UserDataManager.isAmazonBuild)
			{
				_subscriptionButtons[_activeProducts]._description.text = Localization.Get(match.sku);
				_subscriptionButtons[_activeProducts].oneTimeUse = match.oneTime;
			}
			else
			{
            	_subscriptionButtons[_activeProducts]._description.text = product.Description;
				_subscriptionButtons[_activeProducts].oneTimeUse = (product.Type == "inapp");				
			}
			
			_subscriptionButtons[_activeProducts].recommended = match.recommended;

			// For a yearly product the price is divided by 12 and written into the store's
			// formatted price. With Price "$59.99" and PriceValue "59.99": 59.99/12 = 4.999,
			// formatted as "5.00", which gives "$5.00" for the per-month label while the discount
			// label keeps "$59.99". If the replaced text doesn't occur in Price, Price stays
			// unchanged.
			if (match.duration == "1 year")
			{
                var perMonth = _subscriptionButtons[_activeProducts].price / 12.0f;
                var priceString = product.Price;
                var result = priceString.Replace((!string.IsNullOrEmpty(product.PriceValue)) ? product.PriceValue : _subscriptionButtons[_activeProducts].price.ToString(), perMonth.ToString("N2"));
                _subscriptionButtons[_activeProducts]._periodicPrice.text = string.Format(Localization.Get("MainMenu_Subscription_YearlyPricePerMonth"), result);
                _subscriptionButtons[_activeProducts]._discountPrice.text = product.Price;
	        }
	        // A monthly product works the same way but divides by 30, so 9.99 gives 0.333,
	        // formatted as "0.33", shown through the per-day string.
	        if (match.duration == "1 month")
	        {
                var perMonth = _subscriptionButtons[_activeProducts].price / 30.0f;
                var priceString = product.Price;
                var result = priceString.Replace((!string.IsNullOrEmpty(product.PriceValue)) ? product.PriceValue : _subscriptionButtons[_activeProducts].price.ToString(), perMonth.ToString("N2"));
                _subscriptionButtons[_activeProducts]._periodicPrice.text = string.Format(Localization.Get("MainMenu_Subscription_MonthlyPricePerDay"), result);
                _subscriptionButtons[_activeProducts]._discountPrice.text = product.Price;
            }
            // The plain price label is hidden for every currency other than USD.
            if (product.CurrencyCode != "USD")
            {
                _subscriptionButtons[_activeProducts]._price.gameObject.SetActive(false);
            }
			_activeProducts++;
        }

		// Unused slots are deactivated, so the grid repositions only filled buttons.
		for (int i = _activeProducts; i < _subscriptionButtons.Length; i++)
		{
			_subscriptionButtons[i].gameObject.SetActive(false);
		}

        _buttonsGrid.Reposition();
        
        _spinner.gameObject.SetActive(false);

        if ((products.Count == 0) || (_activeProducts == 0))
        {
			showNoProductsError(Localization.Get("MainMenu_Subscription_NoProducts"));
		}
        else
        {
            _processingTween.ResetToBeginning();
			_processingTween.enabled = false;

			_buttonsTween.PlayForward();
		}

		// Sale labels are hidden whenever the no-sale banner key resolves to text that isn't
		// empty.
		if (Localization.Get("MainMenu_Subscription_BannerText_NoSale") != string.Empty)
		{
			foreach (UILabel label in _saleLabels)
			{
				label.gameObject.SetActive(false);
			}
		}
    }

    /// <summary>
    /// An inventory failure ends at the no-products message and is logged as a failed purchase.
    /// </summary>
    private void queryInventoryFailedEvent(string error)
    {
        showNoProductsError(Localization.Get("MainMenu_Subscription_Error_InventoryFailed"));
        var analyticsParams = new Dictionary<string, string> {
            { "Reason", "queryInventoryFailedEvent" },
            { "Error", error }
        };
        Analytics.LogEventWithParameters("Purchase Failed", analyticsParams);
    }

	/// <summary>
	/// Restore failure from the plugin, shown through showError, which reports in the dialog while
	/// it is open.
	/// </summary>
	private void restoreFailedEvent(string result)
	{
		showError(Localization.Get("MainMenu_Subscription_Error_RestoreFailed"));
		return;
	}

	/// <summary>
	/// Called either by the plugin or directly by queryInventorySucceededEvent once receipts have
	/// been gathered. It rebuilds a Purchase from the stored receipt and passes it to
	/// purchaseSucceededEvent, so a restore goes to the server the same way a new purchase does.
	/// With no stored receipt, the user is told there is nothing to restore.
	/// </summary>
	private void restoreSucceededEvent()
	{
		// consume our receipt and see our final result
		if (!string.IsNullOrEmpty(_restoredReceipt))
		{
			var purchase = new OnePF.Purchase(_restoredReceipt);
			_restoreDialogSpinnerMessage.text = Localization.Get("MainMenu_Subscription_ProcessingReceipt");
			purchaseSucceededEvent(purchase);
		}
		else
		{
			showError(Localization.Get("MainMenu_Subscription_Error_NothingToRestore"));
		}
    }

	/// <summary>
	/// Records a receipt the plugin reports during a restore; empty results are ignored, and each
	/// new one replaces the one stored before.
	/// </summary>
	private void transactionRestoredEvent(string result)
	{
		if (string.IsNullOrEmpty(result))
		{
			return;
		}

		_restoredReceipt = result;
		_restoredReceiptCount++;
	}

    /// <summary>
    /// Starts the receipt post when none is running, and also starts one when the purchase's Sku
    /// matches the clicked button's product id. During a restore _buttonClicked may be null, in
    /// which case purchaseRunner gets no product and skips the product analytics.
    /// </summary>
    private void purchaseSucceededEvent(Purchase purchase)
    {
        if ((_purchaseRunner == null) ||
			((_buttonClicked != null) && (_buttonClicked.productId == purchase.Sku)))
		{
            _purchaseRunner = StartCoroutine(purchaseRunner(_buttonClicked, purchase));
        }
    }

    /// <summary>
    /// Undoes what onButtonClicked hid and picks the error text by code: a localized "Error_" key
    /// first, then a "Result_" key, then the generic message. Code 6, for example, tries
    /// MainMenu_Subscription_Error_6, then MainMenu_Subscription_Result_6.
    /// </summary>
    private void purchaseFailedEvent(int errorCode, string errorMessage)
    {
        _scrollView.enabled = true;
        _buttonsTween.PlayForward();

        _spinner.gameObject.SetActive(false);

        _processingTween.ResetToBeginning();

        // restore our buttons
        if (_backButton != null)
        {
            _backButton.gameObject.SetActive(true);
        }
		if (_menuButton != null)
		{
			_menuButton.gameObject.SetActive(true);
		}

		if (_purchaseHeadingText != null)
        {
            _purchaseHeadingText.gameObject.SetActive(true);
        }

		_paymentPolicy.gameObject.SetActive(true);
        if (Localization.Exists("MainMenu_Subscription_Error_" + errorCode))
        {
            showError(Localization.Get("MainMenu_Subscription_Error_" + errorCode));
        }
        else if (Localization.Exists("MainMenu_Subscription_Result_" + errorCode))
        {
            showError(Localization.Get("MainMenu_Subscription_Result_" + errorCode));
        }
        else
        {
            showError(Localization.Get("MainMenu_Subscription_Error_Other"));
        }

        var analyticsParams = new Dictionary<string, string> {
            { "Reason", "purchaseFailedEvent" },
            { "Message", errorMessage },
            { "ErrorCode", errorCode.ToString() }
        };
        Analytics.LogEventWithParameters("Purchase Failed", analyticsParams);

		_panel.EnableInput();
	}

    /// <summary>
    /// Posts the receipt of a consumed purchase; this coroutine is not stored in _purchaseRunner,
    /// so the check in purchaseSucceededEvent does not see it.
    /// </summary>
    private void consumePurchaseSucceededEvent(Purchase purchase)
    {
		StartCoroutine(purchaseRunner(_buttonClicked, purchase));
	}

    private void consumePurchaseFailedEvent(string error)
    {
        showError(Localization.Get("MainMenu_Subscription_Error_ConsumeFailed\n" + error));
        var analyticsParams = new Dictionary<string, string> {
            { "Reason", "consumePurchaseFailedEvent" },
            { "Message", error }
        };
        Analytics.LogEventWithParameters("Purchase Failed", analyticsParams);
    }

	/// <summary>
	/// Shows every button slot without store data and fades the buttons in.
	/// </summary>
	void SpoofSubscription()
	{
		foreach (SubscriptionButton subscription in _subscriptionButtons)
		{
			subscription.gameObject.SetActive(true);
		}

		_buttonsTween.ResetToBeginning();
		_buttonsTween.PlayForward();
		_spinner.gameObject.SetActive(false);
	}

	/// <summary>
	/// Plays a purchase outcome without the store or the server. A button described as "Yearly"
	/// gets the generic error with the buttons shown again; any other button gets the same success
	/// screen purchaseRunner shows for a subscriber. _buttonClicked must be set.
	/// </summary>
	void SpoofPurchase()
	{
		_purchaseRunner = null;

		if (_buttonClicked._description.text == "Yearly")
		{
			showError(Localization.Get("MainMenu_Subscription_Error_Other"));
			SpoofSubscription();
		}
		else
		{
			_spinner.gameObject.SetActive(false);

			if (_backButton != null)
			{
				_backButton.gameObject.SetActive(false);
			}
			if (_menuButton != null)
			{
				_menuButton.gameObject.SetActive(false);
			}

			_paymentPolicy.gameObject.SetActive(false);

			if (_purchaseHeadingText != null)
			{
				_purchaseHeadingText.gameObject.SetActive(false);
			}

			if (_menuButton != null)
			{
				_menuButton.gameObject.SetActive(false);
			}
			_paymentPolicy.gameObject.SetActive(false);
			_scrollView.enabled = false;

			if (_restoreDialogOpen)
			{
				_restoreDialogSpinnerMessage.text = Localization.Get("MainMenu_Subscription_ProcessingSuccess");
				var dismiss = new EventDelegate(() => {
					onRestoreDialogDismissed();
					_restoreDialogTween.PlayReverse();
					onSubscriptionConfirmed();
				});
				dismiss.oneShot = true;
				_restoreTrigger.onClick.Add(dismiss);
			}
			else
			{
				_processingText.text = string.Empty;
				_purchaseCompleteText.enabled = true;

                if (_saleBanner)
                {
                    var saleBannerTween = _saleBanner.GetComponent<TweenAlpha>();
                    saleBannerTween.ResetToBeginning();
                    saleBannerTween.AddOnFinished(() => {
                        _saleBanner.SetActive(false);
                        saleBannerTween.onFinished.Clear();
                    });
                    saleBannerTween.PlayForward();
                }

                foreach (UIWidget widget in _fadeWhenPurchased)
				{
					if (widget == null || widget.gameObject.activeSelf == false)
					{
						continue;
					}

					TweenAlpha alphaTween = widget.GetComponent<TweenAlpha>();
					if (alphaTween != null && alphaTween.value == 1.0f)
					{
						alphaTween.PlayReverse();
					}
					else
					{
						widget.gameObject.SetActive(false);
					}
				}
				_scrollView.horizontalScrollBar.gameObject.SetActive(false);
				_processingTween.PlayForward();

				// The background catches a tap anywhere and reloads through
				// onSubscriptionConfirmed; AddMissingComponent reuses an existing trigger if there
				// is one.
				_background.SetActive(true);
				_background.GetComponent<BoxCollider>().enabled = true;
				var trigger = NGUITools.AddMissingComponent<UIEventTrigger>(_background.gameObject);
				trigger.onClick.Add(new EventDelegate(onSubscriptionConfirmed));
			}
		}
	}

	/// <summary>
	/// Refreshes the server product list, maps each product to the current store and initializes
	/// OpenIAB; the plugin then answers through billingSupportedEvent or billingNotSupportedEvent.
	/// When offline or on a request error, it stops with the no-products message before touching
	/// the plugin.
	/// </summary>
	private IEnumerator getProductsRunner()
	{
		_buttonsTween.ResetToBeginning();
		_noProductsTween.ResetToBeginning();

		if (Application.internetReachability == NetworkReachability.NotReachable)
		{
            showNoProductsError(Localization.Get("NetworkError_Offline"));
			Analytics.LogEvent("Purchase Offline");
			yield break;
		}

		_processingText.text = Localization.Get("MainMenu_Subscription_ProcessingGeneric");
		_processingTween.PlayForward();

		foreach (SubscriptionButton button in _subscriptionButtons)
		{
			button.gameObject.SetActive(false);
		}

		_spinner.gameObject.SetActive(true);
		
		var downloader = new WWW(UserDataManager.sessionURL(_getProductsListUrl), UserDataManager.defaultFormData.data, UserDataManager.defaultFormHeadersWithCookies);

		yield return downloader;

		if (!string.IsNullOrEmpty(downloader.error))
		{
			showNoProductsError(Localization.Get("NetworkError_Generic"));
			yield break;
		}

		// A reply without a products array keeps the cached store products and only stops if none
		// are cached; an empty array also leaves the cache as it is.
		var blob = JSON.Parse(downloader.text);
		if ((blob == null) || (blob["products"] == null) || (blob["products"].AsArray == null))
		{
			if (UserDataManager.instance.storeProducts.Count == 0)
			{
				showNoProductsError(Localization.Get("MainMenu_Subscription_NoProducts"));
				yield break;
			}
		}
		else
		{
			var products = new List<StoreProduct>();
			foreach (JSONNode data in blob["products"].AsArray)
			{
				products.Add((StoreProduct)data);
			}
			if (products.Count > 0)
			{
				UserDataManager.instance.storeProducts.Clear();
				UserDataManager.instance.storeProducts.AddRange(products);
			}
		}

        _processingText.text = Localization.Get("MainMenu_Subscription_ProcessingCheckBilling");

		// Each product id is mapped to its store sku for the running store: the iOS store on
		// iPhone, the Amazon store on Amazon builds, otherwise Google.
		foreach (StoreProduct product in UserDataManager.instance.storeProducts)
		{
			OpenIAB.mapSku(product.id, Application.platform == RuntimePlatform.IPhonePlayer ? OpenIAB_iOS.STORE : UserDataManager.isAmazonBuild ? OpenIAB_Android.STORE_AMAZON : OpenIAB_Android.STORE_GOOGLE, product.sku);
		}

		
		// Inventory is not checked during init and receipts are not verified on the device;
		// instead, purchaseRunner posts the receipt to the server. The inventory timeout is 20 s
		// and store discovery's is 10 s.
		var options = new Options();
		options.checkInventoryTimeoutMs = 20000;
		options.discoveryTimeoutMs = 10000;
		options.checkInventory = false;
		options.verifyMode = OptionsVerifyMode.VERIFY_SKIP;
		options.availableStoreNames = new [] { OpenIAB_Android.STORE_GOOGLE, OpenIAB_Android.STORE_AMAZON };
		options.storeKeys = new Dictionary<string, string>{
			{ OpenIAB_Android.STORE_GOOGLE, _androidPublicKey },
		};
		options.storeSearchStrategy = SearchStrategy.BEST_FIT;
		OpenIAB.init(options);
		_pluginInitialized = true;
		OpenIAB.enableDebugLogging(true);
	}

	/// <summary>
	/// Posts the product id, raw receipt and store name to the purchase URL, then updates the
	/// unlock state from the reply. A network error or an "error" field restores the page and shows
	/// a message. Otherwise "lifetime" in subscribed_until sets the full unlock, and any other
	/// value stores the remaining time. The screen shown afterwards depends on isSubscriber.
	/// </summary>
	private IEnumerator purchaseRunner(SubscriptionButton product, Purchase receipt)
    {
        _errorTween.PlayReverse();
        _buttonsTween.PlayReverse();

		_processingText.text = Localization.Get("MainMenu_Subscription_ProcessingReceipt");

		// Waits one frame before building the form.
		yield return 0;

		var form = UserDataManager.defaultFormData;
        // The receipt's own sku is sent when it has one; otherwise the button's product id is
        // sent.
        form.AddField("product", (!string.IsNullOrEmpty(receipt.Sku) ? receipt.Sku : product.productId));
		if (!string.IsNullOrEmpty(receipt.OriginalJson))
		{
			form.AddField("receipt", receipt.OriginalJson);
		}
		else
        {
            form.AddField("receipt", receipt.ToString());
        }
		if (!string.IsNullOrEmpty(receipt.AppstoreName))
		{
			form.AddField("appstoreName", receipt.AppstoreName);
		}

        _spinner.gameObject.SetActive(true);

		if (!_restoreDialogOpen)
		{
			_buttonsTween.PlayReverse();
		}
		var downloader = new WWW(UserDataManager.sessionURL(_purchaseProductUrl), form.data, UserDataManager.defaultFormHeadersWithCookies);
		yield return downloader;

        // Cleared as soon as the reply arrives, so a new purchase or restore may start.
        _purchaseRunner = null;

		_restoreDialogSpinner.gameObject.SetActive(false);
        _spinner.gameObject.SetActive(false);
        _processingTween.ResetToBeginning();

        if (!string.IsNullOrEmpty(downloader.error))
        {
            _scrollView.enabled = true;

            // restore our buttons
            if (_backButton != null)
            {
                _backButton.gameObject.SetActive(true);
            }
			if (_menuButton != null)
			{
				_menuButton.gameObject.SetActive(true);
			}
            _paymentPolicy.gameObject.SetActive(true);
            if (_purchaseHeadingText != null)
            {
                _purchaseHeadingText.gameObject.SetActive(true);
			}
			if (_backButton != null)
			{
				_backButton.GetComponent<PanelButton>().enabled = true;
			}

            _buttonsTween.PlayForward();
            showError(downloader.error);
            Analytics.LogEvent("Account " + UserDataManager.instance.loginTypeString + "_" + UserDataManager.instance.accountTypeString + " Subscribe Subscribe");
            yield break;
        }

        var root = JSON.Parse(downloader.text);
		// A body that can't be parsed, or one with an "error" key, counts as a failure. The error
		// value is used as a localization key, and a body that can't be parsed is shown as raw
		// text.
		if ((root == null) || (root["error"] != null))
        {
            _scrollView.enabled = true; 

            // restore our buttons
            if (_backButton != null)
            {
                _backButton.gameObject.SetActive(true);
            }
			if (_menuButton != null)
			{
				_menuButton.gameObject.SetActive(true);
			}
			_paymentPolicy.gameObject.SetActive(true);
            if (_purchaseHeadingText != null)
            {
                _purchaseHeadingText.gameObject.SetActive(true);
			}
			_buttonsTween.PlayForward();

			if (root != null && root["error"] != null)
			{
	            showError(Localization.Get(root["error"].Value));
			}
			else
			{
				showError(downloader.text);
			}
			yield break;
        }

        UserDataManager.instance.hasFullUnlock = root["subscribed_until"].Value == "lifetime";
        if (!UserDataManager.instance.hasFullUnlock)
        {
            int timeLeft = root["time_left_in_subscription"].AsInt;
            UserDataManager.instance.timeLeftInSubscription = timeLeft;
        }

        // product is null when the purchase came from a restore with no clicked button, so revenue
        // is only logged for button purchases; revenue is in hundredths, so a price of 5 logs 500.
        if (product != null)
        {
            var dict = new Dictionary<string, string>
            {
                { "Tier", product._description.text }
            };

			if (product.currency != null)
			{
				dict["currency"] = product.currency;
			}
            dict["Score"] = (product.price * 100f).ToString();
            dict["type"] = product._description.text;

            Analytics.LogEventWithParameters("Purchase " + product.productId, dict);

			dict["sku"] = product.productId;
			Analytics.LogEventWithParameters("Purchase Success", dict);

            Analytics.LogRevenueEvent( ( int )( product.price * 100 ), dict );
            Analytics.LogEvent("Account " + UserDataManager.instance.loginTypeString + "_" + UserDataManager.instance.accountTypeString + " Subscribe Subscribe_" + product._description.text);

            var eventCategory = AdjustEventManager.Create("Purchase");
            if (eventCategory != null)
            {
				eventCategory.setRevenue(product.price, product.currency);
                Adjust.trackEvent(eventCategory);
            }
            Adjust.trackEvent(AdjustEventManager.Create("Purchase_" + product._description.text));
        }

		// Success screen: navigation stays hidden. The restore dialog gets a dismiss action that
		// also reloads the scene; on the main page the completion text appears, purchase-only
		// widgets fade out, and the page waits for a tap on the background.
		if (UserDataManager.instance.isSubscriber)
		{
			if (_backButton != null)
	        {
	            _backButton.gameObject.SetActive(false);
	        }
			_paymentPolicy.gameObject.SetActive(false);
            if (_purchaseHeadingText != null)
            {
                _purchaseHeadingText.gameObject.SetActive(false);
            }

			if (_menuButton != null)
			{
				_menuButton.gameObject.SetActive(false);
			}
			_paymentPolicy.gameObject.SetActive(false);
			_scrollView.enabled = false;

			if (_restoreDialogOpen)
			{
				_restoreDialogSpinnerMessage.text = Localization.Get("MainMenu_Subscription_ProcessingSuccess");
				var dismiss = new EventDelegate(() => {
					onRestoreDialogDismissed();
					_restoreDialogTween.PlayReverse();
					onSubscriptionConfirmed();
				});
				dismiss.oneShot = true;
				_restoreTrigger.onClick.Add(dismiss);
			}
			else
			{
				_processingText.text = string.Empty;
				_purchaseCompleteText.enabled = true;

                if (_saleBanner)
                {
                    var saleBannerTween = _saleBanner.GetComponent<TweenAlpha>();
                    saleBannerTween.ResetToBeginning();
                    saleBannerTween.AddOnFinished(() => {
                        _saleBanner.SetActive(false);
                        saleBannerTween.onFinished.Clear();
                    });
                    saleBannerTween.PlayForward();
                }

                // Active widgets whose tween is fully visible fade out, inactive ones are skipped,
                // and active ones without such a tween are deactivated at once.
                foreach (UIWidget widget in _fadeWhenPurchased)
				{
					if (widget == null || widget.gameObject.activeSelf == false)
					{
						continue;
					}

					TweenAlpha alphaTween = widget.GetComponent<TweenAlpha>();
					if (alphaTween != null && alphaTween.value == 1.0f)
					{
						alphaTween.PlayReverse();
					}
					else
					{
						widget.gameObject.SetActive(false);
					}
				}
				_scrollView.horizontalScrollBar.gameObject.SetActive(false);
				_processingTween.PlayForward();

				_background.SetActive(true);
				_background.GetComponent<BoxCollider>().enabled = true;
				var trigger = NGUITools.AddMissingComponent<UIEventTrigger>(_background.gameObject);
				trigger.onClick.Add(new EventDelegate(onSubscriptionConfirmed));
			}
		}
		else
		{
			// The server accepted the request but the user is still not a subscriber: the page is
			// restored and an error shown, which in the dialog says there is nothing to restore.
			_scrollView.enabled = true;

			if (_buttonClicked != null)
			{
				// restore our buttons
				if (_backButton != null)
				{
					_backButton.gameObject.SetActive(true);
				}
				if (_menuButton != null)
				{
					_menuButton.gameObject.SetActive(true);
				}
				_paymentPolicy.gameObject.SetActive(true);
				if (_purchaseHeadingText != null)
				{
					_purchaseHeadingText.gameObject.SetActive(true);
				}
				if (_backButton != null)
				{
					_backButton.enabled = true;
				}
			}

			_buttonsTween.PlayForward();

			if (_restoreDialogOpen)
			{
				showError(Localization.Get("MainMenu_Subscription_Error_NothingToRestore"));
			}
			else
			{
				showError(Localization.Get("MainMenu_Subscription_Error_Other"));
			}
		}

        yield return 0;
    }

    /// <summary>
    /// Reloads the current scene through an OpenScene component, adding one to this object if it is
    /// missing.
    /// </summary>
    private void onSubscriptionConfirmed()
    {
        var load = NGUITools.AddMissingComponent<OpenScene>(base.gameObject);

		load._levelToLoad = Application.loadedLevelName;
		load.LoadLevel();
	}

    /// <summary>
    /// Closes the upsell. While results are being viewed, it refreshes the free-continue panel's
    /// next training games and moves there; otherwise it follows the pressed button's own
    /// transition.
    /// </summary>
    public void onUpsellDismiss( PanelButton button )
    {
		Hide();

		if (UserDataManager.instance.viewingResults)
        {
            _freeContinuePanel.gameObject.SetActive(true);
			var nextTrainingGames = _freeContinuePanel.GetComponent<NextTrainingDay>();
			if (nextTrainingGames != null)
			{
				nextTrainingGames.SetNextTrainingGames();
			}
            _panelManager.TransitionToPanel(_freeContinuePanel);
        }
        else
        {
            _panelManager.Transition(button);
        }
    }

	/// <summary>
	/// When the app pauses, input on this panel is disabled, and it is enabled again on resume, but
	/// only while this panel is the current one; if a reference is missing, nothing happens.
	/// </summary>
	protected virtual void OnApplicationPause(bool p)
	{
		if (_panelManager == null || _panelManager.CurrentPanel == null || _panel == null)
		{
			return;
		}
		if (_panelManager.CurrentPanel == _panel)
		{
			if (p)
				_panel.DisableInput();
			else
				_panel.EnableInput();
		}
	}
}
