/*
 * Turns an ArtPage into an SVG string whose viewBox is the page size. Write emits markup for each
 * drawing op in order, D turns a path's command bytes into path data, and N formats every number.
 * A Clip op opens a clipped group that stays open until an EndClip; any groups still open at the
 * end are closed before </svg>. Image ops are embedded as base64 PNG data URIs produced by ArtPng.
 */
using System;
using System.Globalization;
using System.Text;

namespace ZalteRio.TableQr
{
    public static class ArtSvg
    {
        /// <summary>
        /// Rounds to three decimals and drops trailing zeros using the invariant culture, so
        /// 1.23456 becomes 1.235 and 2.0 becomes 2, with a dot separator in any locale.
        /// </summary>
        private static string N(double v) { return (Math.Round(v, 3)).ToString("0.###", CultureInfo.InvariantCulture); }

        public static string Write(ArtPage page)
        {
            var sb = new StringBuilder();
            sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 " + N(page.W) + " " + N(page.H) + "\" role=\"img\">");
            int clipN = 0, open = 0;
            foreach (var op in page.Ops)
            {
                switch (op.Kind)
                {
                    case ArtOpKind.Fill:
                        sb.Append("<path fill=\"" + op.Color + "\" d=\"" + D(op.Path) + "\"/>");
                        break;
                    case ArtOpKind.Stroke:
                        sb.Append("<path fill=\"none\" stroke=\"" + op.Color + "\" stroke-width=\"" + N(op.Width) + "\"");
                        if (op.RoundCap) sb.Append(" stroke-linecap=\"round\" stroke-linejoin=\"round\"");
                        if (op.Dash != null) { sb.Append(" stroke-dasharray=\""); foreach (double d in op.Dash) sb.Append(N(d) + " "); sb.Append("\""); }
                        sb.Append(" d=\"" + D(op.Path) + "\"/>");
                        break;
                    case ArtOpKind.Clip:
                        // clipN gives each clipPath its own id (c1, c2, ...), while open counts
                        // the groups not yet closed.
                        clipN++; open++;
                        sb.Append("<clipPath id=\"c" + clipN + "\"><path d=\"" + D(op.Path) + "\"/></clipPath><g clip-path=\"url(#c" + clipN + ")\">");
                        break;
                    case ArtOpKind.EndClip:
                        sb.Append("</g>"); open--;
                        break;
                    case ArtOpKind.Image:
                        sb.Append("<image x=\"" + N(op.X) + "\" y=\"" + N(op.Y) + "\" width=\"" + N(op.W) + "\" height=\"" + N(op.H) +
                                  "\" href=\"data:image/png;base64," + Convert.ToBase64String(ArtPng.Encode(op.Image)) + "\"/>");
                        break;
                }
            }
            while (open-- > 0) sb.Append("</g>");
            sb.Append("</svg>");
            return sb.ToString();
        }

        private static string D(ArtPath p)
        {
            // Command bytes 0 to 4 map to M, L, Q, C and Z, which take 2, 2, 4, 6 and 0 values
            // from the flat Pt array. k is the read cursor, so a Q that follows an M reads Pt[2]
            // to Pt[5].
            var ops = "MLQCZ"; int k = 0; var sb = new StringBuilder();
            foreach (byte c in p.Cmd)
            {
                int np = c == 0 ? 2 : c == 1 ? 2 : c == 2 ? 4 : c == 3 ? 6 : 0;
                sb.Append(ops[c]);
                for (int i = 0; i < np; i++) { if (i > 0) sb.Append(' '); sb.Append(N(p.Pt[k + i])); }
                k += np;
            }
            return sb.ToString();
        }
    }
}
