using System;

namespace Beyond.Core {
    /// <summary>A paid trader visit moving through preparing, paying, issued, arrived or cancelled.</summary>
    [Serializable]
    public sealed class TraderVisitAdmission {
        public string character = "", epoch = "", run = "", token = "", payment = "", state = "preparing";
        public int floor, amount;
        public float originX, originY, originZ;
        /// <summary>Set once a cancelled visit's payment is settled; refund reconciliation skips released visits.</summary>
        public bool released;
        public string EntrySource => "hub:entry:" + run;
        public string RefundSource => "hub:refund:" + run;
        /// <summary>
        /// Every field is rechecked on each transition, so a corrupted admission cannot advance.
        /// </summary>
        public bool Valid => !string.IsNullOrEmpty(character) && character.Length <= 32 && Guid.TryParseExact(epoch, "N", out _) && Guid.TryParseExact(run, "N", out _) && Guid.TryParseExact(token, "N", out _) && Guid.TryParseExact(payment, "N", out _) && floor >= 1 && floor <= 20 && amount >= 1 && amount <= 1000000 && new PortalAnchor(originX, originY, originZ, 0).Valid &&
            (state == "preparing" || state == "paying" || state == "issued" || state == "arrived" || state == "cancelled");
        public bool IsCurrentPayment => Valid && state == "paying";
        public bool CanRefund => Valid && state == "cancelled";
        public bool BeginPayment() {
            if (!Valid || state != "preparing") return false;
            state = "paying";
            return true;
        }
        public bool Issue() {
            if (!Valid || state != "paying") return false;
            state = "issued";
            return true;
        }
        public bool Arrive() {
            // Arriving again is accepted so repeated arrival reports succeed.
            if (!Valid || state != "issued" && state != "arrived") return false;
            state = "arrived";
            return true;
        }
        /// <summary>Cancels an admission that has not been issued; cancelling again also succeeds.</summary>
        public bool Cancel() {
            // Issued and arrived admissions cannot be cancelled.
            if (!Valid || state != "preparing" && state != "paying" && state != "cancelled") return false;
            state = "cancelled";
            return true;
        }
        /// <summary>Cancels a preparing or paying admission and keeps issued, arrived and cancelled ones.</summary>
        public void Restart() {
            // Issued and arrived admissions are left untouched.
            if (state == "preparing" || state == "paying") Cancel();
        }
    }
}
