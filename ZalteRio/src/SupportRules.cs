using System;

namespace ZalteRio
{
    // محرّكات دعم العميل عن بُعد:
    //  - مولّد كود الجلسة
    //  - جرد الإعدادات المسموح تعديلها + قواعد التحقق منها
    //  - الآثار الجانبية (تشغيل ميزة بيشغل اللي وراها)
    //  - صياغة سجل التغيّير والطوست
    public static partial class SupportRules
    {
        // حروف صعب تتلخبط: بدون 0 و1 وi وl وo
        public const string Alphabet = "abcdefghjkmnpqrstuvwxyz23456789";
        public const string SecretAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        public const int Minutes = 60;

        // كود جلسة: 8 حروف
        public static string SessionCode(byte[] random)
        {
            if (random == null || random.Length < 8) throw new ArgumentException("random");
            var sb = new System.Text.StringBuilder(8);
            // Taking a byte modulo 31 makes the first 8 letters slightly more likely than the rest
            // (256 = 8×31 + 8); only the first 8 bytes are used.
            for (var i = 0; i < 8; i++) sb.Append(Alphabet[random[i] % Alphabet.Length]);
            return sb.ToString();
        }
        // كلمة الجهاز: حرف لكل بايت (16 على الأقل)
        public static string Secret(byte[] random)
        {
            if (random == null || random.Length < 16) throw new ArgumentException("random");
            var sb = new System.Text.StringBuilder(random.Length);
            // One character per byte, so the secret is as long as the input; modulo 62 makes the
            // first 8 characters slightly more likely than the rest.
            foreach (var b in random) sb.Append(SecretAlphabet[b % SecretAlphabet.Length]);
            return sb.ToString();
        }
        public static bool IsSessionCode(string s)
        {
            // Codes are checked case-sensitively in lower case, so the upper-case display form
            // "ABCD-EFGH" doesn't pass as a code.
            if (s == null || s.Length != 8) return false;
            foreach (var ch in s)
                if (Alphabet.IndexOf(ch) < 0) return false;
            return true;
        }
        // العرض: أربعة أربعة بشرطة وبحروف كبيرة (ABCD-EFGH)
        public static string Display(string code)
        {
            // Anything that isn't a valid code is shown as it is, and null is shown as "".
            if (!IsSessionCode(code)) return code ?? "";
            return code.Substring(0, 4).ToUpperInvariant() + "-" + code.Substring(4).ToUpperInvariant();
        }
    }
}
