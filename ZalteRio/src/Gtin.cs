/*
 * Checks and normalizes numeric product codes: it validates the mod-10 check digit, expands
 * 8-digit UPC-E to 12-digit UPC-A, lists lookup variants with leading zeros added or dropped, and
 * sorts codes into trade and in-house.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio {
    public static class Gtin {
        public static bool AllDigits(string s) {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>
        /// Weights alternate 3,1,3 leftward from the digit before the check digit. Example
        /// 96385074: 7·3+0+5·3+8+3·3+6+9·3 = 86, and (10−6)%10 = 4 matches the last digit.
        /// </summary>
        public static bool CheckDigitOk(string code) {
            if (!AllDigits(code) || code.Length < 8) return false;
            int sum = 0, mult = 3;
            for (int i = code.Length - 2; i >= 0; i--) {
                sum += (code[i] - '0') * mult;
                mult = mult == 3 ? 1 : 3;
            }
            return (10 - sum % 10) % 10 == code[code.Length - 1] - '0';
        }

        /// <summary>
        /// The last body digit picks the layout, and the check digit is copied rather than
        /// recomputed. Example 01234565: body 123456 ends in 6, giving 012345000065.
        /// </summary>
        public static string UpcEToUpcA(string upce) {
            if (!AllDigits(upce) || upce.Length != 8 || (upce[0] != '0' && upce[0] != '1')) return null;
            string b = upce.Substring(1, 6);
            char n = b[5];
            var sb = new StringBuilder(12);
            sb.Append(upce[0]);
            switch (n) {
                case '0': case '1': case '2':
                    sb.Append(b, 0, 2).Append(n).Append("0000").Append(b, 2, 3); break;
                case '3': sb.Append(b, 0, 3).Append("00000").Append(b, 3, 2); break;
                case '4': sb.Append(b, 0, 4).Append("00000").Append(b[4]); break;
                default:  sb.Append(b, 0, 5).Append("0000").Append(n); break;
            }
            sb.Append(upce[7]);
            return sb.ToString();
        }

        /// <summary>
        /// Trimmed input comes first, and later entries keep their insertion order with duplicates
        /// removed; non-digit input yields only itself. Example: 012345678905 adds 0012345678905
        /// and 00012345678905.
        /// </summary>
        public static List<string> Variants(string code) {
            var outs = new List<string>();
            code = (code ?? "").Trim();
            if (code.Length == 0) return outs;
            outs.Add(code);
            if (!AllDigits(code)) return outs;
            if (code.Length == 12) outs.Add("0" + code);
            if (code.Length == 13 && code[0] == '0') outs.Add(code.Substring(1));
            if (code.Length == 14 && code[0] == '0') {
                outs.Add(code.Substring(1));
                if (code[1] == '0') outs.Add(code.Substring(2));
            }
            if (code.Length >= 8 && code.Length < 14) outs.Add(code.PadLeft(14, '0'));
            if (code.Length == 8) {
                string a = UpcEToUpcA(code);
                if (a != null && CheckDigitOk(a)) { outs.Add(a); outs.Add("0" + a); }
            }
            var d = new List<string>();
            foreach (string v in outs) if (!d.Contains(v)) d.Add(v);
            return d;
        }

        public static bool IsTradeCode(string code) {
            code = (code ?? "").Trim();
            if (!AllDigits(code)) return false;
            // 8 digits pass as EAN-8 or as a UPC-E whose expansion checks out; 12 to 14 digits
            // pass without a check-digit test unless restricted or starting with the prefixes
            // below.
            if (code.Length == 8) return CheckDigitOk(code) || (UpcEToUpcA(code) != null && CheckDigitOk(UpcEToUpcA(code)));
            if (code.Length < 12 || code.Length > 14) return false;
            if (BarcodeGen.IsRestricted(code)) return false;
            if (code.Length == 13 && code[0] == '2') return false;
            if (code.Length == 12 && (code[0] == '2' || code[0] == '4')) return false;
            return true;
        }

        /// <summary>
        /// Any non-blank text that is not a trade code counts as in-house, non-digit text included.
        /// </summary>
        public static bool IsInHouse(string code) { return !string.IsNullOrWhiteSpace(code) && !IsTradeCode(code); }
    }
}
