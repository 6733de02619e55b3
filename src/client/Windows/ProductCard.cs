using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace TelneRen.Windows
{
    /// <summary>상품 카테고리 하나( _id, name ).</summary>
    public class ProductCategoryItem
    {
        /// <summary>카테고리의 _id.</summary>
        public string _id { get; init; } = "";
        /// <summary>카테고리명.</summary>
        public string name { get; init; } = "";
    }

    /// <summary>상품 화면의 카드 하나. 상품 하나의 정보가 여기 모인다 — 기본 정보, 가격, 사진, 주문 가능 여부, 사이드.</summary>
    public class ProductCard : INotifyPropertyChanged
    {
        public string productId { get; init; } = "";
        public string name { get; init; } = "";
        public string description { get; init; } = "";
        public string unitName { get; init; } = "";
        public long listPrice { get; init; }      // 원가
        public long discount { get; init; }       // 할인 금액
        public long salePrice { get; init; }      // 판매가
        /// <summary>이 상품이 속한 카테고리의 _id 집합.</summary>
        public HashSet<string> categoryIds { get; init; } = new HashSet<string>();
        public bool hasImage { get; init; }
        public long imageRevision { get; init; } // 사진 개정 번호
        public int sortIndex { get; init; }      // 목록 안에서 이 상품의 순서 번호

        // 설명줄·할인줄 표시 여부(기본은 표시)
        private bool _showDescriptionRow = true;
        private bool _showDiscountRow = true;

        /// <summary>상품명 길이에 맞춘 글꼴 크기(11~15).</summary>
        public double nameFontSize => getNameFontSize( name );

        /// <summary>넓은 글자는 2, 나머지는 1로 세어 그 길이에 맞춰 글꼴 크기를 고른다.</summary>
        private static double getNameFontSize(string text)
        {
            int length = 0;
            foreach ( char c in text )
                length += isWide( c ) ? 2 : 1;
            if ( length <= 44 )
                return 15;
            if ( length <= 50 )
                return 13.5;
            if ( length <= 57 )
                return 12;
            return 11;
        }

        /// <summary>한글・한자・가나・전각 문자처럼 넓게 그려지는 글자인지.</summary>
        private static bool isWide(char c) =>
            (c >= 0x1100 && c <= 0x115F)      // 한글 자모
            || (c >= 0x2E80 && c <= 0xA4CF)   // CJK 부수・기호・가나・한자
            || (c >= 0xAC00 && c <= 0xD7A3)   // 한글 음절
            || (c >= 0xF900 && c <= 0xFAFF)   // 한자 호환
            || (c >= 0xFE30 && c <= 0xFE6F)   // CJK 호환 구두점
            || (c >= 0xFF00 && c <= 0xFF60)   // 전각 문자
            || (c >= 0xFFE0 && c <= 0xFFE6);  // 전각 기호

        /// <summary>카드 가격줄에 쓰는 표시 글.</summary>
        public string priceText => Kafe.Money.format( salePrice ) + " ₫";
        public string listPriceText => Kafe.Money.format( listPrice ) + " ₫";
        public string unitText => unitName.Length > 0 ? "/ " + unitName : "";
        public Visibility discountVisibility => discount > 0 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>카드에서 설명줄을 표시할지.</summary>
        public bool showDescriptionRow
        {
            get => _showDescriptionRow;
            set
            {
                _showDescriptionRow = value;
                notify(); notify(nameof(descriptionRowVisibility));
            }
        }

        public bool showDiscountRow
        {
            get => _showDiscountRow;
            set
            {
                _showDiscountRow = value;
                notify(); notify(nameof(discountRowVisibility));
            }
        }

        public Visibility descriptionRowVisibility => _showDescriptionRow ? Visibility.Visible : Visibility.Collapsed;
        public Visibility discountRowVisibility => _showDiscountRow ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>할인 금액줄 표시 글. 문구는 리소스 Product_DiscountFormat 에 둔다.</summary>
        public string discountAmountText => L.i.f( "Product_DiscountFormat", Kafe.Money.format( discount ) );

        /// <summary>할인율줄 표시 글(원가 대비 할인 비율, 1% 미만이면 빈 글).</summary>
        public string discountRateText
        {
            get
            {
                if ( listPrice <= 0 || discount <= 0 )
                    return "";
                long rate = discount * 100 / listPrice;
                return rate >= 1 ? rate + "%" : "";
            }
        }

        private BitmapImage _image;           // 상품 사진
        public BitmapImage image
        {
            get => _image;
            set { if (_image == value) return; _image = value; notify(); notify(nameof(placeholderVisibility)); }
        }

        /// <summary>사진이 없을 때 대신 보이는 자리 그림.</summary>
        public Visibility placeholderVisibility => _image == null ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>이 상품의 주문 가능 수량(개). 0 이하면 품절.</summary>
        private int _orderableQty = 99;
        public int orderableQty
        {
            get => _orderableQty;
            set { if (_orderableQty == value) return; _orderableQty = value; notify(); notify(nameof(isSoldOut)); notify(nameof(showOrderBlocked)); }
        }
        public bool isSoldOut => _orderableQty <= 0;

        /// <summary>주문을 받지 않는 시간대 목록.</summary>
        public List<Kafe.OrderBlockRange> orderBlockRanges { get; set; } = new();

        private bool _isOrderBlocked;
        public bool isOrderBlocked => _isOrderBlocked;
        public bool showOrderBlocked => _isOrderBlocked && !isSoldOut;

        private string _orderBlockUntilText = "";
        public string orderBlockUntilText => _orderBlockUntilText;
        public Visibility orderBlockUntilVisibility => _orderBlockUntilText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>지금 주문 불가 시간대인지 계산하고 카드 항목을 맞춘다. 값이 바뀌면 true.</summary>
        public bool applyOrderBlock(int minuteOfDay)
        {
            bool blocked = Kafe.OrderBlockTime.isBlocked(orderBlockRanges, minuteOfDay);
            int releaseMinute = blocked ? Kafe.OrderBlockTime.getReleaseMinute(orderBlockRanges, minuteOfDay) : -1;
            string text = releaseMinute >= 0
                ? L.i.f("Product_OrderBlockedUntilFormat", Kafe.ComboText.formatMinute(releaseMinute))
                : "";
            if (blocked == _isOrderBlocked && text == _orderBlockUntilText)
                return false;
            _isOrderBlocked = blocked;
            _orderBlockUntilText = text;
            notify(nameof(isOrderBlocked));
            notify(nameof(showOrderBlocked));
            notify(nameof(orderBlockUntilText));
            notify(nameof(orderBlockUntilVisibility));
            return true;
        }

        /// <summary>주문 수량의 상한(개). 주문 불가 시간대면 0, 평소는 주문 가능 수량과 99 중 작은 값.</summary>
        public int maxQuantity => _isOrderBlocked ? 0 : Math.Min( 99, _orderableQty );

        /// <summary>이 상품의 사이드. 없으면 빈 목록.</summary>
        public List<SideItem> sides { get; set; } = new List<SideItem>();

        public event PropertyChangedEventHandler PropertyChanged;
        private void notify([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
    }

    /// <summary>상품에 붙는 사이드 하나.</summary>
    public class SideItem : INotifyPropertyChanged
    {
        public string sideId { get; init; } = "";
        public string name { get; set; } = "";
        public long salePrice { get; set; }        // 사이드 추가 금액
        public string unitName { get; set; } = "";
        public int maxPerOrder { get; set; } = 1;  // 주문 1건당 최대 수량
        public bool hasImage { get; set; }         // 사이드 사진 유무
        public long imageRevision { get; set; }    // 사진 개정 번호

        private int _orderableQty;                 // 주문 가능 수량(개)
        public int orderableQty
        {
            get => _orderableQty;
            set { if (_orderableQty == value) return; _orderableQty = value; notify(); }
        }

        private BitmapImage _image;
        public BitmapImage image
        {
            get => _image;
            set { if (_image == value) return; _image = value; notify(); notify(nameof(placeholderVisibility)); }
        }
        public Visibility placeholderVisibility => _image == null ? Visibility.Visible : Visibility.Collapsed;

        public event PropertyChangedEventHandler PropertyChanged;
        private void notify([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
    }

    /// <summary>장바구니 항목에 담긴 사이드 하나(상품 1개당 수량 perUnit).</summary>
    public sealed record CartSide( string sideId, string name, long unitPrice, int perUnit );

    /// <summary>사이드 선택 창 한 줄.
    /// 수량 증감·주문 가능 여부·품절/제한 표시를 한 곳에서 관리한다.</summary>
    public class SideOptionItem : INotifyPropertyChanged
    {
        private int _perUnit;

        public SideOptionItem() { }

        public SideItem? side { get; init; }

        /// <summary>이번 선택에서 담을 수 있는 최대 수량.</summary>
        public int maxPerUnit { get; init; }

        public int perUnit
        {
            get => _perUnit;
            set
            {
                if ( _perUnit == value ) return;
                _perUnit = value;
                notify(); notify(nameof( quantityText )); notify(nameof( canDecrease )); notify(nameof( canIncrease ));
            }
        }

        public string name => side.name;
        public string quantityText => _perUnit.ToString( System.Globalization.CultureInfo.InvariantCulture );
        public bool canDecrease => _perUnit > 0;
        public bool canIncrease => _perUnit < maxPerUnit;
        public bool isSoldOut => maxPerUnit <= 0;
        public Visibility soldOutVisibility => isSoldOut ? Visibility.Visible : Visibility.Collapsed;
        public Visibility stepperVisibility => isSoldOut ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>담을 수 있는 수량이 주문 1건당 최대 수량보다 적으면 true.</summary>
        public bool isStockLimited => maxPerUnit > 0 && maxPerUnit < side.maxPerOrder;
        public string priceText => "+" + Kafe.Money.format( side.salePrice ) + " ₫";
        public string limitText
        {
            get
            {
                if ( !isStockLimited )
                    return L.i.f( "Product_SideMaxFormat", side.maxPerOrder );
                return L.i.f( "Product_SideStockLimitedFormat", maxPerUnit );
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void notify( [CallerMemberName] string propertyName = null ) =>
            PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
    }

    /// <summary>주문 화면의 장바구니 항목 — 수량·사이드가 바뀌면 표시가 갱신된다.</summary>
    public class CartItem : INotifyPropertyChanged
    {
        /// <summary>수량 상한.</summary>
        public const int maxQuantity = 99;

        /// <summary>사이드 수정 버튼을 보여줄지.</summary>
        private bool _canEditSides;

        public string productId { get; init; } = "";
        public string name { get; init; } = "";
        public string unitName { get; init; } = "";   // 상품 단위
        public long unitPrice { get; init; }          // 단품 가격

        private int _quantity = 1;
        public int quantity
        {
            get => _quantity;
            set { if (_quantity == value) return; _quantity = value; notify(); notify(nameof(quantityText)); notify(nameof(subtotalText)); }
        }
        public string quantityText => _quantity.ToString();

        private System.Collections.Generic.List<CartSide> _sides = new System.Collections.Generic.List<CartSide>();

        /// <summary>같은 상품·같은 사이드 구성인지 비교하는 키.</summary>
        public string sideKey => buildSideKey(_sides);

        /// <summary>수량이 있는 사이드를 sideId 순으로 "sideId:perUnit" 로 이어 만든 키.</summary>
        public static string buildSideKey(IEnumerable<Windows.CartSide> sides) =>
            string.Join("|", sides
                .Where(i => i.perUnit > 0)
                .OrderBy(i => i.sideId, StringComparer.Ordinal)
                .Select(i => $"{i.sideId}:{i.perUnit}"));

        public string sidesText => string.Join(", ", _sides.Select(i => $"+{i.name} ×{i.perUnit}"));
        public Visibility sidesVisibility => _sides.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        public System.Collections.Generic.List<CartSide> sides
        {
            get => _sides;
            set
            {
                _sides = value ?? new System.Collections.Generic.List<CartSide>();
                notify(); notify(nameof(sidesText)); notify(nameof(sidesVisibility)); notify(nameof(subtotalText));
            }
        }
        public bool canEditSides
        {
            get => _canEditSides;
            set { if (_canEditSides == value) return; _canEditSides = value; notify(); notify(nameof(sideEditVisibility)); }
        }
        public Visibility sideEditVisibility => _canEditSides ? Visibility.Visible : Visibility.Collapsed;

        public long setPrice                       // 단품 가격에 사이드 금액을 더한 1개 가격
        {
            get
            {
                long price = unitPrice;
                foreach ( CartSide s in _sides )
                    price += s.unitPrice * s.perUnit;
                return price;
            }
        }

        public long subtotal => setPrice * _quantity;
        public string subtotalText => Kafe.Money.format( subtotal ) + " ₫";

        public event PropertyChangedEventHandler PropertyChanged;
        private void notify([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
    }

    /// <summary>내 주문 목록의 한 줄.</summary>
    public class MyOrderItem
    {
        public string orderId { get; init; } = "";
        public string linesText { get; init; } = "";      // 주문 내역
        public string totalText { get; init; } = "";      // 금액
        public string stateText { get; init; } = "";      // 상태 표시 글
        public string stateBackground { get; init; } = "#FFD600"; // 상태 바탕색
        public Visibility cancelVisibility { get; init; } = Visibility.Collapsed;
    }
}
