/*
 * Wraps native lighting-calculation routines behind a managed class. Each string argument is
 * copied into unmanaged UTF-16 memory, passed to the native call as a char pointer, and freed once
 * the call returns. FluxTrace_SetWall stores shading and wall surfaces in native arrays with their
 * counts, and FluxTrace_ResetWall frees them, so the two calls must be paired. Dispose calls the
 * reset, so disposing the object releases any surfaces still held.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Lorvolin.LuminousPlanner.SSLibCLI
{
    /// <summary>
    /// One planar surface for shading analysis: an origin, a normal and two in-plane axis vectors,
    /// plus npoly and a flat list of doubles in poly. alloc_surf converts lists of these into the
    /// native arrays.
    /// </summary>
    public struct FluxTrace_Surface // 陰影生成用
    {
        /// <summary>
        /// origin
        /// </summary>
        public double[] org;

        /// <summary>
        /// normal vector
        /// </summary>
        public double[] vectn;

        /// <summary>
        /// horizontal axis vector
        /// </summary>
        public double[] vecth;

        /// <summary>
        ///  vertical axis vector
        /// </summary>
        public double[] vectv;

        /// <summary>
        /// npoly
        /// </summary>
        public int npoly;

        /// <summary>
        /// poly
        /// </summary>
        public List<double> poly;
    };

    public partial class sslib : IDisposable
    {
        // 初期化
        public sslib()
        {
            // Passes 0 to sserrmsg_set once per instance, before any other method can run.
            sserrmsg_set(0);
        }

        /// <summary>
        /// The only resources released are the shading and wall surface arrays, through
        /// FluxTrace_ResetWall.
        /// </summary>
        private void ReleaseResources()
        {
            FluxTrace_ResetWall();
        }

        // 灯器ディレクトリのセット
        public void SetHaikoDirectory(string directory)
        {
            unsafe
            {
                // StringToHGlobalUni copies the string, with a null terminator, into unmanaged
                // memory that the garbage collector will not move. The pointer stays valid for the
                // native call, and the memory must be freed by hand afterwards.
                System.IntPtr ptr = Marshal.StringToHGlobalUni(directory);
                char* p = (char*)ptr.ToPointer();

                sskigo_setdir(p);

                Marshal.FreeHGlobal(ptr);
            }
        }

        // モジュールの暗号化処理
        public int EncodeSSHFile(int Mode, String Dcode, String FileName)
        {
            unsafe
            {
                System.IntPtr ptrhinban = Marshal.StringToHGlobalUni(Dcode);
                char* p_hinban = (char*)ptrhinban.ToPointer();
                System.IntPtr ptrsshfile = Marshal.StringToHGlobalUni(FileName);
                char* p_sshfile = (char*)ptrsshfile.ToPointer();

                // The native result is a short and is widened to int for the caller.
                short ret = sshEncode(Mode, p_hinban, p_sshfile);

                Marshal.FreeHGlobal(ptrhinban);
                Marshal.FreeHGlobal(ptrsshfile);

                return ret;
            }
        }

        // モジュールからIESへの変換
        public int ConvertSSHtoIES(String SSHFile, String IESFile, String Hinban, String LampName, double Fact, int LampNum, double LampLumen, double LuminescenceLength, double LuminescenceWidth, double Power)
        {
            unsafe
            {
                System.IntPtr ptriesfile = Marshal.StringToHGlobalUni(IESFile);
                char* p_iesfile = (char*)ptriesfile.ToPointer();
                System.IntPtr ptrsshfile = Marshal.StringToHGlobalUni(SSHFile);
                char* p_sshfile = (char*)ptrsshfile.ToPointer();
                System.IntPtr ptrhinban = Marshal.StringToHGlobalUni(Hinban);
                char* p_hinban = (char*)ptrhinban.ToPointer();
                System.IntPtr ptrname = Marshal.StringToHGlobalUni(LampName);
                char* p_name = (char*)ptrname.ToPointer();

                // All four buffers stay allocated until the native call returns and are freed only
                // after it, so the native side must not keep these pointers.
                int ret = write_ies_fromSsh(p_sshfile, p_iesfile, p_hinban, p_name, Fact, LampNum, LampLumen, LuminescenceLength, LuminescenceWidth, Power);

                Marshal.FreeHGlobal(ptriesfile);
                Marshal.FreeHGlobal(ptrsshfile);
                Marshal.FreeHGlobal(ptrhinban);
                Marshal.FreeHGlobal(ptrname);

                return ret;
            }

        }

        /// <summary>
        /// Forwards to CalcIlluminanceStatistic2. Its three uniformity outputs go into local
        /// variables and are thrown away, so callers get only the maximum, minimum, average and
        /// count.
        /// </summary>
        public int CalcIlluminanceStatistic(double[] e, int nH, int nV, double hd, double vd,
                                     double[] Block, int PointNum,
                                     double[] TrimBlock, int[] TrimVertexNum, int TrimBlockNum,
                                     ref double e_max, ref double e_min, ref double e_average, ref int num)
        {
            double u_min_average = 0, u_min_max = 0, u_average_max = 0;
            return CalcIlluminanceStatistic2(e, nH, nV, hd, vd,
                                            Block, PointNum,
                                            TrimBlock, TrimVertexNum, TrimBlockNum,
                                            ref e_max, ref e_min, ref e_average,
                                            ref u_min_average, ref u_min_max, ref u_average_max, ref num);
        }

        /// <summary>
        /// Fixes the first argument of CalcLve at 1 and passes the illuminance and reflectance
        /// through unchanged.
        /// </summary>
        public double CalcVeilingLuminanceEnvironment(double shodo, double reflectance)
        {
            return CalcLve(1, shodo, reflectance);
        }

        // 陰影解析用セット
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FluxTrace_SetWall(List<FluxTrace_Surface> ShadingSurfaceDT, List<FluxTrace_Surface> WallDT)
        {
            unsafe
            {
                // The counts are stored here because FluxTrace_ResetWall uses them to know how
                // many elements to walk when freeing each poly. This method returns true in every
                // case.
                shading_num = ShadingSurfaceDT.Count;
                wall_num = WallDT.Count;

                //陰影専用の解析対象面
                shading_surf = alloc_surf(ShadingSurfaceDT);

                //壁面
                wall_surf = alloc_surf(WallDT);

                return true;
            }
        }

        // ワーク領域の削除
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FluxTrace_ResetWall()
        {
            unsafe
            {

                FLUXTRACE_SURF* surf;
                int j;

                // Counts j down from shading_num, so a zero count frees no poly. After the arrays
                // are freed, the counts are set to zero and the pointers to null, so a later call,
                // such as the one from Dispose, skips both loops.
                for (surf = shading_surf, j = shading_num; 0 < j; --j, ++surf)
                    free(surf->poly);
                free(shading_surf);
                shading_num = 0; shading_surf = null;

                for (surf = wall_surf, j = wall_num; 0 < j; --j, ++surf)
                    free(surf->poly);
                free(wall_surf);
                wall_num = 0; wall_surf = null;

                return true;
            }
        } //FluxTrace_ResetWall()

        /// <summary>
        /// Frees the native surfaces only when called with true, which Dispose() does.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Keeps the runtime from running a finalizer for this object once it has been
            // disposed.
            GC.SuppressFinalize(this);
        }
    }
}

namespace Lorvolin.LuminousPlanner.SSDrawLibCLI
{
    public class ssdrawlib : IDisposable
    {
        public ssdrawlib()
        {
        }

        /// <summary>
        /// ssdrawlib holds no state, so disposing it releases nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
