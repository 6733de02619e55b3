/*
 * Holds view-model items for WPF binding: a charge-history row whose values are fixed at creation,
 * and a bundle card whose image can be assigned later. Assigning the card's image notifies
 * bindings of both the image and the derived placeholder visibility, so a placeholder shows until
 * an image is set.
 */
using System.ComponentModel;
using System.Windows;

namespace TelneRen.Windows
{
    public class ChargeHistoryItem
    {
        public string chargeId { get; init; } = "";
        public string timeText { get; init; } = "";
        public string subjectText { get; init; } = "";
        public string kindText { get; init; } = "";
        public string stateText { get; init; } = "";
        /// <summary>
        /// Rows built without a state brush or cancel visibility show gray text and no cancel
        /// control.
        /// </summary>
        public System.Windows.Media.Brush stateBrush { get; init; } = System.Windows.Media.Brushes.Gray;
        public Visibility cancelVisibility { get; init; } = Visibility.Collapsed;
    }

    public class BundleCard : INotifyPropertyChanged
    {
        private System.Windows.Media.Imaging.BitmapImage _image;
        public string productId { get; init; } = "";
        public string text { get; init; } = "";
        public System.Windows.Media.Imaging.BitmapImage image
        {
            get => _image;
            set
            {
                _image = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(image)));
                // The placeholder property has no setter, so without this second notification the
                // bound placeholder would stay visible after an image is set.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(placeholderVisibility)));
            }
        }
        public Visibility placeholderVisibility =>
            _image == null ? Visibility.Visible : Visibility.Collapsed;

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
