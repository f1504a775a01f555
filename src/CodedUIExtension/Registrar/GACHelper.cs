/*
 * Checks whether an assembly is in the global assembly cache through the native fusion cache
 * interface. It also installs or removes assemblies by file path through the Publish class. The
 * query turns any failure into false, while install and removal pass Publish's exceptions on to
 * the caller.
 */
using System;
using System.Runtime.InteropServices;
using System.EnterpriseServices.Internal;
using System.Runtime.CompilerServices;

namespace CodedUIExtension.Registrar {
    public class GACHelper {

        /// <summary>
        /// Returns an HRESULT as a pointer-sized value; zero means success, and the out parameter
        /// then holds the cache object.
        /// </summary>
        [DllImport("fusion.dll")]
        static extern IntPtr CreateAssemblyCache(out IAssemblyCache ppAsmCache, int
            reserved);
        
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct AssemblyInfo {
            public int cbAssemblyInfo; // size of this structure for future expansion
            public int assemblyFlags;
            public long assemblySizeInKB;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string currentAssemblyPath;
            public int cchBuf; // size of path buf.
        }


        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("e707dcde-d1cd-11d2-bab9-00c04f8eceae")]
        interface IAssemblyCache {
            int UninstallAssembly();

            /// <summary>
            /// PreserveSig hands back the HRESULT instead of throwing, so a missing assembly shows
            /// up as a nonzero value.
            /// </summary>
            [MethodImpl(MethodImplOptions.PreserveSig)]
            IntPtr  QueryAssemblyInfo(int flags,
                [MarshalAs(UnmanagedType.LPWStr)] string assemblyName,
                ref AssemblyInfo assemblyInfo);
            int CreateAssemblyCacheItem();
            int CreateAssemblyScavenger();
            int InstallAssembly();
        }

        Publish publish;
        public GACHelper() {
            publish = new Publish();
        }
        public bool IsAssemblyInGAC(string assemblyName) {
            try {
                AssemblyInfo aInfo = new AssemblyInfo();
                // The path buffer is 512 null characters, matching the length given in cchBuf.
                aInfo.cchBuf = 512;
                aInfo.currentAssemblyPath = new String('\0', aInfo.cchBuf);

                IAssemblyCache ac;
                IntPtr hr = CreateAssemblyCache(out ac, 0);
                if(hr == IntPtr.Zero) {
                    // only the necessary flag and assemblyName are set here...
                    // see Fusion.idl for more info on the other flags :)
                    hr = ac.QueryAssemblyInfo(1, assemblyName, ref aInfo);
                    if(hr != IntPtr.Zero)
                        return false;
                    else
                        return true;
                }
                else
                    Marshal.ThrowExceptionForHR(hr.ToInt32());
                return false;
            }
            catch {
                return false;
            }
        }

        public void UninstallFromGAC(string assemblyPath) {
            publish.GacRemove(assemblyPath);
        }
        public void InstallInGAC(string assemblyPath) {
            publish.GacInstall(assemblyPath);
        }
    }
}
