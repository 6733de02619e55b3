/*
 * Loads the signed-in account's profile through Wmsc.profileGetAsync, lets the user edit name,
 * phone, email and optionally the password, then sends hashed credentials through
 * Wmsc.profileUpdateAsync after local checks and a confirmation prompt. The static isOpen and
 * _current track the window most recently loaded, so closeIfOpen can close it from elsewhere;
 * onLoaded sets them and onClosed clears them. _isSaving blocks a second save and the Esc close
 * while the update call is awaited. Server result codes become localized messages, with describe
 * supplying the generic mapping and onSaveClick handling a few codes itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Kafe;
using TelneRen.Controls;
using TelneRen.Models;

namespace TelneRen.Windows
{
    /// <summary>회원정보 창.
    /// 현재 비밀번호로 본인을 확인한 뒤 이름·연락처·이메일·비밀번호를 저장한다.
    /// 통합 계정이면( _account.hasUnifiedId ) 통합 비밀번호도 함께 넘길 수 있다.
    /// 이 창의 검증은 입력 실수를 서버까지 보내지 않으려는 편의에 그친다 — 서버가 다시 검증해 결과를 돌려준다.</summary>
    public partial class ProfileWindow : Window
    {
        /// <summary>회원정보 창이 떠 있는지.</summary>
        public static bool isOpen { get; private set; }

        /// <summary>떠 있는 회원정보 창.</summary>
        private static ProfileWindow? _current;
        /// <summary>
        /// Does nothing when no window has been recorded as current.
        /// </summary>
        public static void closeIfOpen() => _current?.Close();

        private readonly ClientAccount _account;
        private bool _isSaving;

        /// <summary>저장에 성공한 뒤의 이름(저장 전엔 비워 둔다).</summary>
        public string updatedName { get; private set; } = "";

        public ProfileWindow(ClientAccount account)
        {
            InitializeComponent();
            _account = account;
        }

        /// <summary>
        /// Runs when the window loads; the async void handler fills the fields only after the
        /// profile request returns.
        /// </summary>
        private async void onLoaded(object sender, RoutedEventArgs e)
        {
            isOpen = true;
            _current = this;

            // 작은 화면에서도 저장 단추까지 보이도록 작업 영역 높이에 맞춘다.
            MaxHeight = SystemParameters.WorkArea.Height - 60;

            idBox.Text = _account.loginId;
            unifiedSection.Visibility = _account.hasUnifiedId ? Visibility.Visible : Visibility.Collapsed;

            var loaded = await Busy.runAsync(this, L.i["Profile_BusyLoading"],
                () => Wmsc.profileGetAsync(_account.sessionToken));
            // A null result from Busy.runAsync is reported as no connection.
            if (loaded == null)
            {
                failToLoad(L.i["Signup_NotConnected"]);
                return;
            }
            // An Ok result without info still counts as a load failure, so the form is never
            // offered with empty fields.
            if (loaded.Value.result != ClientProfileResult.Ok || loaded.Value.info == null)
            {
                failToLoad(describe(loaded.Value.result, L.i["Profile_LoadFailed"]));
                return;
            }

            var info = loaded.Value.info;
            nameBox.Text = info.name;
            phoneBox.Text = info.phone;
            emailBox.Text = info.email;

            // 비밀번호는 비워 두고 바로 입력하게 한다.
            curPwBox.Focus();
        }

        /// <summary>회원정보를 읽지 못했다. 저장 단추를 잠그고 알린다.</summary>
        private void failToLoad(string message)
        {
            // Nothing in this window re-enables the button, so saving stays impossible until the
            // window is reopened.
            saveButton.IsEnabled = false;
            fail(message);
        }

        private void fail(string message) => Alert.info(this, message, L.i["Profile_Title"]);

        private void onClosed(object sender, EventArgs e)
        {
            isOpen = false;
            // Clears _current only if it still points here, so closing an older window does not
            // forget a newer one; isOpen is cleared either way.
            if (ReferenceEquals(_current, this))
                _current = null;
        }

        private void onPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // 저장 중이 아니면 Esc 로 창을 닫는다.
            if ( e.Key == Key.Escape && !_isSaving )
                Close();
        }

        private void onCancelClick(object sender, RoutedEventArgs e) => Close();

        /// <summary>통합 비밀번호 함께 변경 여부에 따라 통합 비밀번호 칸을 켜고 끈다.</summary>
        private void onWithUnifiedChanged(object sender, RoutedEventArgs e)
        {
            if (unifiedPwBox == null)   // 화면 초기화 중에는 칸이 아직 없다
                return;
            // Switching off also empties the box, so it starts blank if switched on again.
            bool on = withUnifiedCheck.IsChecked == true;
            unifiedPwBox.IsEnabled = on;
            if (!on)
                unifiedPwBox.Clear();
        }

        private async void onSaveClick(object sender, RoutedEventArgs e)
        {
            // Ignores clicks made while a save is still being awaited.
            if (_isSaving)
                return;

            string curPw = curPwBox.Password;
            string newPw = newPwBox.Password;
            string newPwConfirm = newPwConfirmBox.Password;
            string name = nameBox.Text.Trim();
            string phone = phoneBox.Text.Trim();
            string email = emailBox.Text.Trim();
            // The checkbox counts only for accounts with a unified id; otherwise unifiedPw stays
            // empty and withUnified is false.
            bool withUnified = _account.hasUnifiedId && withUnifiedCheck.IsChecked == true;
            string unifiedPw = withUnified ? unifiedPwBox.Password : "";

            // Checks run in order, and the first failure shows its message, focuses that box and
            // stops.
            if (curPw.Length == 0)
            {
                fail(L.i["Profile_CurrentPasswordRequired"]);
                curPwBox.Focus();
                return;
            }
            if (name.Length == 0)
            {
                fail(L.i["Signup_NameRequired"]);
                nameBox.Focus();
                return;
            }
            // Lengths are measured after trimming, so a 34-character phone entry with one leading
            // and one trailing space passes as 32.
            if (phone.Length > 32)
            {
                fail(L.i["Profile_PhoneTooLong"]);
                phoneBox.Focus();
                return;
            }
            if (email.Length > 64)
            {
                fail(L.i["Profile_EmailTooLong"]);
                emailBox.Focus();
                return;
            }

            // Typing in either box starts a password change, so a value typed only in the confirm
            // box is validated as an empty new password.
            bool hasNewPw = newPw.Length > 0 || newPwConfirm.Length > 0;
            if (hasNewPw)
            {
                if (!ClientAccountCredential.isValidPassword(newPw))
                {
                    fail(L.i["Signup_PasswordInvalid"]);
                    newPwBox.Focus();
                    return;
                }
                if (newPw != newPwConfirm)
                {
                    fail(L.i["Signup_PasswordMismatch"]);
                    newPwConfirmBox.Focus();
                    return;
                }
            }

            // 저장 전에 한 번 더 묻는다.
            if (!Alert.confirm(this, L.i["Profile_Confirm"], L.i["Profile_Title"]))
                return;

            // The current password is sent both as hash and as legacyHash.
            string curPwHash = ClientAccountCredential.hash(curPw);
            string curLegacyHash = ClientAccountCredential.legacyHash(curPw);
            string newPwHash = hasNewPw ? ClientAccountCredential.hash(newPw) : "";
            // If the unified box is left empty, the current password is hashed in its place; a
            // typed unified password is used as entered.
            string unifiedPwHash = withUnified ? ClientAccountCredential.hash(unifiedPw.Length > 0 ? unifiedPw : curPw) : "";

            _isSaving = true;
            var updated = await Busy.runAsync(this, L.i["Profile_BusySaving"],
                () => Wmsc.profileUpdateAsync(
                    _account.sessionToken, curPwHash, curLegacyHash,
                    name, phone, email, newPwHash, withUnified, unifiedPwHash));
            _isSaving = false;

            if (updated == null)
            {
                fail(L.i["Signup_NotConnected"]);
                return;
            }

            switch (updated.Value.result)
            {
                // Keeps _account.pwHash equal to the hash the server now holds: the new one after
                // a change, otherwise the current one just verified.
                case ClientProfileResult.Ok:
                    updatedName = name;
                    if (hasNewPw)
                        _account.pwHash = newPwHash;
                    else
                        _account.pwHash = curPwHash;

                    Alert.info(this, hasNewPw
                        ? L.i["Profile_DonePassword"]
                        : L.i["Profile_Done"],
                        L.i["Profile_DoneTitle"]);
                    Close();
                    break;

                // The window closes on this result instead of allowing another attempt.
                case ClientProfileResult.NotAllowed:
                    fail(L.i["Profile_ResultNotAllowed"]);
                    Close();
                    break;

                // The other fields keep their values so only the unified password needs retyping.
                case ClientProfileResult.UnifiedBadPassword:
                    fail(L.i["Profile_ResultUnifiedBadPassword"]);
                    unifiedPwBox.Focus();
                    break;

                case ClientProfileResult.BadPassword:
                    fail(L.i["Profile_ResultBadPassword"]);
                    // Clears the wrong current password so the next attempt starts from an empty
                    // box.
                    curPwBox.Clear();
                    curPwBox.Focus();
                    break;

                default:
                    fail(describe(updated.Value.result, L.i["Profile_Failed"]));
                    break;
            }
        }

        /// <summary>
        /// Maps result codes to messages; NotFound shares the Forbidden message, and any code not
        /// listed, Ok included, falls back to the caller's text.
        /// </summary>
        private static string describe(ClientProfileResult result, string fallback)
        {
            return result switch
            {
                ClientProfileResult.NotAllowed => L.i["Profile_ResultNotAllowed"],
                ClientProfileResult.Forbidden => L.i["Profile_ResultForbidden"],
                ClientProfileResult.NotFound => L.i["Profile_ResultForbidden"],
                ClientProfileResult.BadPassword => L.i["Profile_ResultBadPassword"],
                ClientProfileResult.Throttled => L.i["Profile_ResultThrottled"],
                ClientProfileResult.InvalidInput => L.i["Signup_InvalidInput"],
                ClientProfileResult.UnifiedBadPassword => L.i["Profile_ResultUnifiedBadPassword"],
                ClientProfileResult.UnifiedUnreachable => L.i["Profile_ResultUnifiedUnreachable"],
                _ => fallback,
            };
        }
    }
}
