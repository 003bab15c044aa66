/*
 * Validates GS1 numbers of 8, 12, 13 or 14 digits by recomputing the final check digit from the
 * digits before it.
 */
using System;

namespace ZalteRio
{
    // فحص رقم GS1 بطول 8 أو 12 أو 13 أو 14 رقماً مع رقم التحقق في آخره.
    public static class BarcodeCheck
    {
        public static bool IsValidGs1(string code)
        {
            if (code == null)
            {
                return false;
            }
            code = code.Trim();
            if (code.Length != 8 && code.Length != 12 && code.Length != 13
                && code.Length != 14)
            {
                return false;
            }
            foreach (char c in code)
            {
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }
            // The body is every digit but the last, and the computed digit is compared as a
            // character.
            return CheckDigit(code.Substring(0, code.Length - 1)) == code[code.Length - 1];
        }

        // رقم التحقق لجسم من أي طول (ميزان مواضع: يميناً 3 ثم 1).
        public static char CheckDigit(string body)
        {
            // Weights run from the rightmost body digit as 3, 1, 3, and so on. Example: body
            // 290000000001 gives 1×3 + 9×3 + 2×1 = 32, so the digit is (10 − 2) % 10 = 8. An empty
            // body or a non-digit gives '?', which never equals a digit.
            if (string.IsNullOrEmpty(body))
            {
                return '?';
            }
            int sum = 0;
            for (int i = 0; i < body.Length; i++)
            {
                char d = body[body.Length - 1 - i];
                if (d < '0' || d > '9')
                {
                    return '?';
                }
                sum += (d - '0') * (i % 2 == 0 ? 3 : 1);
            }
            return (char)('0' + (10 - (sum % 10)) % 10);
        }
    }
}
