/*
 * Holds the seat's message list for one session token and keeps it in step with the counter.
 * onLive notices a new message stamp and calls refreshAsync, which merges the latest page with
 * older pages already loaded. loadMoreAsync puts older pages in front, and sendAsync appends
 * messages the counter accepted. _seenIds holds every loaded id so merges and notices skip
 * duplicates. Each result is dropped if the token changed during the await, and raise posts
 * changed, plus arrived for new counter messages, to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Kafe;
using wLibrary;

namespace TelneRen.Utils {
    // Keeps the customer's conversation with the counter. Fetches the whole latest page when the
    // seat's message stamp changes, and notifies new counter messages asynchronously.
    public static class MessageWatcher {
        // Raised on the UI thread.
        public static event Action<int, string>? arrived;
        public static event Action? changed;

        // Oldest first
        public static List<Wmsc.MessageInfo> list { get; private set; } = new List<Wmsc.MessageInfo>();
        public static bool hasMore { get; private set; }
        public static int unreadCount { get; private set; }

        private static string _sessionToken = "";
        private static long _appliedStamp = -1;
        /// <summary>
        /// The stamp wanted by the latest onLive. It is applied only after its page arrives, so
        /// after a failed refresh _appliedStamp stays behind and the next onLive tries again.
        /// </summary>
        private static long _sendingStamp = -1;
        /// <summary>
        /// Stays false until the first page loads; that page never raises arrived, so messages
        /// already there are not announced.
        /// </summary>
        private static bool _isSeeded = false;
        private static bool _isRefreshing = false;
        private static readonly HashSet<string> _seenIds = new HashSet<string>();

        public static void begin(string sessionToken) {
            // A different token clears the previous session's messages and seen ids.
            if (_sessionToken != sessionToken) {
                reset();
            }
            _sessionToken = sessionToken;
            _ = refreshAsync();
        }

        public static void reset() {
            _sessionToken = "";
            _appliedStamp = -1;
            _sendingStamp = -1;
            _isSeeded = false;
            _seenIds.Clear();
            list = new List<Wmsc.MessageInfo>();
            hasMore = false;
            unreadCount = 0;
        }

        // Refresh when the counter bumped the seat's message stamp
        public static void onLive(SessionLiveInfo? session) {
            if (_sessionToken.Length == 0 || session == null || session.messageStamp == _appliedStamp) {
                return;
            }
            _sendingStamp = session.messageStamp;
            // If a refresh is already running, refreshAsync returns at once, but the stamp
            // mismatch remains, so a later onLive retries.
            _ = refreshAsync();
        }

        // Fetch the latest page and keep older pages already loaded
        public static async Task refreshAsync() {
            if (_sessionToken.Length == 0 || _isRefreshing) {
                return;
            }
            _isRefreshing = true;
            try {
                long stamp = _sendingStamp;
                string token = _sessionToken;
                var result = await Wmsc.messageListAsync(token, 0);
                // A page of a session that has since ended is dropped
                if (token != _sessionToken || result == null || result.Value.result != MessageResult.Ok) {
                    return;
                }
                // The stamp is applied only once its page came
                _appliedStamp = stamp;
                var page = result.Value.list;
                // Computed before _seenIds is updated, so it holds only messages that were not
                // loaded before.
                var fresh = page.Where(i => !_seenIds.Contains(i.messageId)).ToList();
                // Older messages already loaded stay only when the latest page joins them without a gap
                bool joins = !result.Value.hasMore || page.Any(i => list.Any(l => l.messageId == i.messageId));
                // Assumes the page is oldest first. Example: a list of a(1), b(2), c(3) and a page
                // of c(3), d(4) with hasMore set overlap at c, so a and b stay and the list
                // becomes a, b, c, d. With no overlap while hasMore is true there is a gap, and
                // the list restarts from the page.
                long oldest = page.Count > 0 ? page[0].sentAtMs : long.MaxValue;
                if (joins) {
                    list = list.Where(i => i.sentAtMs < oldest && !page.Any(p => p.messageId == i.messageId)).Concat(page).ToList();
                } else {
                    list = page;
                    _seenIds.Clear();
                }
                // When the page joins after seeding, hasMore keeps the value set by older pages
                // already loaded.
                if (!joins || !_isSeeded) {
                    hasMore = result.Value.hasMore;
                }
                unreadCount = result.Value.unreadCount;
                foreach (var info in page) {
                    _seenIds.Add(info.messageId);
                }
                var incoming = fresh.Where(i => i.isFromCounter()).ToList();
                bool seeded = !_isSeeded;
                _isSeeded = true;
                // arrived gets the count of new counter messages and the text of the last one.
                raise(seeded || incoming.Count == 0 ? null : incoming);
            } catch (Exception ex) {
                wLogger.log(ex, "[Message] Failed to refresh messages.");
            } finally {
                _isRefreshing = false;
            }
        }

        public static async Task markReadAsync() {
            if (_sessionToken.Length == 0) {
                return;
            }
            string token = _sessionToken;
            var result = await Wmsc.messageReadAsync(token);
            // changed is raised only if something was unread.
            if (token != _sessionToken || result != MessageResult.Ok || unreadCount == 0) {
                return;
            }
            unreadCount = 0;
            raise(null);
        }

        // True when older messages were put in front
        public static async Task<bool> loadMoreAsync() {
            if (_sessionToken.Length == 0 || !hasMore || list.Count == 0) {
                return false;
            }
            string token = _sessionToken;
            var result = await Wmsc.messageListAsync(token, list[0].sentAtMs);
            if (token != _sessionToken || result == null || result.Value.result != MessageResult.Ok) {
                return false;
            }
            // _seenIds.Add returns false for ids already held, so this drops duplicates and
            // records new ids in one pass.
            var older = result.Value.list.Where(i => _seenIds.Add(i.messageId)).ToList();
            hasMore = result.Value.hasMore;
            list = older.Concat(list).ToList();
            raise(null);
            // Returns false when the page is empty or holds only known messages; hasMore is still
            // updated.
            return older.Count > 0;
        }

        // The sent message is in the list as soon as the counter accepts it
        public static async Task<MessageResult> sendAsync(string text) {
            if (_sessionToken.Length == 0) {
                return MessageResult.Forbidden;
            }
            string token = _sessionToken;
            var result = await Wmsc.messageSendAsync(token, text);
            // No answer from the counter is reported to the caller as DbError.
            if (result == null) {
                return MessageResult.DbError;
            }
            var message = result.Value.message;
            // The id check skips a message that a refresh may already have added.
            if (token == _sessionToken && result.Value.result == MessageResult.Ok && message != null && _seenIds.Add(message.messageId)) {
                list = list.Append(message).ToList();
                raise(null);
            }
            return result.Value.result;
        }

        private static void raise(List<Wmsc.MessageInfo>? incoming) {
            // Nothing is raised when there is no WPF application.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() => {
                if (incoming != null) {
                    arrived?.Invoke(incoming.Count, incoming[^1].text);
                }
                changed?.Invoke();
            }));
        }
    }
}
