using System;

// Whether a credit sale stays within the customer's credit limit.
namespace ZalteRio {

    public sealed class RemLimitCheck {
        public const string Ok = "ok";
        public const string Warn = "warn";
        public const string Block = "block";

        public long Balance;
        public long After;
        public long Over;
        public long Limit = -1;
        public string Verdict = Ok;

        public bool Refused { get { return Verdict == Block; } }

        // A customer limit of zero or more wins over the shop's; a negative limit means none.
        public static RemLimitCheck Of(RemSettings s, long customerLimit, long balance, long sale) {
            // A negative sale adds nothing, so After is never below Balance.
            RemLimitCheck c = new RemLimitCheck { Balance = balance, After = balance + Math.Max(0L, sale) };
            if (s == null || !s.On) return c;
            c.Limit = customerLimit >= 0 ? customerLimit : s.Limit;
            // A balance exactly at the limit is allowed.
            if (c.Limit < 0 || c.After <= c.Limit) return c;
            c.Over = c.After - c.Limit;
            c.Verdict = s.Block ? Block : Warn;
            return c;
        }
    }
}
