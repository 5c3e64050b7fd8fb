// Stand-in's own image codecs behind Texture2D.LoadImage/EncodeToJPG and ScreenCapture (not a
// Unity type): a PNG reader and writer (zlib through System.IO.Compression) and a baseline JPEG
// writer. Pixels are RGBA bytes, rows bottom-up as Unity keeps them.
using System; using System.IO; using System.IO.Compression;
namespace UnityEngine {
  internal static class ImageCodec {
    static readonly uint[] crcTable = MakeCrc();
    static uint[] MakeCrc() { var t = new uint[256]; for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; } return t; }
    static uint Crc(byte[] b, int off, int len) { uint c = 0xFFFFFFFFu; for (int i = off; i < off + len; i++) c = crcTable[(c ^ b[i]) & 0xFF] ^ (c >> 8); return c ^ 0xFFFFFFFFu; }
    static void BE(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
    static uint ReadBE(byte[] b, int i) => (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]);

    public static byte[] EncodePng(byte[] rgba, int w, int h) {
      var raw = new byte[h * (w * 4 + 1)];
      for (int y = 0; y < h; y++) { int o = y * (w * 4 + 1); raw[o] = 0; Buffer.BlockCopy(rgba, (h - 1 - y) * w * 4, raw, o + 1, w * 4); }
      var z = new MemoryStream(); z.WriteByte(0x78); z.WriteByte(0x9C);
      using (var d = new DeflateStream(z, CompressionLevel.Optimal, true)) d.Write(raw, 0, raw.Length);
      uint a = 1, b = 0; foreach (var x in raw) { a = (a + x) % 65521; b = (b + a) % 65521; } BE(z, b << 16 | a);
      var png = new MemoryStream(); png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
      var ihdr = new MemoryStream(); BE(ihdr, (uint)w); BE(ihdr, (uint)h); ihdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
      Chunk(png, "IHDR", ihdr.ToArray()); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", new byte[0]);
      return png.ToArray();
    }
    static void Chunk(Stream s, string type, byte[] data) {
      BE(s, (uint)data.Length); var td = new byte[4 + data.Length];
      for (int i = 0; i < 4; i++) td[i] = (byte)type[i]; Buffer.BlockCopy(data, 0, td, 4, data.Length);
      s.Write(td, 0, td.Length); BE(s, Crc(td, 0, td.Length));
    }

    // 8- and 16-bit, non-interlaced PNGs of every colour type; null when it cannot read the data.
    public static byte[] DecodePng(byte[] f, out int w, out int h) {
      w = h = 0;
      // Data that does not begin with the PNG signature, JPEG included, gives null here, whereas
      // Unity's Texture2D.LoadImage also reads JPEG files.
      if (f == null || f.Length < 8 || f[0] != 137 || f[1] != 80 || f[2] != 78 || f[3] != 71) return null;
      int depth = 0, type = 0, inter = 0; byte[] pal = null, trns = null; var idat = new MemoryStream();
      for (int i = 8; i + 8 <= f.Length;) {
        int len = (int)ReadBE(f, i); string t = System.Text.Encoding.ASCII.GetString(f, i + 4, 4); int d = i + 8;
        if (t == "IHDR") { w = (int)ReadBE(f, d); h = (int)ReadBE(f, d + 4); depth = f[d + 8]; type = f[d + 9]; inter = f[d + 12]; }
        else if (t == "PLTE") { pal = new byte[len]; Buffer.BlockCopy(f, d, pal, 0, len); }
        else if (t == "tRNS") { trns = new byte[len]; Buffer.BlockCopy(f, d, trns, 0, len); }
        else if (t == "IDAT") idat.Write(f, d, len);
        else if (t == "IEND") break;
        i = d + len + 4;
      }
      int ch = type == 0 ? 1 : type == 2 ? 3 : type == 3 ? 1 : type == 4 ? 2 : type == 6 ? 4 : 0;
      if (w <= 0 || h <= 0 || inter != 0 || ch == 0 || (type == 3 && pal == null) || (depth != 8 && depth != 16 && !(ch == 1 && depth < 8 && depth != 0))) return null;
      int bpp = Math.Max(1, ch * depth / 8), stride = (w * ch * depth + 7) / 8; var raw = new byte[h * stride];
      var zs = idat.ToArray(); if (zs.Length < 2) return null;
      using (var ds = new DeflateStream(new MemoryStream(zs, 2, zs.Length - 2), CompressionMode.Decompress)) {
        var prev = new byte[stride]; var line = new byte[stride];
        for (int y = 0; y < h; y++) {
          int ft = ds.ReadByte(); if (ft < 0) return null;
          for (int got = 0; got < stride;) { int n = ds.Read(line, got, stride - got); if (n <= 0) return null; got += n; }
          for (int x = 0; x < stride; x++) {
            int a = x >= bpp ? line[x - bpp] : 0, b = prev[x], c = x >= bpp ? prev[x - bpp] : 0, v = line[x];
            switch (ft) {
              case 1: v += a; break; case 2: v += b; break; case 3: v += (a + b) / 2; break;
              case 4: { int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c); v += pa <= pb && pa <= pc ? a : pb <= pc ? b : c; break; }
            }
            line[x] = (byte)v;
          }
          Buffer.BlockCopy(line, 0, raw, y * stride, stride); var s = prev; prev = line; line = s;
        }
      }
      var o = new byte[w * h * 4]; int step = depth / 8;
      for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) {
        int si = y * stride + x * bpp, di = ((h - 1 - y) * w + x) * 4, small = depth < 8 ? raw[y * stride + x * depth / 8] >> (8 - depth - x * depth % 8) & ((1 << depth) - 1) : 0;
        byte S(int k) => depth < 8 ? (byte)(small * 255 / ((1 << depth) - 1)) : raw[si + k * step];
        byte r, g, b, a = 255;
        switch (type) {
          case 0: r = g = b = S(0); break;
          case 4: r = g = b = S(0); a = S(1); break;
          case 2: r = S(0); g = S(1); b = S(2); break;
          case 6: r = S(0); g = S(1); b = S(2); a = S(3); break;
          default: { int p = depth < 8 ? small : raw[si]; if (p * 3 + 2 >= pal.Length) return null; r = pal[p * 3]; g = pal[p * 3 + 1]; b = pal[p * 3 + 2]; if (trns != null && p < trns.Length) a = trns[p]; break; }
        }
        o[di] = r; o[di + 1] = g; o[di + 2] = b; o[di + 3] = a;
      }
      return o;
    }

    // Baseline JPEG, 4:4:4 YCbCr, the standard quantisation (scaled by quality) and Huffman tables.
    static readonly byte[] zig = { 0,1,8,16,9,2,3,10,17,24,32,25,18,11,4,5,12,19,26,33,40,48,41,34,27,20,13,6,7,14,21,28,35,42,49,56,57,50,43,36,29,22,15,23,30,37,44,51,58,59,52,45,38,31,39,46,53,60,61,54,47,55,62,63 };
    static readonly byte[] qLum = { 16,11,10,16,24,40,51,61,12,12,14,19,26,58,60,55,14,13,16,24,40,57,69,56,14,17,22,29,51,87,80,62,18,22,37,56,68,109,103,77,24,35,55,64,81,104,113,92,49,64,78,87,103,121,120,101,72,92,95,98,112,100,103,99 };
    static readonly byte[] qChr = { 17,18,24,47,99,99,99,99,18,21,26,66,99,99,99,99,24,26,56,99,99,99,99,99,47,66,99,99,99,99,99,99,99,99,99,99,99,99,99,99,99,99,99,99,99,99,99,99,99,99,99,99,99,99,99,99,99,99,99,99,99,99,99,99 };
    static readonly byte[] dcBits = { 0,1,5,1,1,1,1,1,1,0,0,0,0,0,0,0 }, dcVals = { 0,1,2,3,4,5,6,7,8,9,10,11 };
    static readonly byte[] dcBitsC = { 0,3,1,1,1,1,1,1,1,1,1,0,0,0,0,0 };
    static readonly byte[] acBits = { 0,2,1,3,3,2,4,3,5,5,4,4,0,0,1,0x7d };
    static readonly byte[] acVals = { 0x01,0x02,0x03,0x00,0x04,0x11,0x05,0x12,0x21,0x31,0x41,0x06,0x13,0x51,0x61,0x07,0x22,0x71,0x14,0x32,0x81,0x91,0xa1,0x08,0x23,0x42,0xb1,0xc1,0x15,0x52,0xd1,0xf0,0x24,0x33,0x62,0x72,0x82,0x09,0x0a,0x16,0x17,0x18,0x19,0x1a,0x25,0x26,0x27,0x28,0x29,0x2a,0x34,0x35,0x36,0x37,0x38,0x39,0x3a,0x43,0x44,0x45,0x46,0x47,0x48,0x49,0x4a,0x53,0x54,0x55,0x56,0x57,0x58,0x59,0x5a,0x63,0x64,0x65,0x66,0x67,0x68,0x69,0x6a,0x73,0x74,0x75,0x76,0x77,0x78,0x79,0x7a,0x83,0x84,0x85,0x86,0x87,0x88,0x89,0x8a,0x92,0x93,0x94,0x95,0x96,0x97,0x98,0x99,0x9a,0xa2,0xa3,0xa4,0xa5,0xa6,0xa7,0xa8,0xa9,0xaa,0xb2,0xb3,0xb4,0xb5,0xb6,0xb7,0xb8,0xb9,0xba,0xc2,0xc3,0xc4,0xc5,0xc6,0xc7,0xc8,0xc9,0xca,0xd2,0xd3,0xd4,0xd5,0xd6,0xd7,0xd8,0xd9,0xda,0xe1,0xe2,0xe3,0xe4,0xe5,0xe6,0xe7,0xe8,0xe9,0xea,0xf1,0xf2,0xf3,0xf4,0xf5,0xf6,0xf7,0xf8,0xf9,0xfa };
    static readonly byte[] acBitsC = { 0,2,1,2,4,4,3,4,7,5,4,4,0,1,2,0x77 };
    static readonly byte[] acValsC = { 0x00,0x01,0x02,0x03,0x11,0x04,0x05,0x21,0x31,0x06,0x12,0x41,0x51,0x07,0x61,0x71,0x13,0x22,0x32,0x81,0x08,0x14,0x42,0x91,0xa1,0xb1,0xc1,0x09,0x23,0x33,0x52,0xf0,0x15,0x62,0x72,0xd1,0x0a,0x16,0x24,0x34,0xe1,0x25,0xf1,0x17,0x18,0x19,0x1a,0x26,0x27,0x28,0x29,0x2a,0x35,0x36,0x37,0x38,0x39,0x3a,0x43,0x44,0x45,0x46,0x47,0x48,0x49,0x4a,0x53,0x54,0x55,0x56,0x57,0x58,0x59,0x5a,0x63,0x64,0x65,0x66,0x67,0x68,0x69,0x6a,0x73,0x74,0x75,0x76,0x77,0x78,0x79,0x7a,0x82,0x83,0x84,0x85,0x86,0x87,0x88,0x89,0x8a,0x92,0x93,0x94,0x95,0x96,0x97,0x98,0x99,0x9a,0xa2,0xa3,0xa4,0xa5,0xa6,0xa7,0xa8,0xa9,0xaa,0xb2,0xb3,0xb4,0xb5,0xb6,0xb7,0xb8,0xb9,0xba,0xc2,0xc3,0xc4,0xc5,0xc6,0xc7,0xc8,0xc9,0xca,0xd2,0xd3,0xd4,0xd5,0xd6,0xd7,0xd8,0xd9,0xda,0xe2,0xe3,0xe4,0xe5,0xe6,0xe7,0xe8,0xe9,0xea,0xf2,0xf3,0xf4,0xf5,0xf6,0xf7,0xf8,0xf9,0xfa };
    static (int[] code, int[] len) Huff(byte[] bits, byte[] vals) {
      var code = new int[256]; var len = new int[256]; int c = 0, k = 0;
      for (int l = 1; l <= 16; l++) { for (int i = 0; i < bits[l - 1]; i++) { code[vals[k]] = c++; len[vals[k]] = l; k++; } c <<= 1; }
      return (code, len);
    }
    static readonly double[] cosT = MakeCos();
    static double[] MakeCos() { var t = new double[64]; for (int x = 0; x < 8; x++) for (int u = 0; u < 8; u++) t[x * 8 + u] = Math.Cos((2 * x + 1) * u * Math.PI / 16) * (u == 0 ? Math.Sqrt(0.125) : 0.5); return t; }

    sealed class BitWriter {
      public readonly MemoryStream s = new MemoryStream(); uint acc; int n;
      public void Put(int code, int len) {
        acc = acc << len | (uint)code & ((1u << len) - 1); n += len;
        while (n >= 8) { n -= 8; byte x = (byte)(acc >> n); s.WriteByte(x); if (x == 0xFF) s.WriteByte(0); }
      }
      public void Flush() { if (n > 0) Put((1 << (8 - n)) - 1, 8 - n); }
    }

    // The last image encoded, kept: a capture taken every frame of an unchanged (blank) view is
    // the same image, so it gives the same bytes without encoding it again.
    static byte[] lastRgba, lastJpg; static int lastW, lastH, lastQ;
    public static byte[] EncodeJpg(byte[] rgba, int w, int h, int quality) {
      if (lastJpg != null && w == lastW && h == lastH && quality == lastQ && rgba.AsSpan().SequenceEqual(lastRgba)) return (byte[])lastJpg.Clone();
      lastJpg = null; var jpg = Jpg(rgba, w, h, quality);
      lastRgba = (byte[])rgba.Clone(); lastW = w; lastH = h; lastQ = quality; lastJpg = jpg; return (byte[])jpg.Clone();
    }
    static byte[] Jpg(byte[] rgba, int w, int h, int quality) {
      quality = Math.Max(1, Math.Min(100, quality)); int scale = quality < 50 ? 5000 / quality : 200 - quality * 2;
      byte[] Q(byte[] b) { var q = new byte[64]; for (int i = 0; i < 64; i++) q[i] = (byte)Math.Max(1, Math.Min(255, (b[i] * scale + 50) / 100)); return q; }
      var ql = Q(qLum); var qc = Q(qChr);
      var dl = Huff(dcBits, dcVals); var al = Huff(acBits, acVals); var dc = Huff(dcBitsC, dcVals); var ac = Huff(acBitsC, acValsC);
      var o = new MemoryStream();
      void W(params byte[] b) => o.Write(b, 0, b.Length);
      void Seg(int marker, byte[] body) { W(0xFF, (byte)marker, (byte)((body.Length + 2) >> 8), (byte)(body.Length + 2)); W(body); }
      W(0xFF, 0xD8);
      Seg(0xE0, new byte[] { 0x4A, 0x46, 0x49, 0x46, 0, 1, 1, 0, 0, 1, 0, 1, 0, 0 });
      var dqt = new byte[130]; dqt[0] = 0; dqt[65] = 1; for (int i = 0; i < 64; i++) { dqt[1 + i] = ql[zig[i]]; dqt[66 + i] = qc[zig[i]]; } Seg(0xDB, dqt);
      Seg(0xC0, new byte[] { 8, (byte)(h >> 8), (byte)h, (byte)(w >> 8), (byte)w, 3, 1, 0x11, 0, 2, 0x11, 1, 3, 0x11, 1 });
      var dht = new MemoryStream();
      void Table(int cls, byte[] bits, byte[] vals) { dht.WriteByte((byte)cls); dht.Write(bits, 0, 16); dht.Write(vals, 0, vals.Length); }
      Table(0x00, dcBits, dcVals); Table(0x10, acBits, acVals); Table(0x01, dcBitsC, dcVals); Table(0x11, acBitsC, acValsC); Seg(0xC4, dht.ToArray());
      Seg(0xDA, new byte[] { 3, 1, 0x00, 2, 0x11, 3, 0x11, 0, 63, 0 });
      var bw = new BitWriter(); var pred = new int[3]; var blk = new double[64]; var tmp = new double[64]; var zz = new int[64];
      int Bits(int v) { v = Math.Abs(v); int n = 0; while (v > 0) { n++; v >>= 1; } return n; }
      void Value(int v, int n) { if (n > 0) bw.Put(v < 0 ? v + (1 << n) - 1 : v, n); }
      // YCbCr planes, top row first, padded to whole blocks by repeating the last row and column.
      int pw = (w + 7) & ~7, ph = (h + 7) & ~7; var planes = new[] { new double[pw * ph], new double[pw * ph], new double[pw * ph] };
      for (int y = 0; y < ph; y++) for (int x = 0; x < pw; x++) {
        int i = ((h - 1 - Math.Min(y, h - 1)) * w + Math.Min(x, w - 1)) * 4, at = y * pw + x; double r = rgba[i], g = rgba[i + 1], b = rgba[i + 2];
        planes[0][at] = 0.299 * r + 0.587 * g + 0.114 * b - 128; planes[1][at] = -0.168736 * r - 0.331264 * g + 0.5 * b; planes[2][at] = 0.5 * r - 0.418688 * g - 0.081312 * b;
      }
      for (int by = 0; by < ph; by += 8) for (int bx = 0; bx < pw; bx += 8) for (int comp = 0; comp < 3; comp++) {
        var pl = planes[comp]; for (int y = 0; y < 8; y++) Array.Copy(pl, (by + y) * pw + bx, blk, y * 8, 8);
        bool flat = true; for (int i = 1; i < 64 && flat; i++) flat = blk[i] == blk[0];
        if (flat) { double dcv = blk[0] * 8; Array.Clear(blk, 0, 64); blk[0] = dcv; }
        else {
          for (int y = 0; y < 8; y++) for (int u = 0; u < 8; u++) { double s = 0; for (int x = 0; x < 8; x++) s += blk[y * 8 + x] * cosT[x * 8 + u]; tmp[y * 8 + u] = s; }
          for (int u = 0; u < 8; u++) for (int v = 0; v < 8; v++) { double s = 0; for (int y = 0; y < 8; y++) s += tmp[y * 8 + u] * cosT[y * 8 + v]; blk[v * 8 + u] = s; }
        }
        var q = comp == 0 ? ql : qc; var hd = comp == 0 ? dl : dc; var ha = comp == 0 ? al : ac;
        for (int i = 0; i < 64; i++) zz[i] = (int)Math.Round(blk[zig[i]] / q[zig[i]]);
        int diff = zz[0] - pred[comp]; pred[comp] = zz[0]; int nb = Bits(diff); bw.Put(hd.code[nb], hd.len[nb]); Value(diff, nb);
        int run = 0;
        for (int i = 1; i < 64; i++) {
          if (zz[i] == 0) { run++; continue; }
          while (run > 15) { bw.Put(ha.code[0xF0], ha.len[0xF0]); run -= 16; }
          nb = Bits(zz[i]); int sym = run << 4 | nb; bw.Put(ha.code[sym], ha.len[sym]); Value(zz[i], nb); run = 0;
        }
        if (run > 0) bw.Put(ha.code[0], ha.len[0]);
      }
      bw.Flush(); var data = bw.s.ToArray(); o.Write(data, 0, data.Length); W(0xFF, 0xD9);
      return o.ToArray();
    }
  }
}
