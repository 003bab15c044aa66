#!/usr/bin/python3
# Makes qrfont.bin (read by src/TableQr/QrFont.cs) from DejaVu Sans Bold (Debian: fonts-dejavu-core).
# Needs Debian's python3-fonttools. Run: /usr/bin/python3 make_qrfont.py [font.ttf] [out.bin]
# Layout: "QRF1", then gzip of two faces: int32 index, uint16 em, int16 ascent, int16 descent,
# uint32 count, then per glyph uint16 codepoint, byte form, uint16 advance, uint16 op count,
# int32 byte length, ops (byte 0 move, 1 line, 2 quad, 3 cubic, 4 close; int16 LE coordinates).
# Forms: 0 isolated, 1 initial, 2 medial, 3 final; lam-alef 4 isolated / 5 final, keyed by the alef.
# Face 0 is read but never drawn from, so it is written empty; face 1 carries every glyph.
import gzip, struct, sys, unicodedata
from fontTools.ttLib import TTFont
from fontTools.pens.basePen import BasePen

src = sys.argv[1] if len(sys.argv) > 1 else "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf"
out = sys.argv[2] if len(sys.argv) > 2 else "qrfont.bin"
font = TTFont(src)
cmap, glyphs, hmtx = font.getBestCmap(), font.getGlyphSet(), font["hmtx"]

class Ops(BasePen):
    def __init__(self):
        BasePen.__init__(self, glyphs); self.data = bytearray(); self.count = 0
    def op(self, code, *pts):
        self.data.append(code); self.count += 1
        for x, y in pts: self.data += struct.pack("<hh", round(x), round(y))
    def _moveTo(self, p): self.op(0, p)
    def _lineTo(self, p): self.op(1, p)
    def _qCurveToOne(self, p1, p2): self.op(2, p1, p2)
    def _curveToOne(self, p1, p2, p3): self.op(3, p1, p2, p3)
    def _closePath(self): self.op(4)

wanted = {}  # (codepoint, form) -> glyph name
latin = list(range(0x20, 0x7F)) + list(range(0xA0, 0x100)) + [0x2013, 0x2014, 0x2018, 0x2019, 0x201C, 0x201D, 0x2026, 0x20AC]
arabic = [0x060C, 0x061B, 0x061F] + list(range(0x0621, 0x064B)) + list(range(0x0660, 0x066B))
for cp in latin + arabic:
    if cp in cmap: wanted[(cp, 0)] = cmap[cp]
forms = {"<initial>": 1, "<medial>": 2, "<final>": 3}
for pf in range(0xFE70, 0xFEFD):
    d = unicodedata.decomposition(chr(pf)).split()
    if pf not in cmap or len(d) < 2: continue
    base = [int(h, 16) for h in d[1:]]
    if len(base) == 2 and base[0] == 0x0644:      # lam-alef ligature
        wanted[(base[1], 4 if d[0] == "<isolated>" else 5)] = cmap[pf]
    elif len(base) == 1 and d[0] in forms and 0x0621 <= base[0] <= 0x064A:
        wanted[(base[0], forms[d[0]])] = cmap[pf]

body = bytearray()
for face, items in enumerate([[], sorted(wanted.items())]):
    body += struct.pack("<iHhhI", face, font["head"].unitsPerEm, font["hhea"].ascent, font["hhea"].descent, len(items))
    for (cp, form), name in items:
        pen = Ops(); glyphs[name].draw(pen)
        body += struct.pack("<HBHHi", cp, form, hmtx[name][0], pen.count, len(pen.data)) + pen.data
with open(out, "wb") as f: f.write(b"QRF1" + gzip.compress(bytes(body), 9, mtime=0))
print(out, len(wanted), "glyphs")
