using TelneRen;

namespace Kafe;

public static class PayMethods
{
    // 손님이 고를 수 있는 수단. 잔액(Wallet)은 조합·상품에만 쓴다.
    public static readonly PayMethod[] clientOptions = { PayMethod.Cash, PayMethod.Bank, PayMethod.Card, PayMethod.Wallet };

    // 매장이 고른 코드 중 쓸 수 있는 것만. 하나도 없으면 전부
    public static PayMethod[] normalizeClient(int[]? codes, PayMethod[] options)
    {
        var picked = (codes ?? Array.Empty<int>()).Select(i => (PayMethod)i).Where(options.Contains).Distinct().ToArray();
        return picked.Length > 0 ? picked : options;
    }

    public static string getName(PayMethod method) => L.i["PayMethod_" + method];
}
