/*
 * Reads luminaire modules by name from the directory set through sskigo_setdir. A module can be
 * encrypted in place with AES under a key hashed from the product code and marked with an "SSHE"
 * prefix, or written out as IES text. It also computes illuminance statistics over grid points
 * inside a block polygon minus trim polygons and an environmental veiling luminance, and copies
 * flux-trace surfaces into unmanaged memory. Failures return short codes through sserr, which
 * prints only when errmsg_mode is nonzero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Lorvolin.LuminousPlanner.SSLibCLI
{
    /// <summary>
    /// Unmanaged surface record: three inline 3-double vectors, a point count, and a pointer to a
    /// separately allocated coordinate buffer.
    /// </summary>
    internal unsafe struct FLUXTRACE_SURF
    {
        public fixed double org[3];
        public fixed double vectn[3];
        public fixed double vecth[3];
        public fixed double vectv[3];
        public int npoly;
        public double* poly;
    }

    public unsafe partial class sslib
    {
        /// <summary>
        /// Nonzero makes sserr print each message to standard error.
        /// </summary>
        private int errmsg_mode;
        /// <summary>
        /// Base directory for module names; while empty, Path.Combine leaves the name as given, so
        /// it resolves against the current directory.
        /// </summary>
        private string kigo_dir = "";
        private int shading_num, wall_num;
        /// <summary>
        /// Each array made by alloc_surf owns one poly buffer per element, so every s[i].poly needs
        /// its own free before the array itself is freed.
        /// </summary>
        private FLUXTRACE_SURF* shading_surf, wall_surf;

        private void sserrmsg_set(int mode)
        {
            errmsg_mode = mode;
        }

        /// <summary>
        /// new string(char*) reads up to the first null character, so dir must be null-terminated.
        /// </summary>
        private void sskigo_setdir(char* dir)
        {
            kigo_dir = new string(dir);
        }

        /// <summary>
        /// Returns code unchanged so that callers can fail with a single return sserr(...).
        /// </summary>
        private short sserr(short code, string why)
        {
            if (errmsg_mode != 0)
                Console.Error.WriteLine("sslib: " + why);
            return code;
        }

        // モジュールファイル: 灯器ディレクトリからの相対名
        private string ssh_path(char* sshfile)
        {
            // A rooted sshfile makes Path.Combine ignore kigo_dir.
            return Path.Combine(kigo_dir, new string(sshfile));
        }

        private byte[] ssh_read(char* sshfile)
        {
            // Any read failure, such as a missing file, gives null, which callers turn into code
            // -1.
            try { return File.ReadAllBytes(ssh_path(sshfile)); }
            catch (Exception) { return null; }
        }

        private static bool ssh_encoded(byte[] b)
        {
            // Encoded modules begin with the four ASCII bytes SSHE; plain modules begin with
            // numeric text.
            return b.AsSpan().StartsWith("SSHE"u8);
        }

        private static Aes ssh_aes(char* hinban)
        {
            Aes aes = Aes.Create();
            // The key is the 32-byte SHA-256 of the UTF-8 product code, so it is an AES-256 key,
            // and the same hinban always gives the same key.
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(new string(hinban)));
            return aes;
        }

        // 復号できなければ空
        private static byte[] ssh_decrypt(char* hinban, byte[] b)
        {
            // Skips the four prefix bytes; a wrong hinban usually fails the padding check and
            // yields an empty array, which ssh_parse rejects.
            try { return ssh_aes(hinban).DecryptCbc(b.AsSpan(4), new byte[16]); }
            catch (CryptographicException) { return []; }
        }

        // nV nH, 鉛直角 nV, 水平角 nH, 光度 nH x nV; 形式が違えば null
        private static double[] ssh_parse(byte[] b)
        {
            // A null separator array splits on any whitespace, so spaces and line breaks are
            // interchangeable.
            string[] t = Encoding.UTF8.GetString(b).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            double[] v = new double[t.Length];
            for (int i = 0; i < t.Length; i++)
                if (!double.TryParse(t[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]))
                    return null;
            // The token count must match the header: for "3 2" that is 2 + 3 + 2 + 3 * 2 = 13.
            return v.Length > 2 && v[0] >= 1 && v[1] >= 1 && v.Length == 2 + v[0] + v[1] + v[0] * v[1] ? v : null;
        }

        private short sshEncode(int mode, char* hinban, char* sshfile)
        {
            byte[] b = ssh_read(sshfile);
            if (b == null)
                return sserr(-1, "cannot read " + new string(sshfile));
            // Mode 0 needs a plain file and any other mode an encoded one; a mismatch, such as
            // encoding twice, returns -2 without touching the file.
            if (ssh_encoded(b) != (mode != 0))
                return sserr(-2, new string(sshfile) + " is not a module for mode " + mode);
            if (mode == 0)
                b = [.. "SSHE"u8, .. ssh_aes(hinban).EncryptCbc(b, new byte[16])];
            else if (ssh_parse(b = ssh_decrypt(hinban, b)) == null)
                return sserr(-2, "the product code does not decode " + new string(sshfile));
            // Overwrites the module in place.
            File.WriteAllBytes(ssh_path(sshfile), b);
            return 0;
        }

        private static string ies_line(double[] v, int at, int n)
        {
            return string.Join(" ", v.Skip(at).Take(n).Select(d => d.ToString(CultureInfo.InvariantCulture)));
        }

        private short write_ies_fromSsh(char* sshfile, char* iesfile, char* hinban, char* name, double fact, int lampnum, double lumen, double length, double width, double power)
        {
            byte[] b = ssh_read(sshfile);
            if (b == null)
                return sserr(-1, "cannot read " + new string(sshfile));
            // Plain modules are read directly; for them hinban only fills the [LUMCAT] line.
            double[] v = ssh_parse(ssh_encoded(b) ? ssh_decrypt(hinban, b) : b);
            if (v == null)
                return sserr(-2, new string(sshfile) + " is not a module");
            int nV = (int)v[0], nH = (int)v[1];
            // Numeric lines in LM-63 order: lamp count, lumens, multiplier, nV, nH, photometric
            // type 1, units 2, width, length, height 0, then ballast factor 1, 1 and input watts.
            List<string> ies = ["IESNA:LM-63-2002", "[LUMCAT] " + new string(hinban), "[LAMP] " + new string(name), "TILT=NONE",
                string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4} 1 2 {5} {6} 0", lampnum, lumen, fact, nV, nH, width, length),
                "1 1 " + power.ToString(CultureInfo.InvariantCulture), ies_line(v, 2, nV), ies_line(v, 2 + nV, nH)];
            // Each candela line holds the nV values of one horizontal angle; the sample module
            // gives "100 80 10" and "120 90 20".
            for (int h = 0; h < nH; h++)
                ies.Add(ies_line(v, 2 + nV + nH + h * nV, nV));
            // A missing folder or any other write failure returns -3.
            try { File.WriteAllLines(new string(iesfile), ies); }
            catch (Exception) { return sserr(-3, "cannot write " + new string(iesfile)); }
            return 0;
        }

        // 偶奇規則: p の at 番目の頂点から n 頂点の多角形
        private static bool in_poly(double[] p, int at, int n, double x, double y)
        {
            bool c = false;
            // Coordinates are interleaved x, y pairs; j starts at the last vertex, so the closing
            // edge back to the first vertex is tested too.
            for (int i = at, j = at + n - 1; i < at + n; j = i++)
            {
                double xi = p[2 * i], yi = p[2 * i + 1], xj = p[2 * j], yj = p[2 * j + 1];
                // Horizontal edges fail the first test, so the division never meets yj == yi; each
                // edge crossed to the right of x flips c.
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi)
                    c = !c;
            }
            return c;
        }

        /// <summary>
        /// Grid point (i, j) lies at (i * hd, j * vd) and has value e[i + j * nH]. It counts when
        /// inside Block and outside every trim, whose vertices are packed back to back in TrimBlock
        /// with their counts in TrimVertexNum.
        /// </summary>
        public int CalcIlluminanceStatistic2(double[] e, int nH, int nV, double hd, double vd,
                                     double[] Block, int PointNum,
                                     double[] TrimBlock, int[] TrimVertexNum, int TrimBlockNum,
                                     ref double e_max, ref double e_min, ref double e_average,
                                     ref double u_min_average, ref double u_min_max, ref double u_average_max, ref int num)
        {
            double max = double.MinValue, min = double.MaxValue, sum = 0;
            num = 0;
            for (int j = 0; j < nV; j++)
                for (int i = 0; i < nH; i++)
                {
                    bool inside = in_poly(Block, 0, PointNum, i * hd, j * vd);
                    // at advances by each trim's vertex count, so trims of 4 and 3 vertices start
                    // at vertices 0 and 4; the loop stops at the first trim containing the point.
                    for (int k = 0, at = 0; inside && k < TrimBlockNum; at += TrimVertexNum[k++])
                        inside = !in_poly(TrimBlock, at, TrimVertexNum[k], i * hd, j * vd);
                    if (!inside)
                        continue;
                    double v = e[i + j * nH];
                    max = Math.Max(max, v);
                    min = Math.Min(min, v);
                    sum += v;
                    num++;
                }
            // With no point counted, returns -1 and leaves every output except num unchanged.
            if (num == 0)
                return -1;
            e_max = max;
            e_min = min;
            e_average = sum / num;
            // With min 1, max 22 and average 73/7, these give 7/73, 1/22 and 73/154.
            u_min_average = min / e_average;
            u_min_max = min / max;
            u_average_max = e_average / max;
            return 0;
        }

        // 環境による光幕輝度 (CIE 112): Lve = 0.035 ρ E / π
        private double CalcLve(int type, double shodo, double reflectance)
        {
            // For 500 lx and reflectance 0.2: 0.035 * 0.2 * 500 = 3.5, divided by π gives about
            // 1.114.
            return 0.035 * reflectance * shodo / Math.PI;
        }

        private static FLUXTRACE_SURF* alloc_surf(List<FluxTrace_Surface> surfaces)
        {
            // One block holds Count records; npoly is copied as given, and the sample triangle
            // stores 6 doubles for 3 vertices.
            FLUXTRACE_SURF* s = (FLUXTRACE_SURF*)Marshal.AllocHGlobal(sizeof(FLUXTRACE_SURF) * surfaces.Count);
            for (int i = 0; i < surfaces.Count; i++)
            {
                FluxTrace_Surface f = surfaces[i];
                // A fixed buffer's address is already a pointer, so it serves directly as the copy
                // target.
                Marshal.Copy(f.org, 0, (IntPtr)s[i].org, 3);
                Marshal.Copy(f.vectn, 0, (IntPtr)s[i].vectn, 3);
                Marshal.Copy(f.vecth, 0, (IntPtr)s[i].vecth, 3);
                Marshal.Copy(f.vectv, 0, (IntPtr)s[i].vectv, 3);
                s[i].npoly = f.npoly;
                s[i].poly = (double*)Marshal.AllocHGlobal(sizeof(double) * f.poly.Count);
                Marshal.Copy(f.poly.ToArray(), 0, (IntPtr)s[i].poly, f.poly.Count);
            }
            return s;
        }

        private static void free(void* p)
        {
            // Releases memory from AllocHGlobal, including each poly buffer and the record array.
            Marshal.FreeHGlobal((IntPtr)p);
        }
    }
}
