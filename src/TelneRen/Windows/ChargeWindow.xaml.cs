/*
 * A WPF window where a guest requests a cash, bank or card top-up or buys a combo, then watches
 * the request until ChargeRequestWatcher reports it resolved. It runs in three modes. In normal
 * mode there is no countdown. In wait-for-balance mode (waitMinutes > 0) a countdown closes the
 * window at zero, and closing cancels the watched request. In session-end wait mode, entered
 * through showForSessionWait, the countdown reads a deadline supplied by the caller. The static
 * _current and isAnyOpen are set when the window handle is created and cleared in onClosed, which
 * also unsubscribes the watcher and Store events. The result properties are set before Close, so
 * the caller can read them after the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TelneRen.Controls;
using TelneRen.Models;
using TelneRen.Utils;
using Prirafen;

namespace TelneRen.Windows
{
    /// <summary>Active top-up window. Can be used without wait-for-balance flow.</summary>
    public partial class ChargeWindow : Window
    {
        /// <summary>Whether any ChargeWindow is currently open.</summary>
        public static bool isAnyOpen { get; private set; }

        /// <summary>Whether a deposit was approved this time.</summary>
        public bool isApproved { get; private set; }
        /// <summary>Approved amount.</summary>
        public long approvedAmount { get; private set; }
        /// <summary>Whether combo purchase was approved.</summary>
        public bool isComboApproved { get; private set; }

        /// <summary>
        /// Brushes shared by all instances: green for success, red for failures and the
        /// final-seconds warning, yellow for pending states, grey for neutral text.
        /// </summary>
        private static readonly Brush _okBrush = new SolidColorBrush(Color.FromRgb(74, 222, 128));
        private static readonly Brush _failBrush = new SolidColorBrush(Color.FromRgb(224, 82, 82));
        private static readonly Brush _waitBrush = new SolidColorBrush(Color.FromRgb(255, 214, 0));
        private static readonly Brush _mutedBrush = new SolidColorBrush(Color.FromRgb(136, 136, 136));

        /// <summary>Whether the open ChargeWindow is currently the active window.</summary>
        public static bool isShownToGuest => _current?.IsActive == true;
        /// <summary>Currently open instance.</summary>
        private static ChargeWindow? _current;

        /// <summary>Deadline source in session-end wait mode. Null otherwise.</summary>
        private Func<long>? _sessionWaitDeadline;
        /// <summary>Whether this window was opened by the session-end wait itself.</summary>
        private bool _isOpenedBySessionWait;

        /// <summary>
        /// Greater than 0 selects wait-for-balance mode. That mode shows the countdown, labels the
        /// close button Cancel and cancels the watched request on close, and an extension reuses
        /// the same length.
        /// </summary>
        private readonly int _waitMinutes;
        /// <summary>Seat cost before session loading. When live exists, live object takes priority.</summary>
        private readonly long _loginSeatRate;
        /// <summary>
        /// The fallback cap of 20,000,000 is used when no Store is loaded. It bounds typed amounts
        /// through getAmount and the amount-button sums, and it is refreshed on every
        /// Store.changed.
        /// </summary>
        private long _maxCharge = 20_000_000;
        /// <summary>
        /// While set, a second submit or cancel is ignored, and onPreviewKeyDown swallows every
        /// key.
        /// </summary>
        private bool _isSending;
        private bool _isComboLoaded;
        /// <summary>
        /// Set only after a NotActivated wallet purchase and never reset, so wallet quick pay stays
        /// disabled for the rest of this window's life.
        /// </summary>
        private bool _isWalletBlocked;

        private Kafe.ChargeRequestKind _tab = Kafe.ChargeRequestKind.Charge;
        /// <summary>
        /// Wallet balances from the last combo list. updateWalletOption uses them only when there
        /// is no live session to compute fresh values from.
        /// </summary>
        private long _walletMain;
        private long _walletBonus;
        /// <summary>
        /// Charge id of the request shown in the wait panel, or empty if there is none. It decides
        /// the close confirmation, the cancel on close, and which non-approved resolutions are
        /// reported here.
        /// </summary>
        private string _watchingId = "";

        /// <summary>
        /// Null when no countdown runs; stopTimer stops it and resets it to null.
        /// </summary>
        private DispatcherTimer? _timer;
        /// <summary>
        /// Deadline in Environment.TickCount64 milliseconds, which is monotonic and so unaffected
        /// by wall-clock changes.
        /// </summary>
        private long _deadlineTick;
        /// <summary>
        /// Allows only one extension per window; once set, the extend button is no longer offered.
        /// </summary>
        private bool _isExtended;

        // ===== Bundle strip =====
        private const int _bundleVisibleCount = 5;
        /// <summary>
        /// Pixel width passed to ProductImageCache for decoding the small bundle thumbnails.
        /// </summary>
        private const int _bundleDecodeWidth = 96;
        /// <summary>
        /// Kept across renderBundle calls, so switching between combos reuses images that have
        /// already loaded.
        /// </summary>
        private readonly Dictionary<string, BitmapImage> _bundleImageById =
            new Dictionary<string, BitmapImage>(StringComparer.Ordinal);
        /// <summary>
        /// Created lazily on the first image request, because it needs the session token.
        /// </summary>
        private ProductImageCache? _bundleImages;
        private List<BundleCard> _bundleCards = new List<BundleCard>();
        /// <summary>
        /// Decides whether an empty bundle hides the strip (Collapsed) or only blanks it (Hidden).
        /// </summary>
        private bool _hasAnyBundle;

        /// <param name="waitMinutes">If greater than 0, wait until top-up approval then auto-close.</param>
        /// <param name="seatRate">Seat forecast before session load.</param>
        public ChargeWindow(int waitMinutes, long seatRate = 0)
        {
            // The XAML controls must exist before any of the setup below touches them.
            InitializeComponent();
            _waitMinutes = waitMinutes;
            _loginSeatRate = seatRate;
            // Reads the Store's limit once here; onStoreChanged keeps it current afterwards.
            _maxCharge = Store.current?.getClientMaxCharge() ?? 20_000_000;

            buildAmountButtons();
            setAmount(0);
            updateSeatRate();
            // The top-up choice gets null for the wallet slot, because wallet payment applies only
            // to combos.
            PayMethodChoice.apply(methodCash, methodBank, methodCard, null);
            PayMethodChoice.apply(comboMethodCash, comboMethodBank, comboMethodCard, comboMethodWallet);
            // If PayMethodChoice hid the wallet option, the balance line and wallet hint would be
            // meaningless, so they are hidden too.
            if (comboMethodWallet.Visibility != Visibility.Visible)
            {
                comboBalanceText.Visibility = Visibility.Collapsed;
                comboWalletHint.Visibility = Visibility.Collapsed;
            }

            subtitleText.Text = waitMinutes > 0 ? L.i["Charge_HeadNoBalance"] : L.i["Charge_HeadNormal"];
            // These static subscriptions are removed in onClosed; otherwise the closed window
            // would keep receiving events.
            ChargeRequestWatcher.listChanged += onListChanged;
            ChargeRequestWatcher.resolved += onResolved;
            Store.changed += onStoreChanged;

            Loaded += onLoaded;
            Closed += onClosed;

            // Example: waitMinutes = 3 sets the deadline 180,000 ms after now, and startTimer
            // paints the first countdown immediately.
            if (waitMinutes > 0)
            {
                closeButton.Content = L.i["Charge_Cancel"];
                _deadlineTick = Environment.TickCount64 + waitMinutes * 60_000L;
                countdownPanel.Visibility = Visibility.Visible;
                startTimer();
            }
        }

        /// <summary>
        /// async void because this is an event handler; it renders what the watcher already holds,
        /// then awaits a refresh.
        /// </summary>
        private async void onLoaded(object sender, RoutedEventArgs e)
        {
            // Screen height minus small margins. Used if content overflows.
            MaxHeight = SystemParameters.WorkArea.Height - 60;

            // Cached list first, so history and any open request appear before the network refresh
            // finishes.
            renderHistory(ChargeRequestWatcher.list);
            await ChargeRequestWatcher.refreshAsync();  // refreshes latest state immediately
        }

        // ===== Top-up/combo mode toggle =====

        private void onTabChanged(object sender, RoutedEventArgs e)
        {
            // The handler can fire while XAML is still building the tab controls, before
            // comboPanel is assigned.
            if (comboPanel == null) return;    // while XAML is initializing
            bool isCombo = tabCombo.IsChecked == true;
            _tab = isCombo ? Kafe.ChargeRequestKind.Combo : Kafe.ChargeRequestKind.Charge;
            chargePanel.Visibility = isCombo ? Visibility.Collapsed : Visibility.Visible;
            comboPanel.Visibility = isCombo ? Visibility.Visible : Visibility.Collapsed;
            hideMessage();
            updateSubmitButton();

            // The load is started without awaiting. Because _isComboLoaded is set only on success,
            // a failed load is retried the next time the combo tab is chosen.
            if (isCombo && !_isComboLoaded)
                loadComboListAsync();
        }

        private void updateSubmitButton()
        {
            // Top-up always shows the plain submit label. For a combo, the label says buy-now when
            // the wallet is checked and buy-request otherwise.
            submitButton.Content = _tab == Kafe.ChargeRequestKind.Charge ? L.i["Charge_Submit"]
                : comboMethodWallet.IsChecked == true ? L.i["Charge_SubmitBuyNow"] : L.i["Charge_SubmitBuyRequest"];
        }

        // ===== Combo list =====

        private async Task loadComboListAsync()
        {
            // A null result from Busy.runAsync is reported as not connected; a non-Ok result code
            // gets its own message below.
            var result = await Busy.runAsync(this, L.i["Charge_BusyLoading"], ChargeRequestWatcher.comboListAsync);
            if (result == null)
            {
                showMessage(L.i["Charge_NotConnected"], _failBrush);
                return;
            }
            // SeatNotFound has a dedicated message; every other failure code shares a generic
            // load-failed text.
            if (result.Value.result != Kafe.ClientComboListResult.Ok)
            {
                showMessage(result.Value.result == Kafe.ClientComboListResult.SeatNotFound
                    ? L.i["Charge_SeatNotFound"]
                    : L.i["Charge_ComboLoadFailed"], _failBrush);
                return;
            }

            // Marked loaded only after success and before the UI is filled, so a later tab switch
            // does not reload.
            _isComboLoaded = true;
            var info = result.Value.list;
            _walletMain = info.walletMain;
            _walletBonus = info.walletBonus;

            // a combo counts as owned when any ticket for it exists
            foreach (var combo in info.combos)
                combo.isOwned = info.tickets.Any(t => t.comboId == combo.comboId);

            // Must be computed before renderBundle, which uses it to choose Hidden or Collapsed.
            _hasAnyBundle = info.combos.Any(i => i.hasBundle);
            requestBundleImages(info.combos);

            // The combo items, with isOwned already set above, are bound straight to the list.
            listCombos.ItemsSource = info.combos;
            lblNoCombo.Visibility = info.combos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // auto-select the first combo that can be purchased.
            int firstSellable = info.combos.FindIndex(i => !i.isBlocked);
            // If every combo is blocked, FindIndex returns -1 and nothing is selected, so the
            // wallet option stays disabled.
            if (firstSellable >= 0) listCombos.SelectedIndex = firstSellable;
            // Called explicitly because setting SelectedIndex raises SelectionChanged only if the
            // index actually changes.
            renderBundle();

            // Owned tickets get their own panel, which stays collapsed when the list is empty.
            ownedItems.ItemsSource = info.tickets;
            ownedPanel.Visibility = info.tickets.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            // Recomputes quick-pay availability from the freshly loaded balances and the new
            // selection.
            updateWalletOption();
        }

        /// <summary>
        /// The cap and seat rate can change while the window is open, so both are refreshed from
        /// the Store.
        /// </summary>
        private void onStoreChanged(Store store)
        {
            _maxCharge = store.getClientMaxCharge();
            updateSeatRate();
            if (_tab == Kafe.ChargeRequestKind.Combo) updateWalletOption();    // update quick pay availability when balance/cost changes
        }

        /// <summary>
        /// A new combo changes both the price tested for wallet payment and the bundle contents.
        /// </summary>
        private void onComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            updateWalletOption();
            renderBundle();
        }

        /// <summary>
        /// Fills the bundle strip for the selected combo, or hides it when the combo has no bundle.
        /// </summary>
        private void renderBundle()
        {
            if (bundleStrip == null) return;    // while XAML is initializing

            var sel = listCombos.SelectedItem as ComboItem;
            if (sel == null || !sel.hasBundle)
            {
                // if there are no bundles at all, hide the whole stripe (saves space); if only this one is empty,
                // keep layout and show placeholder to distinguish.
                bundleStrip.Visibility = _hasAnyBundle ? Visibility.Hidden : Visibility.Collapsed;
                bundleItems.ItemsSource = null;
                _bundleCards = new List<BundleCard>();
                return;
            }

            // Only the first 5 products get cards. Images not loaded yet stay null until
            // onBundleImageLoaded patches them in.
            _bundleCards = sel.bundle.Take(_bundleVisibleCount).Select(i => new BundleCard
            {
                productId = i.productId,
                text = i.text,
                image = _bundleImageById.GetValueOrDefault(i.productId)
            }).ToList();
            bundleItems.ItemsSource = _bundleCards;

            // Example: a 7-product bundle shows 5 cards and a "more" text for 2, while the tooltip
            // lists all 7 names.
            int extra = sel.bundle.Count - _bundleVisibleCount;
            bundleMoreText.Text = extra > 0 ? L.i.f("Charge_BundleMoreFormat", extra) : "";
            bundleStrip.ToolTip = string.Join("\n", sel.bundle.Select(i => i.text));
            bundleStrip.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Queues thumbnail downloads for bundle products that report an image with a positive
        /// revision.
        /// </summary>
        private void requestBundleImages(List<ComboItem> combos)
        {
            // duplicate product can appear in multiple combos — queue only unique products
            var unique = combos.SelectMany(i => i.bundle)
                .Where(i => i.hasImage && i.imageRevision > 0)
                .GroupBy(i => i.productId)
                .Select(g => (g.Key, g.First().imageRevision))
                .ToList();
            // Nothing to fetch, so no cache is created.
            if (unique.Count == 0) return;

            string token = ChargeRequestWatcher.sessionToken;
            // Without a session token no cache is created and the cards keep null images.
            if (token.Length == 0) return;

            if (_bundleImages == null)
            {
                _bundleImages = new ProductImageCache(token, _bundleDecodeWidth);
                _bundleImages.loaded += onBundleImageLoaded;
            }
            // The cache raises loaded per product; onClosed detaches and stops it.
            _bundleImages.enqueue(unique, false);
        }

        private void onBundleImageLoaded(string productId, BitmapImage image)
        {
            // Cached first, so cards built later by renderBundle get the image too.
            _bundleImageById[productId] = image;
            foreach (var card in _bundleCards)
                if (string.Equals(card.productId, productId, StringComparison.Ordinal)) card.image = image;    // ItemsControl already renders BundleCard, so just replacing the property is enough
        }

        // ===== Quick pay availability =====

        private void onComboMethodChanged(object sender, RoutedEventArgs e) => updateWalletOption();

        /// <summary>
        /// Cost computed from the live seat rate with a second argument of 0. It is used as the
        /// amount that must remain after a wallet purchase.
        /// </summary>
        private static long getOneMinuteCost(Kafe.SessionLiveInfo session)
            => Kafe.Billing.cost(SessionCalc.getSeatRate(session), 0);

        /// <summary>
        /// Enables wallet quick pay only when the selected combo has a positive price, the main
        /// balance covers it, and a live session keeps enough balance afterwards.
        /// </summary>
        private void updateWalletOption()
        {
            if (comboMethodWallet == null) return;
            var selected = listCombos.SelectedItem as ComboItem;
            // With no selection the price is 0, which makes haveCombo false.
            long price = selected?.price ?? 0;

            // Live session values take priority over the balances saved from the combo list.
            var session = Store.getLiveSession();
            var view = session == null ? null : SessionCalc.calculate(session, ServerClock.nowMs());
            long mainNow = view?.leftMain ?? _walletMain;
            long bonusNow = view?.leftBonus ?? _walletBonus;

            bool haveCombo = selected != null && price > 0;
            bool enoughMain = haveCombo && mainNow >= price;
            // session is non-null whenever view is. Example: 50,000 left, price 40,000, one-minute
            // cost 12,000 gives 10,000 < 12,000, so there is no room. With no live session this
            // check passes.
            bool keepsTime = view == null || (view.getLeft() - price) >= getOneMinuteCost(session!);
            bool canWallet = !_isWalletBlocked && enoughMain && keepsTime;

            comboMethodWallet.IsEnabled = canWallet;
            // If the wallet became unusable while it was checked, the selection moves to the first
            // available non-wallet method.
            if (!canWallet && comboMethodWallet.IsChecked == true)
                PayMethodChoice.checkFirst(comboMethodCash, comboMethodBank, comboMethodCard);

            comboBalanceText.Text = L.i.f("Charge_ComboBalanceFormat", Kafe.Money.format(mainNow), Kafe.Money.format(bonusNow));
            // Hint precedence: blocked, then no combo (empty text), then usable (a note that bonus
            // balance is not used), then insufficient main balance, then not enough balance left.
            comboWalletHint.Text = _isWalletBlocked
                ? L.i["Charge_WalletBlocked"]
                : !haveCombo ? ""
                : canWallet ? L.i["Charge_WalletBonusNotUsable"]
                : !enoughMain ? L.i["Charge_WalletInsufficient"]
                : L.i["Charge_WalletNoRoom"];
            // Called last, because the checked method may have just changed.
            updateSubmitButton();
        }

        // ===== Close/results =====

        private void onClosed(object sender, EventArgs e)
        {
            // Unsubscribes first, so no watcher or Store callback reaches this closed window.
            ChargeRequestWatcher.listChanged -= onListChanged;
            ChargeRequestWatcher.resolved -= onResolved;
            Store.changed -= onStoreChanged;
            stopTimer();
            isAnyOpen = false;
            // Another instance may already have replaced _current, so it is cleared only if it
            // still points here.
            if (ReferenceEquals(_current, this)) _current = null;

            // Detaches and stops the image cache so downloads no longer call back into this
            // window.
            if (_bundleImages != null)
            {
                _bundleImages.loaded -= onBundleImageLoaded;
                _bundleImages.stop();
                _bundleImages = null;
            }

            // Runs last; it decides from _waitMinutes, isApproved and _watchingId whether a cancel
            // is needed.
            cancelOnClose();
        }

        /// <summary>
        /// In wait-for-balance mode, closing without approval cancels the watched request.
        /// </summary>
        private void cancelOnClose()
        {
            if (_waitMinutes <= 0 || isApproved) return;    // only wait mode; no cancel once approved
            if (_watchingId.Length == 0) return;    // no unfinished ticket to cancel
            string id = _watchingId;
            _watchingId = "";    // prevent repeated attempts
            // The cancel is sent without awaiting; its result is ignored because the window is
            // already closed.
            _ = ChargeRequestWatcher.cancelAsync(id);
        }

        /// <summary>Asks for confirmation when closing in wait mode would cancel the open request.</summary>
        private void tryClose()
        {
            // Asks only when closing would trigger cancelOnClose; declining keeps the window open.
            if (_waitMinutes > 0 && _watchingId.Length > 0 && !Alert.confirm(this, L.i["Charge_CloseConfirm"], L.i["Charge_Title"]))
                return;
            Close();
        }

        /// <summary>
        /// The handle exists now, so the instance is registered as open and current here rather
        /// than in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            isAnyOpen = true;
            _current = this;
        }

        /// <summary>Show waiting screen directly. If a waiting window is already open, only update deadline.</summary>
        /// <param name="activate">Whether to activate the window when showing it.</param>
        public static void showForSessionWait(Window owner, Func<long> deadlineMs, bool activate)
        {
            // An existing window, in any mode, just switches its deadline source instead of
            // opening a second window.
            if (_current != null) { _current.enterSessionWait(deadlineMs); if (activate) _current.Activate(); return; }

            // Built with waitMinutes 0, so there is no wait-for-balance countdown;
            // enterSessionWait starts the session countdown instead.
            var win = new ChargeWindow(0) { Owner = owner, ShowActivated = activate };
            win._isOpenedBySessionWait = true;
            win.enterSessionWait(deadlineMs);
            // When another process owns the foreground and activation is not wanted, the window is
            // shown at 0 opacity and placed beneath that foreground window.
            if (!activate && WindowZOrder.tryGetOtherProcessForeground(out nint fg))
            {
                win.Opacity = 0;    // stay invisible until placed below the foreground window to avoid a flash
                win.Show();
                WindowZOrder.placeBelow(win, fg);
                win.Opacity = 1;
                return;
            }
            win.Show();
        }

        /// <summary>Close waiting window if session-end opened it itself; otherwise return to the normal screen.</summary>
        public static void endSessionWait()
        {
            // Does nothing unless the current window is in session-wait mode.
            var cur = _current;
            if (cur == null || cur._sessionWaitDeadline == null) return;
            // A window opened by the session wait itself has nothing else to show, so it simply
            // closes.
            if (cur._isOpenedBySessionWait) { cur.Close(); return; }
            // opened elsewhere: only leave session-wait mode
            cur._sessionWaitDeadline = null;
            // Stops the countdown. Any wait-for-balance timer that was running stops too, because
            // session wait took it over.
            cur.stopTimer();
            cur.countdownPanel.Visibility = Visibility.Collapsed;
            cur.subtitleText.Text = L.i["Charge_HeadNormal"];
        }

        /// <summary>Close the window if it is open.</summary>
        public static void closeIfOpen() => _current?.Close();

        /// <summary>Activate open window. Returns false if not open.</summary>
        public static bool activateIfOpen()
        {
            if (_current == null) return false;
            _current.Activate();
            return true;
        }

        /// <summary>
        /// Can be called again on an open window to swap the deadline source.
        /// </summary>
        private void enterSessionWait(Func<long> deadlineMs)
        {
            _sessionWaitDeadline = deadlineMs;
            subtitleText.Text = L.i["Charge_HeadSessionWait"];
            countdownPanel.Visibility = Visibility.Visible;
            extendButton.Visibility = Visibility.Collapsed; // Wait until session-end decision; no extension.
            // The deadline is assigned first, so whether the timer is new or existing, tick takes
            // the session-wait branch.
            if (_timer == null) startTimer(); else tick();  // first tick updates screen immediately
        }

        /// <summary>
        /// Threshold in seconds, shared by both countdowns, below which the text turns red.
        /// </summary>
        private const int _warnSeconds = 30;

        /// <summary>Remaining time before the session ends. long.MaxValue means approval is in progress.</summary>
        private void tickSessionWait(long deadlineMs)
        {
            // long.MaxValue is the sentinel for approval in progress; it shows a yellow status
            // instead of a countdown.
            if (deadlineMs == long.MaxValue)
            {
                countdownText.Foreground = _waitBrush;
                countdownText.Text = L.i["Charge_SessionWaitApproving"];
                return;
            }

            // Example: a deadline 61,500 ms away rounds up to 62 s and shows 1:02. A passed
            // deadline is clamped to 0, and this mode never closes the window itself.
            int left = (int)Math.Ceiling((deadlineMs - ServerClock.nowMs()) / 1000.0);
            if (left < 0) left = 0;
            countdownText.Foreground = left <= _warnSeconds ? _failBrush : _mutedBrush;
            countdownText.Text = L.i.f("Charge_SessionWaitCountdownFormat", left / 60, left % 60);
        }

        // ===== Amount =====

        private void buildAmountButtons()
        {
            // One button per charge unit, from the Store or Money.defaultUnits; each button's Tag
            // carries its long value for onAmountClick.
            var units = Store.current?.getChargeUnits() ?? Kafe.Money.defaultUnits;
            foreach (long unit in units)
            {
                var btn = new Button
                {
                    Content = Kafe.Money.formatUnit(unit),
                    Style = (Style)FindResource("AmountButtonStyle"),
                    Tag = unit
                };
                btn.Click += onAmountClick;
                amountGrid.Children.Add(btn);
            }
        }

        /// <summary>
        /// Prefers the live session's seat rate over the login-time rate; a rate of 0 leaves the
        /// text empty.
        /// </summary>
        private void updateSeatRate()
        {
            var session = Store.getLiveSession();
            long rate = session != null ? SessionCalc.getSeatRate(session) : _loginSeatRate;
            seatRateRun.Text = rate > 0 ? L.i.f("Charge_SeatRateFormat", Kafe.Money.format(rate)) : "";
        }

        /// <summary>
        /// _maxCharge is passed along to Money.parse with the typed text.
        /// </summary>
        private long getAmount() => Kafe.Money.parse(txtAmount.Text, _maxCharge);

        private void setAmount(long amount)
        {
            // Zero or a negative value shows an empty box rather than "0".
            txtAmount.Text = amount <= 0 ? "" : Kafe.Money.format(amount);
            txtAmount.CaretIndex = txtAmount.Text.Length;    // cursor right
        }

        private void onAmountClick(object sender, RoutedEventArgs e)
        {
            // The Tag must be a boxed long, as set in buildAmountButtons; other senders are
            // ignored.
            if (sender is not Button { Tag: long unit }) return;
            // Buttons add to the current amount. Example: 15,000,000 plus a 10,000,000 unit is
            // capped at 20,000,000.
            setAmount(Math.Min(getAmount() + unit, _maxCharge));
        }

        private void onClearAmountClick(object sender, RoutedEventArgs e)
        {
            setAmount(0);
            txtAmount.Focus();
        }

        /// <summary>
        /// Rejects any typed text that contains a non-digit; grouping is added later by
        /// normalizeAmount.
        /// </summary>
        private void onAmountPreviewInput(object sender, TextCompositionEventArgs e)
            => e.Handled = !e.Text.All(char.IsDigit);

        private void onAmountLostFocus(object sender, RoutedEventArgs e) => normalizeAmount();

        private void onAmountKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            normalizeAmount();
            // The amount is normalized before submitting, so the submit path parses the
            // reformatted text.
            onSubmitClick(sender, e);    // pressing enter while entering amount pays directly
        }

        /// <summary>
        /// A parse-and-format round trip that rewrites the box in canonical form.
        /// </summary>
        private void normalizeAmount() => setAmount(getAmount());

        // ===== Submit =====

        private async void onSubmitClick(object sender, RoutedEventArgs e)
        {
            // The combo path manages _isSending and the button itself.
            if (_isSending) return;
            if (_tab == Kafe.ChargeRequestKind.Combo) { await submitComboAsync(); return; }

            normalizeAmount();
            long amount = getAmount();
            // An empty box or one that parses to zero is refused before any request is sent.
            if (amount <= 0)
            {
                showMessage(L.i["Charge_EnterAmount"], _failBrush);
                return;
            }

            // Cash is the default when neither bank nor card is checked.
            var method = methodBank.IsChecked == true ? Kafe.PayMethod.Bank
                       : methodCard.IsChecked == true ? Kafe.PayMethod.Card : Kafe.PayMethod.Cash;
            // The finally block re-enables submitting even if the request fails or throws.
            _isSending = true;
            submitButton.IsEnabled = false;
            try
            {
                var result = await Busy.runAsync(this, L.i["Charge_BusyRequesting"],
                    () => ChargeRequestWatcher.requestAsync(Kafe.ChargeRequestKind.Charge, amount, method, ""));

                if (result != Kafe.ChargeRequestResult.Ok)
                {
                    showMessage(getResultMessage(result), _failBrush);
                    return;
                }

                // watcher already fetches list immediately, so new ticket exists locally now.
                var open = ChargeRequestWatcher.list.FirstOrDefault(i => i.isOpen());
                // Falls back to an empty id and the formatted amount with a ₫ suffix if no open
                // request is found; an empty id disables cancel on close.
                enterWaiting(open?.chargeId ?? "", open?.getSubjectText() ?? Kafe.Money.format(amount) + " ₫");
            }
            finally
            {
                _isSending = false;
                submitButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Validates the selection, then either buys directly from the wallet or files a combo
        /// request like a top-up.
        /// </summary>
        private async Task submitComboAsync()
        {
            if (listCombos.SelectedItem is not ComboItem item)
            {
                showMessage(L.i["Charge_SelectCombo"], _failBrush);
                return;
            }

            // Method precedence is wallet, bank, card, then cash as the default.
            var method = comboMethodWallet.IsChecked == true ? Kafe.PayMethod.Wallet
                       : comboMethodBank.IsChecked == true ? Kafe.PayMethod.Bank
                       : comboMethodCard.IsChecked == true ? Kafe.PayMethod.Card : Kafe.PayMethod.Cash;

            _isSending = true;
            submitButton.IsEnabled = false;
            try
            {
                // wallet payment buys directly instead of queueing a request
                if (method == Kafe.PayMethod.Wallet)
                {
                    // Returning inside try still runs the finally block that clears _isSending.
                    await buyWithWalletAsync(item);
                    return;
                }

                var result = await Busy.runAsync(this, L.i["Charge_BusyRequesting"],
                    () => ChargeRequestWatcher.requestAsync(Kafe.ChargeRequestKind.Combo, item.price, method, item.comboId));

                if (result != Kafe.ChargeRequestResult.Ok)
                {
                    showMessage(getComboResultMessage(result), _failBrush);
                    return;
                }

                var open = ChargeRequestWatcher.list.FirstOrDefault(i => i.isOpen());
                // Without an open request, the combo name is shown as the subject.
                enterWaiting(open?.chargeId ?? "", open?.getSubjectText() ?? item.name);
            }
            finally
            {
                _isSending = false;
                submitButton.IsEnabled = true;
            }
        }

        /// <summary>Quick purchase from balance. An unconfirmed outcome is never reported as success.</summary>
        private async Task buyWithWalletAsync(ComboItem item)
        {
            var result = await Busy.runAsync(this, L.i["Charge_BusyBuying"],
                () => ChargeRequestWatcher.buyComboWithWalletAsync(item.comboId));

            // DbError means the server could not confirm the outcome, so neither success nor
            // failure is claimed.
            if (result == Kafe.ChargeRequestResult.DbError)
            {
                showMessage(L.i["Charge_BuyUnconfirmed"], _failBrush);
                return;    // outcome unknown; never say success
            }
            // NotActivated disables wallet quick pay for the rest of this window before reporting.
            if (result == Kafe.ChargeRequestResult.NotActivated)
            {
                _isWalletBlocked = true;
                updateWalletOption();    // disable the quick-pay option in this window
                showMessage(getComboResultMessage(result), _failBrush);
                return;
            }
            // AlreadyDone falls through with Ok, so a repeated purchase is treated as owned.
            if (result != Kafe.ChargeRequestResult.Ok && result != Kafe.ChargeRequestResult.AlreadyDone)
            {
                showMessage(getComboResultMessage(result), _failBrush);
                return;
            }

            // Ok or AlreadyDone both confirm combo is "bought".
            isComboApproved = true;
            // In wait-for-balance mode the window closes right away, so the bundle note is shown
            // in a modal alert first, where the guest can read it.
            if (_waitMinutes > 0)
            {
                if (item.hasBundle)
                    TelneRen.Controls.Alert.info(this, L.i.f("Charge_BundleDeliverNoteFormat", string.Join(", ", item.bundle.Select(i => i.text))), L.i["Charge_TabCombo"]);
                isApproved = true;
                // The combo price is reported as the approved amount for the caller.
                approvedAmount = item.price;
                Close();
                return;
            }

            // A reload refreshes owned tickets, balances and wallet availability after the
            // purchase.
            await loadComboListAsync();
            var msg = result == Kafe.ChargeRequestResult.AlreadyDone
                ? L.i["Charge_AlreadyBought"]
                : L.i.f("Charge_BoughtFormat", item.name);
            if (item.hasBundle) msg += "\n" + L.i.f("Charge_BundleDeliverNoteFormat", string.Join(", ", item.bundle.Select(i => i.text)));
            showMessage(msg, _okBrush);
        }

        /// <summary>
        /// Combo-specific codes get their own messages; every other code falls through to the
        /// shared top-up messages.
        /// </summary>
        private static string getComboResultMessage(Kafe.ChargeRequestResult result) => result switch
        {
            Kafe.ChargeRequestResult.NotSellable => L.i["Charge_ResultNotSellable"],
            Kafe.ChargeRequestResult.AlreadyOwned => L.i["Charge_ResultAlreadyOwned"],
            Kafe.ChargeRequestResult.Insufficient => L.i["Charge_ResultInsufficient"],
            Kafe.ChargeRequestResult.NoRoomWhileInUse => L.i["Charge_ResultNoRoom"],
            Kafe.ChargeRequestResult.NotActivated => L.i["Charge_ResultNotActivated"],
            _ => getResultMessage(result)
        };

        /// <summary>
        /// Unlisted codes, DbError and NotCancelable included, all map to the generic failure text.
        /// </summary>
        private static string getResultMessage(Kafe.ChargeRequestResult result) => result switch
        {
            Kafe.ChargeRequestResult.TooMany => L.i["Charge_ResultTooMany"],
            Kafe.ChargeRequestResult.Throttled => L.i["Charge_ResultThrottled"],
            Kafe.ChargeRequestResult.InvalidRequest => L.i["Charge_ResultInvalidAmount"],
            Kafe.ChargeRequestResult.SeatNotFound => L.i["Charge_SeatNotFound"],
            Kafe.ChargeRequestResult.Forbidden => L.i["Charge_ResultForbidden"],
            _ => L.i["Charge_ResultFailed"]
        };

        // ===== Waiting entry =====

        private void enterWaiting(string chargeId, string subject)
        {
            // Swaps the selection UI for the wait panel and hides submit, so no second request can
            // be filed.
            selectPanel.Visibility = Visibility.Collapsed;
            waitPanel.Visibility = Visibility.Visible;
            submitButton.Visibility = Visibility.Collapsed;
            waitAmountText.Text = subject;
            waitStateText.Text = L.i["Charge_Requested"];
            hideMessage();
            // Set last. An empty id means the window shows waiting but will not cancel anything on
            // close.
            _watchingId = chargeId;
        }

        /// <summary>
        /// Clears the watched id first, so a later close or resolution no longer refers to the old
        /// request.
        /// </summary>
        private void enterSelecting()
        {
            _watchingId = "";
            selectPanel.Visibility = Visibility.Visible;
            waitPanel.Visibility = Visibility.Collapsed;
            submitButton.Visibility = Visibility.Visible;
            setAmount(0);
            updateSubmitButton();
        }

        // ===== Updates =====

        private void onListChanged(List<ChargeRequestInfo> list) => renderHistory(list);

        /// <summary>
        /// Rebuilds the history list on each watcher update and then syncs the wait panel with
        /// whichever request is open.
        /// </summary>
        private void renderHistory(List<ChargeRequestInfo> list)
        {
            var items = new List<ChargeHistoryItem>(list.Count);
            foreach (var i in list)
            {
                items.Add(new ChargeHistoryItem
                {
                    chargeId = i.chargeId,
                    timeText = ServerClock.toStoreTime(i.requestedAtMs).ToString("HH:mm"),
                    subjectText = i.getSubjectText(),
                    kindText = L.i[i.isCombo() ? "Charge_TabCombo" : "Charge_Title"],
                    stateText = Kafe.ChargeRequestStates.getName(i.state),
                    stateBrush = i.state switch
                    {
                        Kafe.ChargeRequestState.Approved => _okBrush,
                        Kafe.ChargeRequestState.Rejected => _failBrush,
                        Kafe.ChargeRequestState.Pending or Kafe.ChargeRequestState.Approving => _waitBrush,
                        _ => _mutedBrush
                    },
                    cancelVisibility = i.canCancel() ? Visibility.Visible : Visibility.Collapsed
                });
            }
            // A new list is assigned each time rather than changed in place, so the ItemsControl
            // rebinds.
            historyItems.ItemsSource = items;
            historyPanel.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            // If request opened outside this window (record after reload), handle it same way.
            var open = list.FirstOrDefault(i => i.isOpen());
            // The wait panel's visibility stands in for the waiting state.
            bool isWaiting = waitPanel.Visibility == Visibility.Visible;
            if (open == null)
            {
                // The open request is gone, so the window returns to selection; onResolved may
                // already have done this.
                if (isWaiting) enterSelecting();
                return;
            }
            // Enters waiting when idle, or fills in a missing id; an existing non-empty watched id
            // is kept even if it differs.
            if (!isWaiting || _watchingId.Length == 0) enterWaiting(open.chargeId, open.getSubjectText());
        }

        private async void onCancelRequestClick(object sender, RoutedEventArgs e)
        {
            // The cancel button's Tag carries its ChargeHistoryItem.
            if (sender is not Button { Tag: ChargeHistoryItem item }) return;
            if (_isSending) return;
            if (!Alert.confirm(this, L.i.f("Charge_CancelConfirmFormat", item.subjectText), L.i["Charge_CancelTitle"])) return;

            _isSending = true;
            try
            {
                var result = await Busy.runAsync(this, L.i["Charge_BusyCanceling"],
                    () => ChargeRequestWatcher.cancelAsync(item.chargeId));

                // NotCancelable means the request has already moved past the point where it can be
                // cancelled.
                if (result == Kafe.ChargeRequestResult.NotCancelable)
                {
                    showMessage(L.i["Charge_CancelTooLate"], _failBrush);
                    return;
                }
                if (result != Kafe.ChargeRequestResult.Ok)
                {
                    showMessage(L.i["Charge_CancelFailed"], _failBrush);
                    return;
                }
                // Only cancelling the request this window is waiting on sends it back to
                // selection.
                if (item.chargeId == _watchingId) enterSelecting();    // back to selection
            }
            finally
            {
                _isSending = false;
            }
        }

        /// <summary>
        /// Any approved request closes the window, whether or not it is the watched one.
        /// </summary>
        private void onResolved(ChargeRequestInfo info)
        {
            if (info.state == Kafe.ChargeRequestState.Approved)
            {
                isApproved = true;
                isComboApproved = info.isCombo();
                approvedAmount = info.getDisplayAmount();
                Close();    // closes and hands the result back to the caller
                return;
            }
            // Rejected or expired outcomes are reported only for the watched request.
            if (info.chargeId != _watchingId) return;

            showMessage(info.state == Kafe.ChargeRequestState.Rejected
                ? L.i["Charge_Rejected"] : L.i["Charge_Expired"], _failBrush);
            enterSelecting();
        }

        // ===== Countdown (wait-balance mode) =====

        private void startTimer()
        {
            // Ticks once a second, plus one immediate tick so the countdown text is right from the
            // first frame.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (_, _) => tick();
            _timer.Start();
            tick();
        }

        private void stopTimer()
        {
            // Dropping the reference lets enterSessionWait tell whether a timer is running.
            _timer?.Stop();
            _timer = null;
        }

        private void tick()
        {
            // Session-wait mode takes priority over the wait-for-balance deadline whenever both
            // are set.
            if (_sessionWaitDeadline != null)
            {
                tickSessionWait(_sessionWaitDeadline());
                return;
            }

            // Example: 95,400 ms left rounds up to 96 s and shows 1:36. At zero or below the
            // window closes without approval.
            int left = (int)Math.Ceiling((_deadlineTick - Environment.TickCount64) / 1000.0);
            if (left <= 0)
            {
                Close();     // close even if top-up remains; caller may not have balance to continue
                return;
            }

            countdownText.Text = L.i.f("Charge_CountdownMinFormat", left / 60, left % 60);
            // Above 30 s only the minutes format is shown; in the last 30 s it switches to red
            // seconds and offers a single extension.
            if (left > _warnSeconds) return;

            countdownText.Foreground = _failBrush;
            countdownText.Text = L.i.f("Charge_CountdownSecFormat", left);
            if (!_isExtended)
                extendButton.Visibility = Visibility.Visible;
        }

        private void onExtendClick(object sender, RoutedEventArgs e)
        {
            _isExtended = true;
            // The extension restarts the full waitMinutes from now instead of adding to the
            // remaining time.
            _deadlineTick = Environment.TickCount64 + _waitMinutes * 60_000L;
            extendButton.Visibility = Visibility.Collapsed;
            // tick only ever sets red, so the grey colour has to be restored here.
            countdownText.Foreground = _mutedBrush;
            tick();
        }

        // ===== Message =====

        private void showMessage(string message, Brush brush)
        {
            // One shared message line; the brush marks it as success or failure.
            messageText.Text = message;
            messageText.Foreground = brush;
            messageText.Visibility = Visibility.Visible;
        }

        private void hideMessage() => messageText.Visibility = Visibility.Collapsed;

        private void onCloseClick(object sender, RoutedEventArgs e) => tryClose();

        private void onPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While a request is in flight every key is swallowed, so Esc cannot close the window
            // mid-request.
            if (_isSending) { e.Handled = true; return; }
            if (e.Key == Key.Escape) tryClose();    // Esc closes; if waiting, asks cancel confirm first
        }
    }
}
