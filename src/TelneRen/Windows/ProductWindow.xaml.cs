/*
 * Shows the products fetched with the session token and lets the user build a cart of product
 * lines, each with optional side choices, then send it as an order with a chosen pay method.
 * Loading asks for the product list, and build turns it into cards plus a side map that cards,
 * cart lines and the side overlay all share. From then on, applyFilter decides which cards are
 * shown and which images are queued. Every cart change is checked by canPlace, and updateCart then
 * recomputes the totals, the pay-method hint and the order button. A NotSellable reply triggers a
 * fresh list fetch that trims the cart to the new stock. A static reference to the loaded instance
 * lets closeIfOpen close it without asking.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TelneRen.Controls;
using TelneRen.Models;
using TelneRen.Utils;

namespace TelneRen.Windows;

public partial class ProductWindow : Window
{
    /// <summary>
    /// Set true on Loaded and false on Closed, so it tracks a shown window rather than a
    /// constructed one.
    /// </summary>
    public static bool isOpen { get; private set; }

    private readonly string _sessionToken;
    private readonly ProductImageCache _imageCache;
    /// <summary>
    /// Ordinal map keyed by sideId. upsertSide updates entries in place, so cards, options and this
    /// map keep pointing at the same SideItem objects across refreshes. Sides that stop being
    /// offered stay here with orderableQty set to 0.
    /// </summary>
    private readonly Dictionary<string, SideItem> _sideMap = new(StringComparer.Ordinal);
    /// <summary>
    /// Options for the overlay currently open. The list is replaced on each open and emptied on
    /// close, and its PropertyChanged handlers are attached only while it is open.
    /// </summary>
    private List<SideOptionItem> _sideOptions = new();

    /// <summary>
    /// Cards in server order. Their sortIndex records that order for the default sort and for price
    /// ties.
    /// </summary>
    private readonly List<ProductCard> _allCards = new();
    /// <summary>
    /// productId lookup used by image loads, cart checks and the stock refresh. A repeated
    /// productId overwrites the earlier map entry, while both cards stay in _allCards.
    /// </summary>
    private readonly Dictionary<string, ProductCard> _cardMap = new();
    /// <summary>
    /// Bound to cartItems in the constructor. Each change to it is followed by updateCart, so the
    /// totals and the order button stay in step.
    /// </summary>
    private readonly ObservableCollection<CartItem> _cart = new();

    /// <summary>
    /// False until build finishes, so selection, sort and search events raised during setup do not
    /// filter a half-built list.
    /// </summary>
    private bool _isLoaded;
    /// <summary>
    /// Once true, onClosing lets the close through without a prompt and close() returns at once.
    /// </summary>
    private bool _isClosing;

    /// <summary>
    /// Created only when some card has order-block ranges. Once created, it is reused and only
    /// stopped in onClosed.
    /// </summary>
    private DispatcherTimer? _orderBlockTimer;
    /// <summary>
    /// Store minute of day at the last order-block evaluation; -1 before the first one.
    /// </summary>
    private int _orderBlockMinute = -1;

    /// <summary>
    /// True while an order or cancel request is in flight. Cart handlers return early and
    /// updateCart disables the order button.
    /// </summary>
    private bool _isOrdering;

    public static void closeIfOpen()
    {
        // _current is only set between Loaded and Closed, so an instance that was never shown is
        // not affected. ask=false marks closing first, so onClosing skips the cart confirmation.
        _current?.close(false);        // 재확인 없이
    }

    /// <summary>
    /// The overlay counts as open exactly while _sideCard is set; closeSideOverlay clears it.
    /// </summary>
    private bool isSideOverlayOpen => _sideCard is not null;

    private ProductCard? _sideCard;
    private CartItem? _sideEditLine;          // null = 신규 추가, non-null = 이 줄의 사이드 교체
    /// <summary>
    /// Passed to the image cache as its decode width.
    /// </summary>
    private const int _decodePixelWidth = 424;

    /// <summary>
    /// The loaded instance. onClosed clears it only if it still points here, so a newer window's
    /// reference is kept.
    /// </summary>
    private static ProductWindow? _current;

    public ProductWindow(string sessionToken)
    {
        InitializeComponent();
        _sessionToken = sessionToken;
        // The cache is given the session token. Its loaded event routes each bitmap to a card or a
        // side through onImageLoaded, and onClosed detaches the handler and stops the cache.
        _imageCache = new ProductImageCache(sessionToken, _decodePixelWidth);
        _imageCache.loaded += onImageLoaded;

        cartItems.ItemsSource = _cart;
        storeNameText.Text = Store.current?.name ?? "";
        PayMethodChoice.apply(methodCash, methodBank, methodCard, methodWallet);
        // Runs before any product exists, so the total shows 0 and the order button starts
        // disabled with the empty-cart hint.
        updateCart();

        // A static event holds this handler and, through it, the window, so onClosed removes it.
        ProductOrderWatcher.listChanged += onOrderListChanged;

        Loaded += onLoaded;
        Closing += onClosing;
        Closed += onClosed;
    }

    /// <summary>
    /// The handler is async void because it is an event handler. The watcher's cached list is
    /// rendered first, so existing orders appear before any refresh returns.
    /// </summary>
    private async void onLoaded(object sender, RoutedEventArgs e)
    {
        isOpen = true;
        _current = this;
        renderMyOrders(ProductOrderWatcher.list);
        updateCart();
        // The call is not awaited, so the order refresh runs alongside the product list load; its
        // results arrive through listChanged.
        ProductOrderWatcher.refreshAsync();        // await 전에 띄운다.
        await loadAsync();
    }

    /// <summary>
    /// Both the order panel and the cart state are redrawn from the watcher's list; updateCart
    /// picks up the watcher's wallet value through updateMethod.
    /// </summary>
    private void onOrderListChanged(List<Wmsc.ProductOrderInfo> list)
    {
        renderMyOrders(list);
        updateCart();        // 주문 가능 상태에 즉시 반영
    }

    private void onClosed(object? sender, EventArgs e)
    {
        // Detach the handler before stopping the cache, so a bitmap finishing late does not reach
        // this closed window.
        _imageCache.loaded -= onImageLoaded;
        _imageCache.stop();
        ProductOrderWatcher.listChanged -= onOrderListChanged;
        _orderBlockTimer?.Stop();
        isOpen = false;
        if (ReferenceEquals(_current, this))
        {
            _current = null;
        }
    }

    /// <summary>
    /// ask=false면 장바구니가 있어도 묻지 않고 닫는다.
    /// </summary>
    private void close(bool ask = true)
    {
        // A second close request made while closing is ignored.
        if (_isClosing)
        {
            return;
        }
        // With ask left true the flag stays false, so onClosing runs its confirmation.
        if (!ask)
        {
            _isClosing = true;
        }
        Close();
    }

    private void onClosing(object? sender, CancelEventArgs e)
    {
        // Set by close(false) or by an earlier pass through this handler.
        if (_isClosing)
        {
            return;
        }
        // An empty cart closes without a prompt.
        if (_cart.Count == 0)
        {
            _isClosing = true;
            return;
        }
        // Declining cancels the close and leaves _isClosing false, so the next close attempt asks
        // again.
        if (!Alert.confirm(this, L.i["Product_CloseConfirm"], L.i["Product_Title"]))
        {
            e.Cancel = true;
            return;
        }
        _isClosing = true;
    }

    private async Task loadAsync()
    {
        // Busy.runAsync wraps the list request with a busy message tied to this window.
        var pair = await Busy.runAsync(this, L.i["Product_BusyLoading"], () => Wmsc.productListAsync(_sessionToken));
        // The positional pattern fails when pair is null, which is shown as not connected; nothing
        // is built in that case.
        if (pair is not (var result, var info))
        {
            showEmpty(L.i["Product_NotConnected"]);
            return;
        }
        // Only Ok builds cards. The other results show an empty-state message and log the result.
        // _isLoaded stays false, so later category, sort and search events do nothing.
        switch (result)
        {
            case Kafe.ClientProductListResult.Ok:
                build(info);
                return;
            case Kafe.ClientProductListResult.Forbidden:
                showEmpty(L.i["Product_ListForbidden"]);
                wLibrary.wLogger.log($"[Product] The product list request failed. (result={result})");
                return;
            case Kafe.ClientProductListResult.SeatNotFound:
                showEmpty(L.i["Product_ListSeatNotFound"]);
                wLibrary.wLogger.log($"[Product] The product list request failed. (result={result})");
                return;
            default:
                showEmpty(L.i["Product_ListFailed"]);
                wLibrary.wLogger.log($"[Product] The product list request failed. (result={result})");
                return;
        }
    }

    private void build(Wmsc.ProductListInfo info)
    {
        // Unit id to name map. Units with an empty id are skipped, and a repeated id keeps the
        // last name.
        var unitNames = new Dictionary<string, string>();
        foreach (var p in info.units)
        {
            if (string.IsNullOrEmpty(p._id))
            {
                continue;
            }
            unitNames[p._id] = p.name;
        }

        // Counts only the products that are kept, giving 0, 1, 2… in server order for sortIndex.
        int index = 0;
        foreach (var p in info.products)
        {
            if (string.IsNullOrEmpty(p.productId))
            {
                continue;
            }
            // unitName is blank when the product has no unitId or the id is not among the units.
            // categoryIds becomes an ordinal set for the Contains checks in applyFilter and
            // buildCategories.
            var card = new ProductCard
            {
                productId = p.productId,
                name = p.name,
                description = p.description,
                listPrice = p.listPrice,
                discount = p.discount,
                salePrice = p.salePrice,
                unitName = (!string.IsNullOrEmpty(p.unitId) && unitNames.TryGetValue(p.unitId, out var u)) ? u : "",
                hasImage = p.hasImage,
                imageRevision = p.imageRevision,
                categoryIds = new HashSet<string>(p.categoryIds, StringComparer.Ordinal),
                sortIndex = index++,
                orderableQty = p.orderableQty,
                orderBlockRanges = p.orderBlockRanges
            };
            _allCards.Add(card);
            _cardMap[card.productId] = card;
        }

        // Sides are applied after every card exists, because applySides finds cards by productId.
        applySides(info, unitNames);
        // Order-block state is evaluated at the current store minute before the first filter, so
        // the first display already shows it.
        applyOrderBlockAll();
        // Starts the 5-second timer only if some card has ranges.
        ensureOrderBlockTimer();

        // 모두 비어 있다면 행 자체를 숨겨 찌그러진 흔적을 남기지 않는다.
        bool anyDescription = _allCards.Any(i => !string.IsNullOrWhiteSpace(i.description));
        // The discount row shows on every card when at least one card has a discount above 0, and
        // on none otherwise.
        bool anyDiscount = _allCards.Any(i => i.discount > 0);
        foreach (var card in _allCards)
        {
            card.showDescriptionRow = anyDescription;
            card.showDiscountRow = anyDiscount;
        }

        // Runs while _isLoaded is still false, so selecting the first category does not trigger
        // applyFilter; the filter is then applied once explicitly.
        buildCategories(info.categories);
        _isLoaded = true;
        applyFilter();
        // Runs after applyFilter has queued the visible images.
        sweepImages();
    }

    private void applySides(Wmsc.ProductListInfo info, Dictionary<string, string> unitNames)
    {
        foreach (var p in info.products)
        {
            if (_cardMap.TryGetValue(p.productId, out var card))
            {
                // Each card's side list holds the shared SideItem from upsertSide. Two products
                // offering the same sideId therefore share one SideItem and its stock.
                card.sides = p.sides.Select(i => upsertSide(i, unitNames)).ToList();
            }
        }
    }

    // 카테고리 순서는 서버가 준 배열 순서 그대로.
    private void buildCategories(List<Wmsc.ProductNameInfo> categories)
    {
        // 상품이 하나 이상 붙은 카테고리만 만든다.
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var card in _allCards)
        {
            foreach (var id in card.categoryIds)
            {
                used.Add(id);
            }
        }

        var items = new List<ProductCategoryItem>();
        foreach (var category in categories)
        {
            // Categories with an empty id, and categories with no card, get no entry.
            if (category._id.Length <= 0 || !used.Contains(category._id))
            {
                continue;
            }
            items.Add(new ProductCategoryItem
            {
                _id = category._id,
                name = category.name
            });
        }

        // When items is empty nothing is selected, categoryId in applyFilter is "", and all cards
        // show. Otherwise the first category is preselected, so the initial view is that category
        // only.
        categoryList.ItemsSource = items;
        if (items.Count > 0)
        {
            categoryList.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// 살아 있는 상품·사이드의 이미지만 남기고 캐시를 정리한다.
    /// </summary>
    private void sweepImages()
    {
        var alive = new Dictionary<string, long>(StringComparer.Ordinal);    // id → revision
        foreach (var card in _allCards)
        {
            // Only images with a positive revision count as alive; ids seen twice keep the last
            // revision.
            if (card.hasImage && card.imageRevision > 0)
            {
                alive[card.productId] = card.imageRevision;
            }
        }
        foreach (var item in _sideMap.Values)
        {
            if (item.hasImage && item.imageRevision > 0)
            {
                alive[item.sideId] = item.imageRevision;
            }
        }
        // No sweep runs when no card or side has an image.
        if (alive.Count == 0)
        {
            return;
        }
        // Runs on a pool thread as fire-and-forget; its result and any exception are not observed
        // here.
        _ = Task.Run(() => ProductImageCache.sweep(alive));
    }

    private void onCategoryChanged(object sender, SelectionChangedEventArgs e)
    {
        // Guards selection changes raised while the list is being built or after a failed load.
        if (!_isLoaded)
        {
            return;
        }
        applyFilter();
    }

    private void onSortChanged(object sender, RoutedEventArgs e)
    {
        if (!_isLoaded)
        {
            return;
        }
        applyFilter();
    }

    private void onSearchChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder is updated even before the load, so it tracks typing at all times.
        searchPlaceholder.Visibility = searchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (!_isLoaded)
        {
            return;
        }
        applyFilter();
    }

    private void applyFilter()
    {
        // No selected category gives "", which turns the category filter off.
        var categoryId = (categoryList.SelectedItem as ProductCategoryItem)?._id ?? "";
        var keyword = searchBox.Text.Trim();

        var filtered = new List<ProductCard>();
        foreach (var card in _allCards)
        {
            if (categoryId.Length > 0 && !card.categoryIds.Contains(categoryId))
            {
                continue;
            }
            // Case-insensitive substring match on the name in the current culture, using the
            // trimmed keyword; a blank keyword matches every card.
            if (keyword.Length > 0 && !card.name.Contains(keyword, StringComparison.CurrentCultureIgnoreCase))
            {
                continue;
            }
            filtered.Add(card);
        }

        sort(filtered);

        productItems.ItemsSource = filtered;
        // Shows the plain count when nothing is filtered out, and filtered of total otherwise; for
        // example "3 of 12".
        countText.Text = filtered.Count == _allCards.Count
            ? L.i.f("Product_CountFormat", filtered.Count)
            : L.i.f("Product_CountOfTotalFormat", filtered.Count, _allCards.Count);

        if (filtered.Count == 0)
        {
            // Tells apart a store with no products on sale from a filter with no match.
            showEmpty(_allCards.Count == 0 ? L.i["Product_NoneOnSale"] : L.i["Product_NoneMatched"]);
        }
        else
        {
            emptyText.Visibility = Visibility.Collapsed;
        }

        // Only images for the filtered cards are queued, so hidden cards do not take queue slots.
        requestImages(filtered);
    }

    private void sort(List<ProductCard> cards)
    {
        // Equal prices fall back to sortIndex, so the order is deterministic. For example, prices
        // 30, 20, 20 with sortIndex 0, 1, 2 sort ascending as 1, 2, 0.
        if (sortPriceAsc.IsChecked == true)
        {
            cards.Sort((a, b) => a.salePrice == b.salePrice ? a.sortIndex.CompareTo(b.sortIndex) : a.salePrice.CompareTo(b.salePrice));
            return;
        }
        if (sortPriceDesc.IsChecked == true)
        {
            cards.Sort((a, b) => a.salePrice == b.salePrice ? a.sortIndex.CompareTo(b.sortIndex) : b.salePrice.CompareTo(a.salePrice));
            return;
        }
        // No price sort checked gives server order.
        cards.Sort((a, b) => a.sortIndex.CompareTo(b.sortIndex));
    }

    private void showEmpty(string message)
    {
        emptyText.Text = message;
        emptyText.Visibility = Visibility.Visible;
    }

    // 현재 필터에 걸린 카드만 큐에 적재한다.
    private void requestImages(List<ProductCard> cards)
    {
        var list = new List<(string productId, long revision)>();
        foreach (var card in cards)
        {
            // Cards whose bitmap is already set, or that have no image revision, are skipped.
            if (card.hasImage && card.imageRevision > 0 && card.image is null)
            {
                list.Add((card.productId, card.imageRevision));
            }
        }
        if (list.Count == 0)
        {
            return;
        }
        _imageCache.enqueue(list, promote: true);
    }

    private void onImageLoaded(string productId, BitmapImage image)
    {
        // Product ids are tried first, so a side whose id equals a product id would not receive
        // the image.
        if (_cardMap.TryGetValue(productId, out var card))
        {
            card.image = image;
            return;
        }
        if (_sideMap.TryGetValue(productId, out var item))     // sideId도 같은 캐시를 쓴다
        {
            item.image = image;
        }
    }

    private static int getStoreMinute()
    {
        // Minute of day in store time, derived from the server clock rather than the local clock.
        return Kafe.OrderBlockTime.toMinuteOfDay(ServerClock.toStoreTime(ServerClock.nowMs()));
    }

    private void applyOrderBlockAll()
    {
        int minute = getStoreMinute();
        // Recorded so the timer can skip ticks within the same minute.
        _orderBlockMinute = minute;
        foreach (var card in _allCards)
        {
            card.applyOrderBlock(minute);
        }
    }

    /// <summary>
    /// 시간대 제한이 있는 상품이 있을 때만, 5초마다 서버 시각 기준으로 주문 가능 표시를 다시 매긴다.
    /// </summary>
    private void ensureOrderBlockTimer()
    {
        // Idempotent: a second call, including one from refreshStockAsync, does not add another
        // timer.
        if (_orderBlockTimer is not null)
        {
            return;
        }
        // Returns when no card has ranges; the timer is created later if a refresh brings ranges
        // in.
        if (!_allCards.Any(i => i.orderBlockRanges.Count > 0))
        {
            return;
        }
        _orderBlockTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        _orderBlockTimer.Tick += onOrderBlockTick;
        _orderBlockTimer.Start();
    }

    private void onOrderBlockTick(object? sender, EventArgs e)
    {
        // Ticks every 5 seconds, but cards are re-evaluated only when the store minute changes.
        if (getStoreMinute() == _orderBlockMinute)
        {
            return;
        }
        applyOrderBlockAll();
    }

    /// <summary>전송 전 재확인 — 주문 불가 시간대에 걸린 줄을 장바구니에서 뺀다.</summary>
    private bool removeOrderBlockedFromCart()
    {
        applyOrderBlockAll();        // 사이클이 바뀌었을 수 있으니 먼저 서버 시각에 맞춘다
        var lines = new List<string>();
        // Iterates over a copy because lines are removed in the loop. Lines whose product is no
        // longer in _cardMap are kept.
        foreach (var item in _cart.ToList())
        {
            if (!_cardMap.TryGetValue(item.productId, out var card) || !card.isOrderBlocked)
            {
                continue;
            }
            _cart.Remove(item);
            lines.Add("· " + item.name);
        }
        if (lines.Count == 0)
        {
            // A true result makes onOrderClick stop, so the user sees the trimmed cart and the
            // notice before ordering again.
            return false;
        }
        wLibrary.wLogger.log($"[Order] Removed cart lines in the order-block time. (lines={lines.Count})");
        updateCart();
        Alert.info(this, L.i.f("Product_OrderBlockedRemovedFormat", string.Join("\n", lines)), L.i["Product_Title"]);
        return true;
    }

    private void onAddToCartClick(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while a request is in flight.
        if (sender is not Button button || button.Tag is not ProductCard card || _isOrdering)
        {
            return;
        }
        if (card.isSoldOut || card.isOrderBlocked)
        {
            return;
        }
        // Counts every cart line of this product, whatever its sides. For example, with
        // orderableQty 3 and lines of 2 and 1, the add is refused with a warning.
        if (getCartQty(card.productId) >= card.orderableQty)
        {
            warnStockLimit(card);
            return;
        }
        // Products with sides go through the overlay, and the cart is changed only on confirm.
        if (card.sides.Count > 0)
        {
            openSideOverlay(card);
            return;
        }
        addOrMerge(card, new List<CartSide>());
    }

    private void onIncreaseClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not CartItem item || _isOrdering)
        {
            return;
        }
        // A product missing from the map can happen after a refresh drops it.
        var card = _cardMap.GetValueOrDefault(item.productId);
        if (card is null)
        {
            // For an unknown product only the 99-per-line cap applies.
            if (item.quantity < 99)
            {
                item.quantity++;
                updateCart();
            }
            return;
        }
        // canPlace excludes this line from the cart sums, so its old quantity is not counted twice
        // against stock. Its sides are rechecked at the new quantity.
        if (!canPlace(item, card, item.quantity + 1, item.sides, warn: true))
        {
            return;
        }
        item.quantity++;
        updateCart();
    }

    private void warnStockLimit(ProductCard card)
    {
        // Order blocking is reported instead of a stock message.
        if (card.isOrderBlocked)
        {
            // 무엇이 막았는지만 알린다.
            Alert.info(this, L.i["Product_OrderBlockedNow"], L.i["Product_Title"]);
            return;
        }
        if (card.maxQuantity >= 99)
        {
            // 줄 수 한도(99)에 막히는 것이지 재고는 아직 있다 — "재고 부족"이라 말하지 않는다.
            return;
        }
        Alert.info(this, L.i["Product_StockShortage"], L.i["Product_Title"]);
    }

    private void onDecreaseClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not CartItem item || _isOrdering)
        {
            return;
        }
        // Going below 1 removes the line rather than keeping a zero-quantity line.
        if (item.quantity <= 1)
        {
            _cart.Remove(item);
        }
        else
        {
            item.quantity--;
        }
        updateCart();
    }

    private void onRemoveCartItemClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not CartItem item || _isOrdering)
        {
            return;
        }
        _cart.Remove(item);
        updateCart();
    }

    private void updateCart()
    {
        long total = 0;
        int quantity = 0;
        foreach (var item in _cart)
        {
            // Sums each line's subtotal; the same sum is recomputed in onMethodChanged and
            // buildConfirmTailText.
            total += item.subtotal;
            quantity += item.quantity;
        }
        totalText.Text = Kafe.Money.format(total) + " ₫";
        cartCountText.Text = L.i.f("Product_CartCountFormat", quantity);
        cartEmptyText.Visibility = _cart.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        updateMethod(total);

        // Disabled while sending or when the cart is empty. The hint text has three matching
        // states.
        orderButton.IsEnabled = !_isOrdering && _cart.Count > 0;
        orderHintText.Text = _isOrdering ? L.i["Product_HintSending"] : _cart.Count == 0 ? L.i["Product_CartEmpty"] : L.i["Product_HintReady"];
    }

    private void updateMethod(long total)
    {
        long main = ProductOrderWatcher.walletMain;
        // Wallet is allowed only for a positive total that walletMain covers. For example, total
        // 50,000 with main 40,000 disables it.
        bool enough = total > 0 && main >= total;
        methodWallet.IsEnabled = enough;
        // If wallet was selected but no longer fits, selection moves to the first of cash, bank
        // and card via checkFirst.
        if (!enough && methodWallet.IsChecked == true)
        {
            PayMethodChoice.checkFirst(methodCash, methodBank, methodCard);
        }
        // Empty when the wallet option is hidden. Otherwise the text says the amount will be
        // deducted, can be used, or cannot be used.
        methodHintText.Text = methodWallet.Visibility != Visibility.Visible
            ? ""
            : methodWallet.IsChecked == true
                ? L.i.f("Product_WalletDeductFormat", Kafe.Money.format(main))
                : enough
                    ? L.i.f("Product_WalletUsableFormat", Kafe.Money.format(main))
                    : L.i.f("Product_WalletBonusUnusableFormat", Kafe.Money.format(main));
    }

    private void onMethodChanged(object sender, RoutedEventArgs e)
    {
        // Checked events can fire during InitializeComponent, before later named elements are
        // assigned.
        if (methodHintText is null)
        {
            return;
        }
        long total = 0;
        foreach (var item in _cart)
        {
            total += item.subtotal;
        }
        updateMethod(total);
    }

    private Kafe.PayMethod getMethod()
    {
        if (methodBank.IsChecked == true)
        {
            return Kafe.PayMethod.Bank;
        }
        if (methodCard.IsChecked == true)
        {
            return Kafe.PayMethod.Card;
        }
        if (methodWallet.IsChecked == true)
        {
            return Kafe.PayMethod.Wallet;
        }
        // Cash is the fallback when none of the other options is checked.
        return Kafe.PayMethod.Cash;
    }

    private async void onOrderClick(object sender, RoutedEventArgs e)
    {
        if (_isOrdering || _cart.Count == 0)
        {
            return;
        }
        // Refuses before anything else when five or more seat orders are still open. Other order
        // kinds do not count.
        int openCount = ProductOrderWatcher.list.Count(i => i.isOpen() && i.kind == Kafe.ProductOrderKind.SeatOrder);
        if (openCount >= 5)
        {
            Alert.info(this, L.i.f("Product_TooManyOpenFormat", openCount), L.i["Product_Title"]);
            return;
        }

        // Lines in an order-block time are removed and the click ends, so nothing blocked is sent.
        if (removeOrderBlockedFromCart())
        {
            return;
        }

        // The request lines are a snapshot of the cart, with each side given as sideId and
        // per-unit count.
        var lineList = _cart.Select(i => new Wmsc.OrderLineRequest(i.productId, i.quantity, i.sides.Select(s => (s.sideId, s.perUnit)).ToList())).ToList();
        var method = getMethod();
        string confirmText = L.i.f("Product_OrderConfirmFormat", buildCartText(), buildConfirmTailText(method));
        if (!Alert.confirm(this, confirmText, L.i["Product_Title"]))
        {
            return;
        }

        // From here until finally, cart edits and a second order are blocked, and updateCart shows
        // the sending hint.
        _isOrdering = true;
        updateCart();
        try
        {
            var result = await ProductOrderWatcher.orderAsync(lineList, method);
            if (result == Kafe.ProductOrderResult.Ok)
            {
                // On success only the cart is cleared; the finally block then refreshes totals and
                // re-enables the controls.
                _cart.Clear();
                return;
            }
            // On NotSellable, the stock is refetched. When the cart changed, the user has already
            // been told and the trimmed cart stays for another try; otherwise the result text is
            // shown.
            if (result == Kafe.ProductOrderResult.NotSellable && await refreshStockAsync())
            {
                return;
            }
            orderHintText.Text = getResultText(result);
        }
        catch (Exception ex)
        {
            wLibrary.wLogger.log(ex, "[Order] Failed to send an order.");
            orderHintText.Text = L.i["Product_SendFailed"];
        }
        finally
        {
            _isOrdering = false;
            updateCart();
        }
    }

    private async void onCancelOrderClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not MyOrderItem row)
        {
            return;
        }
        // Shares the in-flight flag with ordering, so a cancel and an order never run at once from
        // this window.
        if (_isOrdering)
        {
            return;
        }
        string confirmText = L.i.f("Product_CancelConfirmFormat", row.linesText);
        if (!Alert.confirm(this, confirmText, L.i["Product_CancelOrder"]))
        {
            return;
        }

        _isOrdering = true;
        updateCart();
        try
        {
            var result = await ProductOrderWatcher.cancelAsync(row.orderId);
            if (result != Kafe.ProductOrderResult.Ok)
            {
                // Success shows nothing here; order list updates come through listChanged.
                orderHintText.Text = getResultText(result);
            }
        }
        catch (Exception ex)
        {
            wLibrary.wLogger.log(ex, "[Order] Failed to cancel an order.");
            orderHintText.Text = L.i["Product_CancelFailed"];
        }
        finally
        {
            _isOrdering = false;
            updateCart();
        }
    }

    // 최신 재고·시간대로 장바구니를 맞춘다. 바뀌었으면 알리고 true.
    private async Task<bool> refreshStockAsync()
    {
        // Unlike loadAsync, there is no busy overlay, and a failed fetch quietly reports no
        // change.
        var pair = await Wmsc.productListAsync(_sessionToken);
        if (pair is not (Kafe.ClientProductListResult.Ok, var info))
        {
            return false;
        }
        foreach (var fresh in info.products)
        {
            // build와 달리 재고·시간대만 갱신한다.
            if (_cardMap.TryGetValue(fresh.productId, out var card))
            {
                card.orderableQty = fresh.orderableQty;
                card.orderBlockRanges = fresh.orderBlockRanges;
            }
        }
        refreshSides(info);
        applyOrderBlockAll();        // 새 정의를 서버 시각 기준으로 재평가
        ensureOrderBlockTimer();     // 갱신으로 시간대가 새로 생겨도 감시가 걸린다

        var changed = new List<string>();
        // Iterates over a copy because lines are removed. Sold-out lines are reported ahead of
        // blocked ones.
        foreach (var item in _cart.ToList())
        {
            if (!_cardMap.TryGetValue(item.productId, out var card))
            {
                continue;
            }
            if (card.isSoldOut)
            {
                _cart.Remove(item);
                changed.Add("· " + item.name + " → " + L.i["Product_SoldOut"]);
                continue;
            }
            if (card.isOrderBlocked)
            {
                _cart.Remove(item);
                changed.Add("· " + item.name + " → " + L.i["Product_OrderBlocked"]);
            }
        }
        // Runs after whole-line removals, so only the remaining lines share the stock.
        fitCartToStock(changed);
        if (changed.Count == 0)
        {
            return false;
        }
        wLibrary.wLogger.log($"[Order] Adjusted the cart to the remaining stock. (lines={changed.Count})");
        updateCart();
        Alert.info(this, L.i.f("Product_StockChangedFormat", string.Join("\n", changed)), L.i["Product_Title"]);
        return true;
    }

    // 재조회한 목록으로 사이드만 갱신한다.
    private void refreshSides(Wmsc.ProductListInfo info)
    {
        // Unit names are rebuilt from the fresh list, because build's map is not kept.
        var unitNames = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var p in info.units)
        {
            if (!string.IsNullOrEmpty(p._id))
            {
                unitNames[p._id] = p.name;
            }
        }
        var alive = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in info.products)
        {
            if (!_cardMap.TryGetValue(p.productId, out var card))
            {
                continue;
            }
            // upsertSide refreshes the shared SideItem objects in place.
            card.sides = p.sides.Select(i => upsertSide(i, unitNames)).ToList();
            foreach (var side in card.sides)
            {
                alive.Add(side.sideId);
            }
        }
        // A side offered by no product any more gets stock 0, so canPlace and fitCartToStock treat
        // it as unavailable.
        foreach (var side in _sideMap.Values)
        {
            if (!alive.Contains(side.sideId))
            {
                side.orderableQty = 0;        // 하나도 팔지 않는 사이드 — 줄에 있으면 재고 점검에서 걸린다
            }
        }
        foreach (var line in _cart)
        {
            // A line's side-edit button is enabled only while its product is known and still
            // offers sides.
            line.canEditSides = canEditSidesOf(line);
        }
    }

    private bool canEditSidesOf(CartItem item)
    {
        // False for products dropped from the map or products without sides.
        return _cardMap.TryGetValue(item.productId, out var card) && card.sides.Count > 0;
    }

    private SideItem upsertSide(Wmsc.SideInfo info, Dictionary<string, string> unitNames)
    {
        if (!_sideMap.TryGetValue(info.sideId, out var item))
        {
            item = new SideItem { sideId = info.sideId };
            _sideMap[info.sideId] = item;
        }
        item.name = info.name;
        item.salePrice = info.salePrice;
        item.unitName = (info.unitId.Length > 0 && unitNames.TryGetValue(info.unitId, out var u)) ? u : "";
        // An image revision or hasImage change clears the bitmap, so the old picture is not reused
        // for the new one.
        if (item.imageRevision != info.imageRevision || item.hasImage != info.hasImage)
        {
            item.image = null;        // 같은 id로 다른 그림 — 예전 비트맵을 채택하지 않는다
        }
        item.hasImage = info.hasImage;
        item.imageRevision = info.imageRevision;
        item.maxPerOrder = info.maxPerOrder;
        item.orderableQty = info.orderableQty;
        return item;
    }

    private int getCartQty(string productId, CartItem? except = null)
    {
        int quantity = 0;
        foreach (var line in _cart)
        {
            // except leaves out the line being changed, so the caller can add its new quantity
            // without double counting.
            if (ReferenceEquals(line, except) || !string.Equals(line.productId, productId, StringComparison.Ordinal))
            {
                continue;
            }
            quantity += line.quantity;
        }
        return quantity;
    }

    private long getCartSideQty(string sideId, CartItem? except = null)
    {
        long quantity = 0;
        foreach (var line in _cart)
        {
            if (ReferenceEquals(line, except))
            {
                continue;
            }
            foreach (var side in line.sides)
            {
                if (string.Equals(side.sideId, sideId, StringComparison.Ordinal))
                {
                    // Side use is per-unit count times the line quantity, computed in long. For
                    // example, perUnit 2 on a line of 3 uses 6.
                    quantity += (long)side.perUnit * line.quantity;
                }
            }
        }
        return quantity;
    }

    private bool canPlace(CartItem? line, ProductCard card, int quantity, IReadOnlyList<CartSide> sides, bool warn)
    {
        // Checks run in order: order block, the 99-per-line cap, product stock, then each side's
        // stock. The first failure decides, and warn controls whether it is reported.
        if (card.isOrderBlocked)
        {
            if (warn)
            {
                warnStockLimit(card);
            }
            return false;
        }
        if (quantity > 99)
        {
            return false;        // 줄 수 한도 — 메시지를 붙이지 않는다.
        }
        // Other lines of the product plus the proposed quantity must not exceed orderableQty.
        if (getCartQty(card.productId, line) + quantity > card.orderableQty)
        {
            if (warn)
            {
                warnStockLimit(card);
            }
            return false;
        }
        foreach (var picked in sides)
        {
            // A side missing from the map counts as stock 0, so any positive use fails.
            int stock = _sideMap.GetValueOrDefault(picked.sideId)?.orderableQty ?? 0;
            // For example, side stock 10 with 6 used by other lines fails for perUnit 2 at
            // quantity 3, since 6 + 6 = 12 exceeds 10.
            if (getCartSideQty(picked.sideId, line) + (long)picked.perUnit * quantity > stock)
            {
                if (warn)
                {
                    Alert.info(this, L.i.f("Product_SideStockShortageFormat", picked.name), L.i["Product_Title"]);
                }
                return false;
            }
        }
        return true;
    }

    private void addOrMerge(ProductCard card, List<CartSide> sides)
    {
        // Lines are matched by product and side key, so the same product with different sides
        // stays on separate lines.
        string key = CartItem.buildSideKey(sides);
        foreach (var line in _cart)
        {
            if (!string.Equals(line.productId, card.productId, StringComparison.Ordinal) || line.sideKey != key)
            {
                continue;
            }
            // The existing line's own sides are checked at one more unit, with that line excluded
            // from the sums.
            if (!canPlace(line, card, line.quantity + 1, line.sides, warn: true))
            {
                return;
            }
            line.quantity++;
            updateCart();
            return;
        }
        // The 20-line cap applies only to new lines; merging into an existing line is still
        // allowed.
        if (_cart.Count >= 20)
        {
            Alert.info(this, L.i.f("Product_CartMaxLinesFormat", 20), L.i["Product_Title"]);
            return;
        }
        if (!canPlace(null, card, 1, sides, warn: true))
        {
            return;
        }
        var item = new CartItem
        {
            productId = card.productId,
            name = card.name,
            unitName = card.unitName,
            unitPrice = card.salePrice
        };
        // sides is assigned only when non-empty; otherwise the CartItem keeps its own default.
        if (sides.Count > 0)
        {
            item.sides = sides;
        }
        item.canEditSides = card.sides.Count > 0;
        _cart.Add(item);
        updateCart();
    }

    // 사이드 교체. 대상 키에 같은 상품 줄이 있으면 합친다.
    private void applyLineSides(CartItem line, ProductCard card, List<CartSide> sides)
    {
        // The line may have been removed while the overlay was open, for example by a stock
        // refresh.
        if (!_cart.Contains(line))
        {
            return;
        }
        string key = CartItem.buildSideKey(sides);
        // Choosing the same sides as before changes nothing.
        if (key == line.sideKey)
        {
            return;
        }
        // The new sides are checked at the line's current quantity, with the line itself excluded.
        if (!canPlace(line, card, line.quantity, sides, warn: true))
        {
            return;
        }
        var target = _cart.FirstOrDefault(i => !ReferenceEquals(i, line) && string.Equals(i.productId, line.productId, StringComparison.Ordinal) && i.sideKey == key);
        // Merges into an existing line with the same target key only while the sum stays at or
        // below 99. Otherwise the sides are swapped in place, and two lines with the same key can
        // remain.
        if (target is not null && target.quantity + line.quantity <= 99)
        {
            target.quantity += line.quantity;
            _cart.Remove(line);
        }
        else
        {
            line.sides = sides;
        }
        updateCart();
    }

    // 바뀐 재고에 장바구니를 층층이 맞춘다 — 줄 → 사이드 합계(perUnit×qty).
    private void fitCartToStock(List<string> changed)
    {
        // Step 1: picks whose side this product no longer offers, or whose stock is 0 or less, are
        // dropped. Per-unit counts are capped at maxPerOrder; for example, 3 with a max of 2
        // becomes 2.
        foreach (var line in _cart.ToList())        // 1. 줄의 사이드가 품절·한도 미만으로 바뀌면 그 사이드만 조정
        {
            if (!_cardMap.TryGetValue(line.productId, out var card) || line.sides.Count == 0)
            {
                continue;
            }
            var bySide = card.sides.ToDictionary(i => i.sideId, StringComparer.Ordinal);
            var adjusted = new List<CartSide>();
            foreach (var picked in line.sides)
            {
                if (!bySide.TryGetValue(picked.sideId, out var fresh) || fresh.orderableQty <= 0)
                {
                    changed.Add($"· {line.name}: {picked.name} → {L.i["Product_SoldOut"]}");
                    continue;
                }
                int perUnit = Math.Min(picked.perUnit, fresh.maxPerOrder);
                if (perUnit != picked.perUnit)
                {
                    changed.Add($"· {line.name}: {picked.name} ×{perUnit}");
                }
                adjusted.Add(picked with { perUnit = perUnit });
            }
            // Sides are reassigned only when a pick was dropped or its count changed.
            if (adjusted.Count != line.sides.Count || adjusted.Where((s, i) => s.perUnit != line.sides[i].perUnit).Any())
            {
                line.sides = adjusted;
            }
        }

        // Step 2 hands out stock line by line in cart order. Quantity is the smallest of 99, the
        // product stock left, and floor(side stock left ÷ perUnit) for each side. For example,
        // product stock 5 with lines of 3 and 4 keeps 3 and cuts the second line to 2.
        var usedByProduct = new Dictionary<string, int>(StringComparer.Ordinal);  // 2. 상품 총수량 — 수량을 낮추며 점검
        var usedBySide = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var line in _cart.ToList())
        {
            if (!_cardMap.TryGetValue(line.productId, out var card))
            {
                continue;
            }
            int quantity = Math.Min(99, card.orderableQty - usedByProduct.GetValueOrDefault(line.productId));
            foreach (var picked in line.sides)
            {
                long sideStock = (_sideMap.GetValueOrDefault(picked.sideId)?.orderableQty ?? 0) - usedBySide.GetValueOrDefault(picked.sideId);
                // With side stock 7 and perUnit 2, at most 3 units fit. A perUnit of 0 or less
                // leaves the limit unchanged.
                quantity = (int)Math.Min(quantity, picked.perUnit <= 0 ? quantity : sideStock / picked.perUnit);
            }
            // Stock already overspent by earlier lines gives a negative result; it is floored to 0
            // and the line is removed.
            quantity = Math.Max(0, quantity);
            if (line.quantity > quantity)
            {
                if (quantity == 0)
                {
                    _cart.Remove(line);
                    changed.Add("· " + line.name + " → " + L.i["Product_SoldOut"]);
                    continue;
                }
                line.quantity = quantity;
                changed.Add("· " + line.name + " → " + quantity.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            // Records what this line now takes, so later lines see only what is left.
            usedByProduct[line.productId] = usedByProduct.GetValueOrDefault(line.productId) + line.quantity;
            foreach (var picked in line.sides)
            {
                usedBySide[picked.sideId] = usedBySide.GetValueOrDefault(picked.sideId) + (long)picked.perUnit * line.quantity;
            }
        }

        // Step 3: dropping sides in step 1 can give two lines the same key, so such lines are
        // merged when their sum is at most 99.
        for (int i = 0; i < _cart.Count; i++)                                       // 3. 같은 상품+같은 사이드 키 줄은 다시 합친다
        {
            // Counting j downward keeps RemoveAt from skipping the next line.
            for (int j = _cart.Count - 1; j > i; j--)
            {
                if (!string.Equals(_cart[i].productId, _cart[j].productId, StringComparison.Ordinal) || _cart[i].sideKey != _cart[j].sideKey)
                {
                    continue;
                }
                if (_cart[i].quantity + _cart[j].quantity > 99)
                {
                    continue;
                }
                _cart[i].quantity += _cart[j].quantity;
                _cart.RemoveAt(j);
            }
        }
    }

    // ── 사이드 선택 화면 ────────────────────────────────

    private void openSideOverlay(ProductCard card, CartItem? line = null)
    {
        _sideCard = card;
        _sideEditLine = line;
        // Editing uses the line's quantity, and a new add uses 1.
        int quantity = Math.Max(1, line?.quantity ?? 1);
        var current = line?.sides.ToDictionary(i => i.sideId, StringComparer.Ordinal) ?? new Dictionary<string, CartSide>(StringComparer.Ordinal);
        _sideOptions = card.sides.Select(side =>
        {
            long room = side.orderableQty - getCartSideQty(side.sideId, line);        // 이 줄을 뺀 남은 수량을 종류별로
            int kept = current.TryGetValue(side.sideId, out var picked) ? picked.perUnit : 0;   // 현재 줄의 선택은 항상 남겨 둔다
            // For example, stock 10 with 4 used by other lines and a line quantity of 3 gives room
            // 6, so 6 ÷ 3 = 2, capped by maxPerOrder. A current pick of 3 raises the max to 3.
            int max = Math.Max(kept, (int)Math.Clamp(room / quantity, 0, side.maxPerOrder));
            return new SideOptionItem { side = side, maxPerUnit = max, perUnit = kept };
        }).ToList();

        if (line is not null)        // 후보에서 빠진 사이드도 이미 골라 둔 것은 보이게 한다
        {
            foreach (var picked in line.sides)
            {
                if (card.sides.Any(i => i.sideId == picked.sideId) || !_sideMap.TryGetValue(picked.sideId, out var item))
                {
                    continue;
                }
                // A side no longer offered keeps its current count as the max, so the user can
                // only lower or drop it. Picks unknown to _sideMap are not shown.
                _sideOptions.Add(new SideOptionItem { side = item, maxPerUnit = picked.perUnit, perUnit = picked.perUnit });
            }
        }
        foreach (var option in _sideOptions)
        {
            // Handlers are attached so that count changes update the set price; closeSideOverlay
            // detaches them.
            option.PropertyChanged += onSideOptionChanged;
        }

        sideTitleText.Text = L.i[line is null ? "Product_SideTitle" : "Product_SideEdit"];
        sideConfirmButton.Content = L.i[line is null ? "Product_SideConfirm" : "Product_SideApply"];
        sideProductName.Text = card.name;
        sideProductImage.Source = card.image;
        // The placeholder shows while the card has no bitmap yet.
        sideProductPlaceholder.Visibility = card.image is null ? Visibility.Visible : Visibility.Collapsed;
        sideOptionItems.ItemsSource = _sideOptions;
        // The set price is computed before the overlay is shown.
        updateSideSetPrice();

        sideOverlay.Visibility = Visibility.Visible;

        var sidePending = card.sides.Where(i => i.hasImage && i.imageRevision > 0 && i.image is null)
            .Select(i => (i.sideId, i.imageRevision)).ToList();        // 보이는 사이드는 가장 먼저
        if (sidePending.Count > 0)
        {
            _imageCache.enqueue(sidePending, promote: true);
        }
    }

    private void closeSideOverlay()
    {
        // Handlers are detached before the list is dropped, so old options no longer call back
        // into the window.
        foreach (var option in _sideOptions)
        {
            option.PropertyChanged -= onSideOptionChanged;
        }
        _sideOptions = new List<SideOptionItem>();
        sideOptionItems.ItemsSource = null;
        sideOverlay.Visibility = Visibility.Collapsed;
        _sideCard = null;
        _sideEditLine = null;
    }

    private void onCartSidesClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not CartItem line || _isOrdering)
        {
            return;
        }
        // Lines whose product has left the map cannot be edited.
        if (!_cardMap.TryGetValue(line.productId, out var card))
        {
            return;
        }
        openSideOverlay(card, line);
    }

    private void onSideOptionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SideOptionItem.perUnit))
        {
            updateSideSetPrice();
        }
    }

    private void updateSideSetPrice()
    {
        // The price is for one unit: base sale price plus each side price times its count. For
        // example, 30,000 + 2 × 5,000 = 40,000.
        long price = _sideCard?.salePrice ?? 0;
        foreach (var option in _sideOptions)
        {
            price += option.side.salePrice * option.perUnit;
        }
        sideSetPriceText.Text = Kafe.Money.format(price) + " ₫";
    }

    private void onSideIncreaseClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not SideOptionItem option)
        {
            return;
        }
        // Counts stay between 0 and maxPerUnit, which were fixed when the overlay opened.
        if (option.perUnit < option.maxPerUnit)
        {
            option.perUnit++;
        }
    }

    private void onSideDecreaseClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not SideOptionItem option)
        {
            return;
        }
        if (option.perUnit > 0)
        {
            option.perUnit--;
        }
    }

    private void onSideCancelClick(object sender, RoutedEventArgs e)
    {
        closeSideOverlay();
    }

    private void onSideOverlayBackdropDown(object sender, MouseButtonEventArgs e)
    {
        // Only clicks on the backdrop itself close the overlay, not clicks that bubble up from the
        // panel.
        if (ReferenceEquals(e.OriginalSource, sender))
        {
            closeSideOverlay();
        }
    }

    private void onSideConfirmClick(object sender, RoutedEventArgs e)
    {
        // Card and line are captured first, because closeSideOverlay clears both fields.
        var card = _sideCard;
        var line = _sideEditLine;
        if (card is null)
        {
            return;
        }
        // Sides left at 0 are not added.
        var sides = _sideOptions.Where(i => i.perUnit > 0)
            .Select(i => new CartSide(i.side.sideId, i.side.name, i.side.salePrice, i.perUnit)).ToList();
        closeSideOverlay();
        if (line is not null)
        {
            applyLineSides(line, card, sides);
            return;
        }
        // State is rechecked because the timer or a refresh may have blocked the card while the
        // overlay was open.
        if (card.isSoldOut || card.isOrderBlocked)
        {
            warnStockLimit(card);
            return;
        }
        addOrMerge(card, sides);
    }

    /// <summary>확인 창에 보일 장바구니 목록.</summary>
    private string buildCartText()
    {
        // Lines without sides show only name and quantity.
        return string.Join("\n", _cart.Select(i => i.sides.Count == 0
            ? $"· {i.name} {i.quantity}"
            : $"· {i.name} {i.quantity} ({i.sidesText})"));
    }

    private string buildConfirmTailText(Kafe.PayMethod method)
    {
        long total = 0;
        foreach (var item in _cart)
        {
            total += item.subtotal;
        }
        // The head carries the cart total and the pay method name, and the wallet and counter
        // cases get different closing text.
        string head = L.i.f("Product_ConfirmHeadFormat", Kafe.Money.format(total), Kafe.PayMethods.getName(method));
        return method == Kafe.PayMethod.Wallet
            ? L.i.f("Product_ConfirmWalletFormat", head)
            : L.i.f("Product_ConfirmCounterFormat", head);
    }

    private static string getResultText(Kafe.ProductOrderResult result)
    {
        // Unlisted results fall back to the send-failed text, and Throttled reuses a Charge_ key.
        return result switch
        {
            Kafe.ProductOrderResult.Forbidden => L.i["Product_ResultForbidden"],
            Kafe.ProductOrderResult.SeatNotFound => L.i["Product_ResultSeatNotFound"],
            Kafe.ProductOrderResult.TooMany => L.i["Product_ResultTooMany"],
            Kafe.ProductOrderResult.NotCancelable => L.i["Product_ResultNotCancelable"],
            Kafe.ProductOrderResult.Throttled => L.i["Charge_ResultThrottled"],
            Kafe.ProductOrderResult.NotSellable => L.i["Product_ResultNotSellable"],
            Kafe.ProductOrderResult.EmptyOrder => L.i["Product_CartEmpty"],
            _ => L.i["Product_SendFailed"]
        };
    }

    private void renderMyOrders(List<Wmsc.ProductOrderInfo> list)
    {
        var items = new List<MyOrderItem>();
        foreach (var info in list)
        {
            // Only open orders are listed; the panel is hidden when none remain.
            if (!info.isOpen())
            {
                continue;
            }
            items.Add(new MyOrderItem
            {
                orderId = info.orderId,
                linesText = info.getLinesText(),
                totalText = info.getTotalText(),
                stateText = info.getStateName(),
                stateBackground = info.state == Kafe.ProductOrderState.Pending ? "#FFD600" : "#4ADE80",
                cancelVisibility = info.canCancel() ? Visibility.Visible : Visibility.Collapsed
            });
        }
        myOrderItems.ItemsSource = items;
        myOrderPanel.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void onTextToolTipOpening(object sender, ToolTipEventArgs e)
    {
        Kafe.TextTrim.onToolTipOpening(sender, e);
    }

    private void onCloseClick(object sender, RoutedEventArgs e)
    {
        close();
    }

    private void onPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }
        // Escape closes the side overlay first. Only when no overlay is open does it close the
        // window, with the cart confirmation.
        if (isSideOverlayOpen)
        {
            closeSideOverlay();
            e.Handled = true;
            return;
        }
        close();
    }
}
