/*
 * Verifies an ECDSA signature over the SHA-256 digest of data, given a public key as two 32-byte
 * big-endian coordinates and a 64-byte signature made of r followed by s. Verify first rejects
 * keys that are off the curve and r or s values out of range. It then computes u1·G + u2·Q with
 * Twin, which runs on Jacobian points through Double and Add. It converts the result back to
 * affine form with a single modular inverse and compares its x coordinate mod N with r.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

namespace Infinite {
      public static class EcdsaP256 {
            static readonly BigInteger P = Parse("ffffffff00000001000000000000000000000000ffffffffffffffffffffffff");
            /// <summary>
            /// Double uses 3(X−Z²)(X+Z²) for the tangent term, which equals 3X²+aZ⁴ only because a
            /// is fixed at −3 here.
            /// </summary>
            static readonly BigInteger A = P - 3;
            static readonly BigInteger B = Parse("5ac635d8aa3a93e7b3ebbd55769886bc651d06b0cc53b0f63bce3c3e27d2604b");
            static readonly BigInteger N = Parse("ffffffff00000000ffffffffffffffffbce6faada7179e84f3b9cac2fc632551");
            static readonly BigInteger Gx = Parse("6b17d1f2e12c4247f8bce6e563a440f277037d812deb33a0f4a13945d898c296");
            static readonly BigInteger Gy = Parse("4fe342e2fe1a7f9b8ee7eb4a7c0f9e162bce33576b315ececbb6406837bf51f5");

            /// <summary>
            /// Jacobian point whose affine form is (X/Z², Y/Z³); any Z of zero means the point at
            /// infinity, and the code builds that as (1, 1, 0).
            /// </summary>
            struct J { public BigInteger X, Y, Z; }

            static BigInteger Parse(string hex) {
                  // The leading "0" keeps the parse non-negative: "ff" alone would parse as −1,
                  // while "0ff" gives 255.
                  return BigInteger.Parse("0" + hex, System.Globalization.NumberStyles.HexNumber);
            }

            static BigInteger Big(byte[] be, int offset, int count) {
                  // The extra top byte stays zero, so BigInteger reads the value as unsigned;
                  // {0x80} becomes 128, not −128.
                  var le = new byte[count + 1];
                  for (var i = 0; i < count; i++) le[i] = be[offset + count - 1 - i];
                  return new BigInteger(le);
            }

            static BigInteger Mod(BigInteger v, BigInteger m) {
                  // C# % keeps the dividend's sign (−3 % 7 is −3), so negatives are shifted into
                  // [0, m).
                  v %= m;
                  return v.Sign < 0 ? v + m : v;
            }

            static J Double(J p) {
                  // A point with Y = 0 doubles to infinity.
                  if (p.Z.IsZero || p.Y.IsZero) return new J { X = 1, Y = 1, Z = 0 };
                  var yy = Mod(p.Y * p.Y, P);
                  var s = Mod(4 * p.X * yy, P);
                  var zz = Mod(p.Z * p.Z, P);
                  var t = Mod(3 * (p.X - zz) * (p.X + zz), P);
                  var x = Mod(t * t - 2 * s, P);
                  var y = Mod(t * (s - x) - 8 * yy * yy, P);
                  var z = Mod(2 * p.Y * p.Z, P);
                  return new J { X = x, Y = y, Z = z };
            }

            static J Add(J p, J q) {
                  if (p.Z.IsZero) return q;
                  if (q.Z.IsZero) return p;
                  var z12 = Mod(p.Z * p.Z, P);
                  var z22 = Mod(q.Z * q.Z, P);
                  var u1 = Mod(p.X * z22, P);
                  var u2 = Mod(q.X * z12, P);
                  var s1 = Mod(p.Y * z22 * q.Z, P);
                  var s2 = Mod(q.Y * z12 * p.Z, P);
                  // Equal u values mean equal affine x: differing s values mean the points are
                  // negatives of each other (sum is infinity); equal s means the same point, which
                  // must be doubled because h would be zero.
                  if (u1 == u2) {
                        if (s1 != s2) return new J { X = 1, Y = 1, Z = 0 };
                        return Double(p);
                  }
                  var h = Mod(u2 - u1, P);
                  var r = Mod(s2 - s1, P);
                  var h2 = Mod(h * h, P);
                  var h3 = Mod(h2 * h, P);
                  var v = Mod(u1 * h2, P);
                  var x = Mod(r * r - h3 - 2 * v, P);
                  var y = Mod(r * (v - x) - s1 * h3, P);
                  var z = Mod(p.Z * q.Z * h, P);
                  return new J { X = x, Y = y, Z = z };
            }

            static J Twin(BigInteger u1, BigInteger u2, J q) {
                  var g = new J { X = Gx, Y = Gy, Z = 1 };
                  // G+Q is precomputed so that each bit pair costs at most one addition.
                  var gq = Add(g, q);
                  var r = new J { X = 1, Y = 1, Z = 0 };
                  // For u1 = 5 (101) and u2 = 2 (10): bits = 3, r goes G, then 2G+Q, then 4G+2Q+G
                  // = 5G+2Q.
                  var bits = Math.Max(Length(u1), Length(u2));
                  for (var i = bits - 1; i >= 0; i--) {
                        r = Double(r);
                        var a = Bit(u1, i);
                        var b = Bit(u2, i);
                        if (a && b) r = Add(r, gq);
                        else if (a) r = Add(r, g);
                        else if (b) r = Add(r, q);
                  }
                  return r;
            }

            static int Length(BigInteger v) {
                  var n = 0;
                  // Returns 0 for zero, in which case Twin's loop is skipped.
                  while (!v.IsZero) { v >>= 1; n++; }
                  return n;
            }

            static bool Bit(BigInteger v, int i) {
                  return !((v >> i) & 1).IsZero;
            }

            public static bool Verify(byte[] x, byte[] y, byte[] data, byte[] signature) {
                  if (x.Length != 32 || y.Length != 32 || signature.Length != 64) return false;
                  var qx = Big(x, 0, 32);
                  var qy = Big(y, 0, 32);
                  var r = Big(signature, 0, 32);
                  var s = Big(signature, 32, 32);
                  // Rejects coordinates outside the field and points that fail y² = x³ + ax + b
                  // mod P.
                  if (qx >= P || qy >= P || Mod(qy * qy - (qx * qx * qx + A * qx + B), P) != 0) return false;
                  // Requires r and s in [1, N−1]; a zero s would have no inverse.
                  if (r.Sign <= 0 || r >= N || s.Sign <= 0 || s >= N) return false;
                  byte[] hash;
                  using (var algorithm = SHA256.Create()) hash = algorithm.ComputeHash(data);
                  // The whole 256-bit digest is used as e, with no truncation.
                  var e = Big(hash, 0, 32);
                  // Fermat inverse, s^(N−2) mod N, which relies on N being prime.
                  var inverse = BigInteger.ModPow(s, N - 2, N);
                  var u1 = Mod(e * inverse, N);
                  var u2 = Mod(r * inverse, N);
                  var point = Twin(u1, u2, new J { X = qx, Y = qy, Z = 1 });
                  if (point.Z.IsZero) return false;
                  // Inverts Z the same way mod P; multiplying by zinv twice gives X/Z².
                  var zinv = BigInteger.ModPow(point.Z, P - 2, P);
                  var affineX = Mod(point.X * zinv % P * zinv, P);
                  return Mod(affineX, N) == r;
            }
      }
}
