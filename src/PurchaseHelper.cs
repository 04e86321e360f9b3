/*
 * Drives the one-year subscription through the in-app billing plugin: buying it, listing existing
 * purchases, and restoring the expiry date from them. Each store call connects, does one operation
 * and disconnects in a finally block. The expiry is always the transaction date plus one year,
 * written to AppHelper, which the access checks elsewhere read. RestorePurchases builds on
 * GetPurchases, and WasItemPurchased filters the same list by product id.
 */
using System;
using Xamarin.Forms;
using System.Threading.Tasks;
using Android.OS;
using System.Collections.Generic;
using System.Linq;
using Plugin.InAppBilling;

namespace Jalnevo
{
    public class PurchaseHelper {
        /// <summary>
        /// Product id sent with every purchase request and matched by WasItemPurchased.
        /// </summary>
        static string INAPP_PRODUCT_ID = "com.jalnevo.subscription.oneyear";

		public static void Init()
		{
		}

        private static DateTime calcExpiryDate(DateTime dt) {
            return dt.AddYears(1);
        }

        /// <summary>
        /// Logging sits in its own try blocks so a failure while formatting purchase fields cannot
        /// stop the expiry from being stored. A null purchase only writes the start and end
        /// entries.
        /// </summary>
        private static void OnPurchaseComplete(InAppBillingPurchase purchase) {
            Logger.writeLog("OnPurchaseComplete start");
            if (purchase != null) {
                try { 
                  Logger.writeLog("OnPurchaseComplete purchase dte="+purchase.TransactionDateUtc.ToString()+" payload="+purchase.Payload+" autorenew="+purchase.AutoRenewing.ToString()
					+" consumptionState="+purchase.ConsumptionState.ToString()+" state="+purchase.State.ToString()+" token="+purchase.PurchaseToken);
                }
                catch(Exception ex) {
                   Logger.writeLog("OnPurchaseComplete log failed ex="+ex.Message);
                }

                AppHelper.subscriptionExpiresSetting = calcExpiryDate(purchase.TransactionDateUtc);

                try { 
                   Logger.writeLog("OnPurchaseComplete subscriptionExpiresSetting dte="+ AppHelper.subscriptionExpiresSetting.ToShortDateString());
                }
                catch(Exception ex) {
                   Logger.writeLog("OnPurchaseComplete get subscription log failed ex="+ex.Message);
                }
            }
            Logger.writeLog("OnPurchaseComplete end");
        }

        public static async Task<bool> MakePurchase() {

            var purchased = false;
            var billing = CrossInAppBilling.Current;
			 try {
                    Logger.writeLog("MakePurchase start");
		
  					// This early return is inside the try, so the finally still disconnects.
  					if ( !CrossInAppBilling.IsSupported ) {
                        Logger.writeLog("MakePurchase IsSupported=false");
 					  return false;
					}

                    var connected = await billing.ConnectAsync(true);     
					if (!connected) { 
                        Logger.writeLog("MakePurchase failed to connect");
					} else {
                    Logger.writeLog("MakePurchase before purchase");
                    var purchase = await billing.PurchaseAsync(INAPP_PRODUCT_ID, ItemType.Subscription);
                    if (purchase != null) {

                        try { 
                          // On Android the purchase is acknowledged with its token. It shares a
                          // try with the log line, so an acknowledgement failure is only logged as
                          // a log failure and the flow continues.
                          if ( Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android ) {
						    // acknowledge in google play store
						    var pt = new string[1];
						    pt[0] = purchase.PurchaseToken;
						    await CrossInAppBilling.Current.FinalizePurchaseAsync(pt);
                          }

                          Logger.writeLog("MakePurchase purchase dte="+purchase.TransactionDateUtc.ToString()+" payload="+purchase.Payload+" autorenew="+purchase.AutoRenewing.ToString()
							+" consumptionState="+purchase.ConsumptionState.ToString()+" state="+purchase.State.ToString()+" token="+purchase.PurchaseToken);
                        }
                        catch(Exception ex) {
                           Logger.writeLog("MakePurchase log failed ex="+ex.Message);
                        }

                        // Expiry is stored only for Purchased or PaymentPending. Even so, any
                        // non-null purchase sets purchased to true below.
                        if (purchase.State == PurchaseState.Purchased  || purchase.State == PurchaseState.PaymentPending) {
						   // calculate expiry date
						   AppHelper.subscriptionExpiresSetting = calcExpiryDate(purchase.TransactionDateUtc);
						  
                           try { 
                              Logger.writeLog("MakePurchase subscriptionExpiresSetting dte="+ AppHelper.subscriptionExpiresSetting.ToShortDateString());
                           }
                           catch(Exception ex) {
                              Logger.writeLog("MakePurchase get subscription log failed ex="+ex.Message);
                           }
					    }   

					    // need to inform the caller about the success
					    purchased = true;
					} 
                    else {
						Logger.writeLog("MakePurchase purchase=null");
					}
                    }
                } 
                catch (InAppBillingPurchaseException purchaseEx) {
					// Only billing-plugin purchase exceptions are caught here; any other exception
					// propagates after the finally disconnects.
					Logger.writeLog("MakePurchase purchase error="+purchaseEx.PurchaseError.ToString()+" ex="+purchaseEx.Message);
                }
                finally {
					// cleanup process by disconnecting
					await billing.DisconnectAsync();
                }
            Logger.writeLog("MakePurchase end");

			return purchased;

        }

        /// <summary>
        /// Returns null when billing is unsupported, the connection fails, or any exception occurs,
        /// so callers must treat null as no purchases.
        /// </summary>
        public static async Task<IEnumerable<InAppBillingPurchase>> GetPurchases()
        {

            IEnumerable<InAppBillingPurchase> purchases = null;
            var billing = CrossInAppBilling.Current;
            try
            {
                if ( !CrossInAppBilling.IsSupported ) {
                       Logger.writeLog("GetPurchases IsSupported=false");
                       return null;
				}
                var connected = await billing.ConnectAsync(true);
                if (connected) {
					purchases = await billing.GetPurchasesAsync(ItemType.Subscription);
				} else {
					Logger.writeLog("GetPurchases failed to connect");
                }
            }
			catch(Exception ex) {
                Logger.writeLog("GetPurchases failed ex="+ex.Message);
			}
            finally {
                await billing.DisconnectAsync();
            }
            return purchases;
        }

        /// <summary>
        /// Check if the item was already purchased.
        /// </summary>
        /// <returns>true/false</returns>
        public static async Task<bool> WasItemPurchased()
        {
            var purchased = false;

            var productId = INAPP_PRODUCT_ID;
            var ret = await GetPurchases();

            if (ret != null) {
                 // Matches on product id only, whatever the purchase state.
                 purchased = ret.Any(p => p.ProductId == productId);   
            }

            return purchased;
        }

        public static async Task<bool> RestorePurchases()
        {

            var purchased = false;
            if ( !CrossInAppBilling.IsSupported ) {
				Logger.writeLog("RestorePurchases IsSupported=false");
				return false;
            }
            
            var purchases = await PurchaseHelper.GetPurchases();
			Logger.writeLog("RestorePurchase start");
            // Existing expiry settings are cleared only when the store returns at least one
            // purchase. A null or empty list leaves them untouched and returns false.
            if (purchases != null && purchases.Count() > 0) {

                Logger.writeLog("RestorePurchase purchases="+purchases.Count());
				// remove existing settings
				AppHelper.clearExpiresTicksSetting();

				foreach (var purchase in purchases) {
                   try {
                       Logger.writeLog("RestorePurchase purchase dte="+purchase.TransactionDateUtc.ToString()+" payload="+purchase.Payload+" autorenew="+purchase.AutoRenewing.ToString()
						   +" consumptionState="+purchase.ConsumptionState.ToString()+" state="+purchase.State.ToString()+" token="+purchase.PurchaseToken);
                    }
                    catch(Exception ex) {
                       Logger.writeLog("RestorePurchases log failed ex="+ex.Message);
                    }

                    try {
                       // Each accepted purchase overwrites the expiry and auto-renew settings, so
                       // the last matching purchase in enumeration order decides the stored
                       // values.
                       if (purchase.State == PurchaseState.Purchased  ||
                           purchase.State == PurchaseState.PaymentPending   ||
                           purchase.State == PurchaseState.Deferred ||
                           purchase.State == PurchaseState.Purchasing  ||
                           purchase.State == PurchaseState.Restored)
                       {
					       // calculate expiry date
					       var expdte = calcExpiryDate(purchase.TransactionDateUtc);
                           Logger.writeLog("RestorePurchase trans date="+expdte.ToShortDateString());
					       AppHelper.subscriptionExpiresSetting = expdte;
					       AppHelper.subscriptionAutoRenewSetting = purchase.AutoRenewing;

                           try { 
                              Logger.writeLog("RestorePurchases subscriptionExpiresSetting dte="+ AppHelper.subscriptionExpiresSetting.ToShortDateString());
                           }
                           catch(Exception ex) {
                              Logger.writeLog("RestorePurchases get subscription log failed ex="+ex.Message);
                           }
					     }
                    }
                    catch(Exception ex) {
                       Logger.writeLog("RestorePurchases subscriptionExpiresTicksSetting failed"+ex.Message);
                    }
                                               
				}
				// If auto renewing is on adjust the date to the current year if the date has past
                if ( AppHelper.subscriptionAutoRenewSetting ) {
                   var ed = AppHelper.subscriptionExpiresSetting;
                   if ( ed <= DateTime.Today ) {
                     var sd = new DateTime(DateTime.Today.Year,ed.Month,ed.Day);  
					 if ( sd <= DateTime.Today ) {                  
                       sd = sd.AddYears(1);
                     }
                     AppHelper.subscriptionExpiresSetting = sd;             
                     Logger.writeLog("RestorePurchases adjusted to latest year"); 
                   }
                }
 
				// need to inform the caller about the success
				purchased = true;
            }

			Logger.writeLog("RestorePurchase end");
            return purchased;
        }
    }
}
