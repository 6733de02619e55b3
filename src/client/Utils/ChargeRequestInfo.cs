using Kafe;

namespace TelneRen.Utils {
    // One charge or combo purchase request as the counter lists it
    public class ChargeRequestInfo {
        public string chargeId { get; set; } = "";
        public ChargeRequestKind kind { get; set; }
        public ChargeRequestState state { get; set; }
        public long amount { get; set; }
        public PayMethod method { get; set; }
        public string comboId { get; set; } = "";
        public string comboName { get; set; } = "";
        public long requestedAtMs { get; set; }

        public bool isCombo() {
            return kind == ChargeRequestKind.Combo;
        }

        public bool isOpen() {
            return state == ChargeRequestState.Pending || state == ChargeRequestState.Approving;
        }

        // Once the counter starts approving, only the counter can stop it
        public bool canCancel() {
            return state == ChargeRequestState.Pending;
        }

        public string getSubjectText() {
            return isCombo() ? comboName : Money.format(amount) + " ₫";
        }

        public long getDisplayAmount() {
            return amount;
        }
    }
}
