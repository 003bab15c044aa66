/*
 * Encodes an RGBA image as a PNG byte array. Encode puts a zero filter byte in front of each pixel
 * row, deflates the rows into a zlib stream with an Adler-32 trailer, and writes the signature,
 * IHDR, IDAT and IEND chunks through Chunk, which adds each chunk's length and CRC-32. The CRC
 * table in _crc is built on the first Chunk call and reused afterwards.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace ZalteRio.TableQr
{
    public static class ArtPng
    {
        public static byte[] Encode(QrImage img)
        {
            // Each row gets one leading filter byte. The new array is zero-filled, so every row
            // uses filter 0 and the pixels are copied in unchanged. For W = 3, stride = 13.
            int stride = img.W * 4 + 1; var raw = new byte[stride * img.H];
            for (int y = 0; y < img.H; y++) Buffer.BlockCopy(img.Rgba, y * img.W * 4, raw, y * stride + 1, img.W * 4);
            byte[] idat;
            using (var ms = new MemoryStream())
            {
                // The zlib stream header comes first. The deflate stream must be disposed before
                // the checksum is appended so that its last block is flushed, and leaveOpen keeps
                // ms usable afterwards.
                ms.WriteByte(0x78); ms.WriteByte(0x9C);
                using (var d = new DeflateStream(ms, CompressionLevel.Fastest, true)) d.Write(raw, 0, raw.Length);
                uint a = 1, b = 0;
                // Adler-32 of the uncompressed rows, written big-endian after the deflate data as
                // zlib requires.
                foreach (byte c in raw) { a = (a + c) % 65521; b = (b + a) % 65521; }
                uint ad = (b << 16) | a;
                ms.WriteByte((byte)(ad >> 24)); ms.WriteByte((byte)(ad >> 16)); ms.WriteByte((byte)(ad >> 8)); ms.WriteByte((byte)ad);
                idat = ms.ToArray();
            }
            using (var o = new MemoryStream())
            {
                byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 }; o.Write(sig, 0, 8);
                var ihdr = new byte[13];
                // Bit depth 8 and colour type 6 (RGBA); the last three header bytes stay zero.
                Be(ihdr, 0, (uint)img.W); Be(ihdr, 4, (uint)img.H); ihdr[8] = 8; ihdr[9] = 6;
                Chunk(o, "IHDR", ihdr); Chunk(o, "IDAT", idat); Chunk(o, "IEND", new byte[0]);
                return o.ToArray();
            }
        }
        private static void Be(byte[] b, int i, uint v) { b[i] = (byte)(v >> 24); b[i + 1] = (byte)(v >> 16); b[i + 2] = (byte)(v >> 8); b[i + 3] = (byte)v; }
        private static uint[] _crc;
        private static void Chunk(Stream o, string type, byte[] data)
        {
            if (_crc == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
                _crc = t;
            }
            var len = new byte[4]; Be(len, 0, (uint)data.Length); o.Write(len, 0, 4);
            var name = System.Text.Encoding.ASCII.GetBytes(type); o.Write(name, 0, 4); o.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFFu;
            // The CRC covers the chunk type and the data but not the length field.
            foreach (byte x in name) crc = _crc[(crc ^ x) & 0xFF] ^ (crc >> 8);
            foreach (byte x in data) crc = _crc[(crc ^ x) & 0xFF] ^ (crc >> 8);
            crc ^= 0xFFFFFFFFu;
            var cb = new byte[4]; Be(cb, 0, crc); o.Write(cb, 0, 4);
        }
    }
}
