// json-string escaper (no external deps).
// escapes < so embedded json cannot close a <script> block.
using System.Text;

namespace ZalteRio
{
    public static class Json
    {
        // quote a string as a json string literal.
        public static string Quote(string s)
        {
            // Null is written as an empty string literal, not as null.
            if (s == null) return "\"\"";
            var sb = new StringBuilder(s.Length + 8);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    // Escaping < keeps a closing script tag from ending a script block when the
                    // JSON is embedded in HTML.
                    case '<': sb.Append("\\u003c"); break; // keep </script> out of embedded html
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", Fmt.Inv));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }
    }
}
