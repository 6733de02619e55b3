/*
 * Shows only the payment buttons the current store allows, then selects the first visible one
 * among cash, bank and card. Without a store it uses PayMethods.clientOptions.
 */
using System.Windows;
using System.Windows.Controls;
using Kafe;
using TelneRen.Models;

namespace TelneRen.Utils
{
    // 결제수단 단추는 매장이 고른 수단만 보인다.
    public static class PayMethodChoice
    {
        public static void apply(RadioButton cash, RadioButton bank, RadioButton card, RadioButton? wallet)
        {
            var methods = Store.current?.getClientPayMethods() ?? PayMethods.clientOptions;
            show(cash, methods.Contains(PayMethod.Cash));
            show(bank, methods.Contains(PayMethod.Bank));
            show(card, methods.Contains(PayMethod.Card));
            if (wallet != null) show(wallet, methods.Contains(PayMethod.Wallet));
            // The wallet button is never chosen by default. Example: if only Bank and Card are
            // allowed, Cash is hidden and unchecked and Bank is checked.
            checkFirst(cash, bank, card);
        }

        // 보이는 것 중 첫 단추를 고른다
        public static void checkFirst(RadioButton cash, RadioButton bank, RadioButton card)
        {
            var first = new[] { cash, bank, card }.FirstOrDefault(i => i.Visibility == Visibility.Visible);
            if (first != null) first.IsChecked = true;
        }

        static void show(RadioButton button, bool visible)
        {
            button.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // Unchecking keeps a hidden button from staying the selected method.
            if (!visible) button.IsChecked = false;
        }
    }
}
