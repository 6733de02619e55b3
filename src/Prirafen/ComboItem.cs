/*
 * View models for buying combos: the combos on sale with their bundled products, and the combo
 * tickets already owned.
 */
namespace Prirafen;

// 살 수 있는 조합 하나
public class ComboItem
{
    public string comboId { get; set; } = "";
    public string name { get; set; } = "";
    public long price { get; set; }
    public bool isBlocked { get; set; }
    public bool isOwned { get; set; }
    public List<ComboBundleItem> bundle { get; set; } = new();
    /// <summary>
    /// True when at least one bundled product is attached.
    /// </summary>
    public bool hasBundle => bundle.Count > 0;
}

// 조합에 딸린 상품
public class ComboBundleItem
{
    public string productId { get; set; } = "";
    public string text { get; set; } = "";
    public bool hasImage { get; set; }
    public long imageRevision { get; set; }
}

// 이미 산 조합 이용권
public class ComboTicketInfo
{
    public string comboId { get; set; } = "";
    public string name { get; set; } = "";
    public int leftMinutes { get; set; }

    /// <summary>
    /// Shows the remaining time as hours and padded minutes. For example, 125 minutes gives "name
    /// (2:05)".
    /// </summary>
    public override string ToString() => name + " (" + leftMinutes / 60 + ":" + (leftMinutes % 60).ToString("D2") + ")";
}
