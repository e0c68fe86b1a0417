/*
 * Wraps the Windows Store API in a lazily created singleton that reads the app's add-on licenses,
 * looks up the PRO add-on's price, opens the purchase dialog and asks for a review.
 * InitializeAsync must run first with a nonzero window handle. It binds the StoreContext to that
 * window, sets _isInitialized, then checks licenses at once. While that flag is false, the other
 * public methods return a failure result, or throw for the review dialog. When an active matching
 * license is found, or a purchase succeeds or was already made, LicenseManager gets an
 * "MS_"-prefixed ID and BroadcastProActivation pushes the new state out on the UI thread.
 */
using System;
using System.Threading.Tasks;
using Windows.Services.Store;

namespace BrinoRio.Services
{
    /// <summary>
    /// All Store calls share one StoreContext and window handle, so the class is reached only
    /// through Instance; the private constructor blocks other instances.
    /// </summary>
    public class MicrosoftStoreManager
    {
        /// <summary>
        /// Lazy&lt;T&gt; with its default mode creates the single instance thread-safely on the
        /// first read of Instance.
        /// </summary>
        private static readonly Lazy<MicrosoftStoreManager> _instance = new Lazy<MicrosoftStoreManager>(() => new MicrosoftStoreManager());
        /// <summary>
        /// Stays IntPtr.Zero until InitializeAsync; with a zero handle the context is fetched but
        /// never marked ready.
        /// </summary>
        private IntPtr _hwnd = IntPtr.Zero;

        public static MicrosoftStoreManager Instance => _instance.Value;

        private StoreContext? _storeContext;
        /// <summary>
        /// Set only after the context is bound to a window and never reset; every Store method
        /// checks it before touching _storeContext.
        /// </summary>
        private bool _isInitialized = false;

        // Microsoft Store InAppOfferToken shown in Product identity (e.g. "dranedex_pro")
        public const string ProInAppOfferToken = "dranedex_pro";

        private MicrosoftStoreManager()
        {
        }

        /// <summary>
        /// Exceptions from getting or binding the context are logged and swallowed, so the license
        /// check still runs. Calling this again reads the default context again and can bind it to
        /// a new handle.
        /// </summary>
        public async Task InitializeAsync(IntPtr windowHandle)
        {
            try
            {
                _hwnd = windowHandle;
                _storeContext = StoreContext.GetDefault();
                if (_storeContext != null && _hwnd != IntPtr.Zero)
                {
                    // Required for desktop (WPF/WinForms) applications to display Store dialogs
                    WinRT.Interop.InitializeWithWindow.Initialize(_storeContext, _hwnd);
                    _isInitialized = true;
                    Console.WriteLine("[MicrosoftStore] StoreContext initialized successfully with HWND.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[MicrosoftStore] Could not initialize StoreContext (normal if unpackaged or testing): " + ex.Message);
            }

            // Runs even after a failed setup; CheckStoreLicenseAsync then returns false at once.
            await CheckStoreLicenseAsync();
        }

        /// <summary>
        /// Checks for active add-on licenses to detect if the PRO is already owned via Microsoft Store.
        /// </summary>
        public async Task<bool> CheckStoreLicenseAsync()
        {
            // Without a ready context there is nothing to query, so the result is false rather
            // than an exception.
            if (!_isInitialized || _storeContext == null) return false;

            try
            {
                var license = await _storeContext.GetAppLicenseAsync();
                if (license == null) return false;

                // Check if any add-on license is active
                foreach (var kvp in license.AddOnLicenses)
                {
                    // A license counts when it is active and either its offer token or its
                    // dictionary key equals ProInAppOfferToken, ignoring case. Null or inactive
                    // licenses are skipped, and the first match ends the loop.
                    var addOnKey = kvp.Key;
                    var addOnLicense = kvp.Value;

                    if (addOnLicense != null && addOnLicense.IsActive)
                    {
                        // Verify if it matches our dranedex_pro token or store ID
                        if (string.Equals(addOnLicense.InAppOfferToken, ProInAppOfferToken, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(addOnKey, ProInAppOfferToken, StringComparison.OrdinalIgnoreCase))
                        {
                            Console.WriteLine($"[MicrosoftStore] Active Add-on license verified for {addOnLicense.InAppOfferToken}! Activating PRO.");
                            
                            // Activate PRO through the universal license manager
                            LicenseManager.Instance.ApplyMicrosoftStorePurchase("MS_" + addOnKey);
                            // The grant ID is "MS_" plus the dictionary key, so a key "9ABC" is
                            // applied as "MS_9ABC".
                            BroadcastProActivation();
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Store errors are only logged; the method then falls through to false, the same
                // result as having no license.
                Console.WriteLine($"[MicrosoftStore] CheckStoreLicenseAsync error: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Retrieves the product details and localized price from the Microsoft Store catalog.
        /// </summary>
        public async Task<(bool success, string? price, string? storeId, string? error)> GetProductInfoAsync(string inAppOfferToken = ProInAppOfferToken)
        {
            if (!_isInitialized || _storeContext == null)
            {
                return (false, null, null, "Microsoft StoreContext não inicializado.");
            }

            try
            {
                // All three product kinds are requested so the token matches whichever kind the
                // add-on is registered as.
                string[] productKinds = { "Durable", "Consumable", "UnmanagedConsumable" };
                var queryResult = await _storeContext.GetAssociatedStoreProductsAsync(productKinds);

                // A non-null ExtendedError ends the lookup with its message before any product is
                // examined.
                if (queryResult.ExtendedError != null)
                {
                    return (false, null, null, queryResult.ExtendedError.Message);
                }

                foreach (var kvp in queryResult.Products)
                {
                    var product = kvp.Value;
                    // A product matches on either its offer token or its Store ID, ignoring case,
                    // so callers may pass either; the first match is returned.
                    if (string.Equals(product.InAppOfferToken, inAppOfferToken, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(product.StoreId, inAppOfferToken, StringComparison.OrdinalIgnoreCase))
                    {
                        // The base price is preferred over the current price, and a fixed literal
                        // is used when there is no price data, so a successful result always
                        // carries a non-null price.
                        string price = product.Price?.FormattedBasePrice ?? product.Price?.FormattedPrice ?? "R$ 4,99";
                        return (true, price, product.StoreId, null);
                    }
                }

                return (false, null, null, $"Produto {inAppOfferToken} não encontrado no catálogo da Loja.");
            }
            catch (Exception ex)
            {
                return (false, null, null, ex.Message);
            }
        }

        /// <summary>
        /// Triggers the official Microsoft Store purchase dialog.
        /// </summary>
        public async Task<(bool success, string message, bool alreadyPurchased)> PurchaseProductAsync(string inAppOfferToken = ProInAppOfferToken)
        {
            if (!_isInitialized || _storeContext == null)
            {
                return (false, "A Microsoft Store não está disponível neste ambiente (modo desenvolvimento ou desempacotado).", false);
            }

            try
            {
                // The lookup only supplies the Store ID, and its failure is not fatal. With token
                // "dranedex_pro" and catalog ID "9XYZ", "9XYZ" is bought; with no catalog hit,
                // "dranedex_pro" is passed as is.
                var productInfo = await GetProductInfoAsync(inAppOfferToken);
                string productId = !string.IsNullOrWhiteSpace(productInfo.storeId) ? productInfo.storeId! : inAppOfferToken;

                Console.WriteLine($"[MicrosoftStore] Disparando diálogo de compra Store ID: {productId}...");

                StorePurchaseResult result = await _storeContext.RequestPurchaseAsync(productId);

                // Succeeded and AlreadyPurchased both grant PRO under "MS_" plus the purchased ID
                // and broadcast; only the alreadyPurchased flag and the message differ. Cancel,
                // network and server errors return fixed messages, and any other status reports
                // ExtendedError or a generic text.
                switch (result.Status)
                {
                    case StorePurchaseStatus.Succeeded:
                        Console.WriteLine("[MicrosoftStore] Compra APROVADA na Microsoft Store!");
                        LicenseManager.Instance.ApplyMicrosoftStorePurchase("MS_" + productId);
                        BroadcastProActivation();
                        return (true, "Compra realizada com sucesso na Microsoft Store! Licença PRO Vitalícia ativada.", false);

                    case StorePurchaseStatus.AlreadyPurchased:
                        Console.WriteLine("[MicrosoftStore] Produto já adquirido anteriormente na conta Microsoft.");
                        LicenseManager.Instance.ApplyMicrosoftStorePurchase("MS_" + productId);
                        BroadcastProActivation();
                        return (true, "Você já possui este produto na sua conta Microsoft! Licença PRO restaurada com sucesso.", true);

                    case StorePurchaseStatus.NotPurchased:
                        return (false, "Compra cancelada pelo usuário.", false);

                    case StorePurchaseStatus.NetworkError:
                        return (false, "Erro de rede ao conectar com a Microsoft Store. Verifique sua conexão à internet.", false);

                    case StorePurchaseStatus.ServerError:
                        return (false, "Erro nos servidores da Microsoft Store. Tente novamente mais tarde.", false);

                    default:
                        string errorMsg = result.ExtendedError != null ? result.ExtendedError.Message : "Operação não concluída.";
                        return (false, $"Não foi possível concluir a compra: {errorMsg}", false);
                }
            }
            catch (Exception ex)
            {
                // Exceptions after the initialization check, including those from the dialog call,
                // become a failed result, so this method does not throw to its callers.
                Console.WriteLine($"[MicrosoftStore] PurchaseProductAsync Exception: {ex.Message}");
                return (false, $"Falha ao abrir a Microsoft Store: {ex.Message}", false);
            }
        }

        /// <summary>
        /// Opens the Store's own rate-and-review dialog for this app. Without InitializeAsync there
        /// is no context tied to a window, and this throws.
        /// </summary>
        public async Task<StoreRateAndReviewResult> RequestStoreReviewAsync()
        {
            // Unlike the other methods, this throws instead of returning a failure value, so
            // callers must catch InvalidOperationException or check readiness first.
            if (!_isInitialized || _storeContext == null)
            {
                throw new InvalidOperationException("Microsoft StoreContext não inicializado.");
            }
            return await _storeContext.RequestRateAndReviewAppAsync();
        }

        /// <summary>
        /// Called after each PRO grant. Dispatcher.Invoke runs the work on the WPF UI thread in
        /// order: toast, socket broadcast, then state push. With no current Application nothing
        /// runs, and any exception is swallowed, so a failed notification leaves the applied
        /// license in place.
        /// </summary>
        private void BroadcastProActivation()
        {
            try
            {
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    BrinoRio.MainWindow.Instance?.ShowPurchaseCelebrationToast(ProInAppOfferToken);
                    // The cast assumes the running Application is BrinoRio.App. A missing
                    // service provider or socket manager only skips the broadcast.
                    var wsManager = ((BrinoRio.App)System.Windows.Application.Current).ServiceProvider?.GetService(typeof(BrinoRio.Core.Transport.RawWebSocketManager)) as BrinoRio.Core.Transport.RawWebSocketManager;
                    // Web clients receive a license_status message with isPro set and the theme
                    // groups to unlock.
                    wsManager?.BroadcastAsync(new { type = "license_status", license = "PRO", isPro = true, themes = new[] { "ALL", "sensor_panel_themes", "ascii_themes", "sentinel" } });
                    // Runs after the broadcast, so web content gets the full state in addition to
                    // the license_status event.
                    BrinoRio.MainWindow.Instance?.SendStateToWeb();
                });
            }
            catch { }
        }
    }
}
