/*
 * Tracks one trader-visit admission as a serializable record whose state string moves from
 * preparing to paying to issued to arrived, or to cancelled before it is issued. Each transition
 * method first checks Valid and the current state, and returns false with no change when either
 * check fails.
 */
using System;

namespace Beyond.Core
{
    [Serializable]
    public sealed class TraderVisitAdmission
    {
        public string character = "";
        public string epoch = "";
        public string run = "";
        public string token = "";
        public string payment = "";
        public int floor;
        public int amount;
        public string state = "preparing";
        public float originX;
        public float originY;
        public float originZ;
        /// <summary>
        /// Run is appended as it stands, so each run has its own entry and refund key.
        /// </summary>
        public string EntrySource => "hub:entry:" + run;
        public string RefundSource => "hub:refund:" + run;

        /// <summary>
        /// The four ids must parse as 32 hex digits with no hyphens ("N" format). Floor must be 1
        /// to 20, amount 1 to 1,000,000, and the state one of the five names. The origin must pass
        /// PortalAnchor's Valid check with a zero fourth argument.
        /// </summary>
        public bool Valid => !string.IsNullOrEmpty(character)
            && character.Length <= 32
            && Guid.TryParseExact(epoch, "N", out _)
            && Guid.TryParseExact(run, "N", out _)
            && Guid.TryParseExact(token, "N", out _)
            && Guid.TryParseExact(payment, "N", out _)
            && floor >= 1 && floor <= 20
            && amount >= 1 && amount <= 1000000
            && (state == "preparing" || state == "paying" || state == "issued"
            || state == "arrived" || state == "cancelled")
            && new PortalAnchor(originX, originY, originZ, 0f).Valid;
        public bool IsCurrentPayment => Valid && state == "paying";
        public bool CanRefund => Valid && state == "cancelled";
        public bool BeginPayment()
        {
            if (!Valid || state != "preparing") return false;
            state = "paying";
            return true;
        }
        public bool Issue()
        {
            if (!Valid || state != "paying") return false;
            state = "issued";
            return true;
        }
        public bool Arrive()
        {
            // An admission that has already arrived is accepted again, so a repeated arrival
            // returns true.
            if (!Valid || (state != "issued" && state != "arrived")) return false;
            state = "arrived";
            return true;
        }
        public bool Cancel()
        {
            // Cancelled is accepted again so a repeat cancel succeeds. Issued and arrived
            // admissions can never be cancelled.
            if (!Valid || (state != "preparing" && state != "paying" && state != "cancelled")) return false;
            state = "cancelled";
            return true;
        }
        // Short-lived only: never issue on boot or while the requester is unavailable.
        public void Restart()
        {
            // If Valid fails, Cancel returns false and the state stays preparing or paying.
            if (state == "preparing" || state == "paying") Cancel();
        }
    }
}
