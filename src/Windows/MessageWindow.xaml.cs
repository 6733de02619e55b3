/*
 * Shows the message thread held by MessageWatcher as chat bubbles and lets the user send,
 * translate, copy and page back through messages. Each render rebuilds the whole bubble list from
 * MessageWatcher.list plus the per-message translation map, then decides where to scroll. onLoaded
 * subscribes to MessageWatcher.changed, renders, refreshes and marks messages read, and onClosed
 * unsubscribes. Sending, loading older history and translating all end in a render, and the
 * _isPrepending flag carries the "keep my place" request from onLoadMoreClick into render.
 * ChatBubbleItem is the immutable row bound to each bubble, and it picks alignment and shared
 * frozen brushes from isMine.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Kafe;
using TelneRen.Controls;
using TelneRen.Resources;
using TelneRen.Utils;
using wLibrary;

namespace TelneRen.Windows;

/// <summary>
/// Chat thread between this seat and the counter, drawn as bubbles.
/// </summary>
public partial class MessageWindow : Window
{
    /// <summary>
    /// Set in onLoaded and cleared in onClosed only while it still points at the closing instance,
    /// so closing an older window cannot drop the reference to a newer one.
    /// </summary>
    static MessageWindow? _current;

    public static bool isOpen { get; private set; }

    /// <summary>
    /// Does nothing until a window has loaded; Close raises onClosed, which clears _current.
    /// </summary>
    public static void closeIfOpen()
    {
        _current?.Close();
    }

    /// <summary>
    /// Per-message translation state. Empty by default; a message appears
    /// here only after the user presses the translate button on it.
    /// </summary>
    readonly Dictionary<string, TranslationState> _translations = new(StringComparer.Ordinal);

    /// <summary>
    /// Guards send so a second Enter or click is ignored while one send is still awaiting the
    /// server.
    /// </summary>
    bool _isSending;
    /// <summary>
    /// Set by onLoadMoreClick and read by render; cleared once a render sees the content grow, or
    /// when loading returns false or throws.
    /// </summary>
    bool _isPrepending;

    public MessageWindow()
    {
        InitializeComponent();

        // The same 500 is reported to the user by describe when the server answers TooLong.
        txtInput.MaxLength = 500;
    }

    async void onLoaded(object sender, RoutedEventArgs e)
    {
        isOpen = true;
        _current = this;

        // Cap at the work area (minus a small margin).
        double maxHeight = SystemParameters.WorkArea.Height - 60;
        // Example: a work area 1040 high gives a cap of 980, so a window 1000 high shrinks to 980
        // and a 700-high one is left alone.
        if (Height > maxHeight)
        {
            Height = maxHeight;
        }

        // Subscribing before the refresh means messages fetched by refreshAsync trigger a
        // re-render through onWatcherChanged.
        MessageWatcher.changed += onWatcherChanged;

        // Shows whatever the watcher already holds before the network refresh completes.
        render();

        await MessageWatcher.refreshAsync();

        // Runs after the refresh so messages just fetched are also marked read.
        await MessageWatcher.markReadAsync();

        txtInput.Focus();
    }

    void onClosed(object? sender, EventArgs e)
    {
        // MessageWatcher.changed is static, so without this the closed window would stay
        // referenced and keep rendering.
        MessageWatcher.changed -= onWatcherChanged;

        isOpen = false;
        if (ReferenceEquals(_current, this))
        {
            _current = null;
        }
    }

    /// <summary>
    /// Always re-renders, but marks read only while the window is active, so messages arriving
    /// while it sits in the background stay unread.
    /// </summary>
    async void onWatcherChanged()
    {
        render();

        if (!IsActive)
        {
            return;
        }

        await MessageWatcher.markReadAsync();
    }

    void onPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
    }

    void onCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// isTranslation is true for renders caused by translation changes; they must not consume a
    /// pending prepend scroll restore.
    /// </summary>
    void render(bool isTranslation = false)
    {
        List<Wmsc.MessageInfo> messages = MessageWatcher.list;
        List<ChatBubbleItem> items = new(messages.Count);
        // MinValue makes the first message always get a date divider.
        DateTime lastDate = DateTime.MinValue;

        foreach (Wmsc.MessageInfo message in messages)
        {
            DateTime local = ServerClock.toStoreTime(message.sentAtMs);

            // A divider appears wherever the store-time date differs from the previous message's.
            // For messages at 23:50 and 00:10, the second gets a divider.
            bool hasDivider = local.Date != lastDate;
            lastDate = local.Date;

            bool isMine = !message.isFromCounter();

            _translations.TryGetValue(
                message.messageId,
                out TranslationState? state);

            // A pending or failed translation still shows the original text; only a finished
            // result with isShowing set replaces it.
            bool isTranslationShowing = state is { isShowing: true, result: not null };

            (string translateText, string? translateTag, bool canTranslate) =
                describeTranslate(state);

            items.Add(new ChatBubbleItem
            {
                text = isTranslationShowing ? state!.result! : message.text,
                isMine = isMine,
                messageId = message.messageId,
                originalText = message.text,
                translateText = translateText,
                translateTag = translateTag,
                canTranslate = canTranslate,
                nameText = isMine ? "" : L.i["Message_Counter"],
                timeText = local.ToString("HH:mm"),
                hasDateDivider = hasDivider,
                dateDividerText = formatDivider(local),
            });
        }

        // While the user is scrolled back reading older messages, leave
        // them alone. Otherwise keep the window pinned to the newest
        // message like any chat client.
        double prevExtent = scrollChat.ExtentHeight;
        double prevOffset = scrollChat.VerticalOffset;
        // Example: extent 2000 and viewport 400 give a threshold of 440, so an offset of 1560 or
        // more counts as near the bottom. An extent of 0, before any layout, also counts as near
        // the bottom.
        double threshold = scrollChat.ViewportHeight + 40;
        bool isNearBottom = prevExtent <= 0
            || prevOffset >= prevExtent - threshold;

        // If the keyboard focus sat inside one of the bubble TextBoxes,
        // rebinding the list would drop it, so hand it back to the input.
        bool isBubbleFocused = listBubbles.IsKeyboardFocusWithin;

        // A fresh list is assigned on every render, so the bubble controls are regenerated and any
        // focus inside them is lost.
        listBubbles.ItemsSource = items;

        lblEmpty.Visibility = items.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        btnLoadMore.Visibility = MessageWatcher.hasMore
            ? Visibility.Visible
            : Visibility.Collapsed;

        // The beginning label shows only when there is no more history and at least one message
        // exists, so it never appears alongside the empty label.
        lblBeginning.Visibility = !MessageWatcher.hasMore && items.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        if (isBubbleFocused)
        {
            txtInput.Focus();
        }

        // Forces layout so ExtentHeight reflects the new items before the delta or bottom scroll
        // is computed.
        scrollChat.UpdateLayout();

        if (_isPrepending && !isTranslation)
        {
            // Keep the reader's place when older history is inserted above
            // the current viewport. Do not consume this state for a
            // translation re-render: its ScrollViewer layout can arrive after
            // that render and otherwise leave history prepended above view.
            double delta = scrollChat.ExtentHeight - prevExtent;
            // Example: the extent grows from 1200 to 1800 with an offset of 0, so the view scrolls
            // to 600 and the same message stays at the top. If the delta is 0, layout has not
            // grown yet and the flag stays set for the next render.
            if (delta > 0)
            {
                _isPrepending = false;
            }

            scrollChat.ScrollToVerticalOffset(prevOffset + delta);
            return;
        }

        if (isNearBottom)
        {
            scrollChat.ScrollToBottom();
        }
        else
        {
            // Re-applies the old offset because rebinding the list can move the scroll position.
            scrollChat.ScrollToVerticalOffset(prevOffset);
        }
    }

    /// <summary>
    /// Labels dates relative to the store clock: today, yesterday, or otherwise the localized date
    /// format.
    /// </summary>
    static string formatDivider(DateTime local)
    {
        DateTime today = ServerClock.storeToday();
        DateTime yesterday = today.AddDays(-1);

        if (local.Date == today)
        {
            return L.i["Message_Today"];
        }

        if (local.Date == yesterday)
        {
            return L.i["Message_Yesterday"];
        }

        return L.i.f("Message_DateFormat", local);
    }

    void onBubblesRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
    {
        // Marking the request handled stops the chat ScrollViewer from jumping to a bubble when
        // that bubble asks to be brought into view.
        e.Handled = true;
    }

    void onBubbleContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox box)
        {
            return;
        }

        // An existing selection is kept; otherwise the whole message is selected so Copy takes all
        // of it.
        if (box.IsSelectionActive && box.SelectionLength > 0)
        {
            return;
        }

        box.Focus();
        box.SelectAll();
    }

    void onBubbleCopyClick(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.MenuItem item)
        {
            return;
        }

        // Walks from the menu item to its ContextMenu and then to the TextBox it opened on; any
        // mismatch returns silently.
        if (item.Parent is not System.Windows.Controls.ContextMenu menu)
        {
            return;
        }

        if (menu.PlacementTarget is not System.Windows.Controls.TextBox box)
        {
            return;
        }

        try
        {
            box.Copy();
        }
        catch (Exception ex)
        {
            // A copy failure is only logged; the user sees no alert.
            wLogger.log(ex, "[Message] Failed to copy a message to the clipboard.");
        }
    }

    async void onTranslateClick(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button button)
        {
            return;
        }

        // The messageId is the key in _translations, so an item without one cannot be translated.
        if (button.DataContext is not ChatBubbleItem item
            || item.messageId.Length == 0)
        {
            return;
        }

        // Pending requests are ignored. A finished result toggles between original and translation
        // unless the two are identical. A failed state has no result and falls through to a fresh
        // retry.
        if (_translations.TryGetValue(item.messageId, out TranslationState? existing))
        {
            if (existing.isPending)
            {
                return;
            }

            if (existing.result != null)
            {
                if (existing.isSame)
                {
                    return;
                }

                existing.isShowing = !existing.isShowing;
                render(isTranslation: true);
                return;
            }
        }

        TranslationState state = new() { isPending = true };
        // Replaces any earlier failed state for this message.
        _translations[item.messageId] = state;
        render(isTranslation: true);

        string? result = await MessageTranslator.translateAsync(
            item.originalText,
            MessageTranslator.toTarget(L.i.code));

        state.isPending = false;

        // A null result counts as failure; describeTranslate then re-enables the button with the
        // "failed" tag so the user can retry.
        if (result == null)
        {
            state.isFailed = true;
        }
        else
        {
            state.result = result;
            state.isSame = MessageTranslator.isSame(item.originalText, result);
            // A new translation is shown immediately unless it equals the original.
            state.isShowing = !state.isSame;
        }

        render(isTranslation: true);
    }

    /// <summary>
    /// The order of checks matters: pending wins over everything, and failure is checked before
    /// isSame and isShowing. It returns the button label, an optional tag and whether the button is
    /// enabled.
    /// </summary>
    static (string text, string? tag, bool canTranslate) describeTranslate(
        TranslationState? state)
    {
        if (state == null)
        {
            return (L.i["Message_Translate"], null, true);
        }

        if (state.isPending)
        {
            return (L.i["Message_Translating"], null, false);
        }

        if (state.isFailed)
        {
            return (L.i["Message_TranslateFailed"], "failed", true);
        }

        if (state.isSame)
        {
            return (L.i["Message_TranslateSame"], null, false);
        }

        return state.isShowing
            ? (L.i["Message_TranslateOriginal"], null, true)
            : (L.i["Message_Translate"], null, true);
    }

    async void onLoadMoreClick(object sender, RoutedEventArgs e)
    {
        // Disabled for the duration so repeated clicks cannot start overlapping loads.
        btnLoadMore.IsEnabled = false;

        try
        {
            // Set before the await so a render caused by the load can see it.
            _isPrepending = true;

            if (!await MessageWatcher.loadMoreAsync())
            {
                // A false result means nothing was prepended, so a later ordinary render must not
                // treat itself as a prepend restore.
                _isPrepending = false;
            }
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Message] Failed to load older messages.");
            _isPrepending = false;
        }
        finally
        {
            btnLoadMore.IsEnabled = true;
        }
    }

    void onInputTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Guards against the event firing before the placeholder element is available.
        if (inputPlaceholder == null)
        {
            return;
        }

        inputPlaceholder.Visibility = txtInput.Text.Length == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    void onInputKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Handled keeps the TextBox from acting on the Enter key itself.
        e.Handled = true;
        send();
    }

    void onSendClick(object sender, RoutedEventArgs e)
    {
        send();
    }

    async void send()
    {
        if (_isSending)
        {
            return;
        }

        // Leading and trailing whitespace is dropped, and an all-whitespace input sends nothing.
        string text = txtInput.Text.Trim();
        if (text.Length == 0)
        {
            return;
        }

        _isSending = true;
        btnSend.IsEnabled = false;

        try
        {
            MessageResult result = await MessageWatcher.sendAsync(text);
            // On a non-Ok result the text stays in the box so the user can edit and retry; the
            // return still runs the finally block.
            if (result != MessageResult.Ok)
            {
                Alert.info(this, describe(result), L.i["Info_Message"]);
                return;
            }

            txtInput.Clear();

            // Local echo so the message is visible right away without
            // waiting for the next poll.
            render();
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Message] Failed to send a message.");
            Alert.info(this, L.i["Message_SendFailedRetry"], L.i["Info_Message"]);
        }
        finally
        {
            // Runs on success, rejection and exception alike, re-enabling sending and returning
            // focus to the input.
            btnSend.IsEnabled = true;
            _isSending = false;
            txtInput.Focus();
        }
    }

    static string describe(MessageResult result)
    {
        // Any result not listed, including new ones, falls through to the generic failure text.
        return result switch
        {
            MessageResult.EmptyText => L.i["Message_ResultEmpty"],
            MessageResult.TooLong => L.i.f(
                "Message_ResultTooLongFormat",
                500),
            MessageResult.Throttled => L.i["Message_ResultThrottled"],
            MessageResult.Forbidden => L.i["Message_ResultForbidden"],
            _ => L.i["Message_ResultFailed"]
        };
    }

    /// <summary>
    /// One message's translation attempt for the current session.
    /// </summary>
    sealed class TranslationState
    {
        /// <summary>
        /// Stays null until a translation succeeds; a retry after failure replaces the whole state
        /// object instead of clearing isFailed.
        /// </summary>
        public string? result;
        public bool isPending;
        public bool isFailed;
        /// <summary>
        /// The user can flip back and forth between the original and the
        /// translation once one of them is in hand.
        /// </summary>
        public bool isShowing;
        /// <summary>
        /// The translated string came back identical to the original;
        /// there is nothing to switch to.
        /// </summary>
        public bool isSame;
    }
}

/// <summary>
/// The row bound to each bubble. Properties are init-only and the visual values derive from isMine,
/// so any change requires building a new item, as render does.
/// </summary>
public class ChatBubbleItem
{
    const byte mineR = 46;
    const byte mineG = 107;
    const byte mineB = 208;

    const byte theirsR = 43;
    const byte theirsG = 51;
    const byte theirsB = 71;

    const byte theirsTextR = 230;
    const byte theirsTextG = 235;
    const byte theirsTextB = 244;

    const byte mineNameR = 126;
    const byte mineNameG = 182;
    const byte mineNameB = 255;

    const byte theirsNameR = 138;
    const byte theirsNameG = 147;
    const byte theirsNameB = 166;

    /// <summary>
    /// Created once and shared by every item; frozen brushes are read-only and can be used from any
    /// thread.
    /// </summary>
    static readonly System.Windows.Media.Brush _mineFill = frozen(mineR, mineG, mineB);
    static readonly System.Windows.Media.Brush _theirsFill = frozen(theirsR, theirsG, theirsB);
    static readonly System.Windows.Media.Brush _theirsText = frozen(theirsTextR, theirsTextG, theirsTextB);
    static readonly System.Windows.Media.Brush _mineName = frozen(mineNameR, mineNameG, mineNameB);
    static readonly System.Windows.Media.Brush _theirsName = frozen(theirsNameR, theirsNameG, theirsNameB);

    public string text { get; init; } = "";
    public bool hasDateDivider { get; init; }
    public System.Windows.Visibility dateDividerVisibility =>
        hasDateDivider ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    public bool isMine { get; init; }
    public System.Windows.HorizontalAlignment bubbleAlignment =>
        isMine ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;

    /// <summary>
    /// Freezing makes the brush immutable, which lets one instance back every bubble.
    /// </summary>
    static System.Windows.Media.Brush frozen(byte r, byte g, byte b)
    {
        System.Windows.Media.SolidColorBrush brush = new(
            System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    public System.Windows.Media.Brush bubbleBackground =>
        isMine ? _mineFill : _theirsFill;

    public System.Windows.Media.Brush bubbleForeground =>
        isMine ? System.Windows.Media.Brushes.White : _theirsText;

    public System.Windows.Media.Brush nameForeground =>
        isMine ? _mineName : _theirsName;

    public string nameText { get; init; } = "";
    public string timeText { get; init; } = "";
    public string dateDividerText { get; init; } = "";
    public string messageId { get; init; } = "";
    public string originalText { get; init; } = "";
    public string translateText { get; init; } = "";
    public string? translateTag { get; init; }
    public bool canTranslate { get; init; }

    /// <summary>
    /// Own bubbles get a white selection; counter bubbles reuse the brush used for names on own
    /// bubbles.
    /// </summary>
    public System.Windows.Media.Brush selectionBrush =>
        isMine ? System.Windows.Media.Brushes.White : _mineName;
}
