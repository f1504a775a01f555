/*
 * Runs as a .NET installer custom action that registers a Coded UI test extension assembly with
 * each installed Visual Studio version, puts it in the global assembly cache, and undoes both on
 * uninstall. Install first checks that the extension's build number matches the installed
 * DevExpress.Utils assembly. It then finds Visual Studio versions by their registry keys,
 * registers each one, and installs that version's assembly into the GAC only after a successful
 * registration. Versions 2017 and later are registered by copying the assembly into a shared
 * packages folder; older ones get a registry key under their Visual Studio root key.
 */
using System;
using System.Configuration.Install;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace CodedUIExtension.Registrar {
    [RunInstaller(true)]
    public class Registrar : Installer {
        /// <summary>
        /// Values are Visual Studio major versions, used as numbers in file names and registry
        /// paths; for example, VS2015 gives VS14 and 14.0.
        /// </summary>
        enum VSVersion {
            VS2012 = 11,
            VS2013 = 12,
            VS2015 = 14,
            VS2017 = 15,
            VS2019 = 16,
            VS2022 = 17
        }
        GACHelper gacHelper;
        const int DX_FIRST_FRAMEWORK4_VERSION = 131;
        GACHelper GACHelper { get { if(gacHelper == null) gacHelper = new GACHelper(); return gacHelper; } }
        string RegistrySubFolderFor64BitOS { get { return Is64bitOS ? "Wow6432Node\\" : string.Empty; } }
        /// <summary>
        /// A 64-bit Windows is detected by the ProgramFiles(x86) environment variable, and in that
        /// case the Visual Studio keys are looked up under Wow6432Node.
        /// </summary>
        bool Is64bitOS { get { return Environment.GetEnvironmentVariable("ProgramFiles(x86)") != null; } }
        /// <summary>
        /// Replacing the dot gives DevExpressExtensionPackageV23_2.
        /// </summary>
        string ExtensionKeyName { get { return "DevExpressExtensionPackageV" + "23.2".Replace('.', '_'); } }
        string ExtensionSubkeyPath {
            get { return @"TeamTest\UITest\UITestExtensionPackages\" + ExtensionKeyName; }
        }
        string GetExtensionFileName(VSVersion vsVersion) {
            return GetExtensionAssemblyName(vsVersion) + ".dll";
        }
        string GetExtensionAssemblyName(VSVersion vsVersion) {
            return "DevExpress.CodedUIExtension.VS" + (int)vsVersion + ".v23.2";
        }
        string GetExtensionAssemblyPath(VSVersion vsVersion) {
            // Probes four folders under the InstallDir parameter in a fixed order and returns the
            // first file that exists, or null. InstallDir must be set, since Path.Combine throws
            // on a null first argument.
            string result = Path.Combine(Context.Parameters["InstallDir"], @"System\" + GetExtensionFileName(vsVersion));
            if(!File.Exists(result))
                result = Path.Combine(Context.Parameters["InstallDir"], @"System\CodedUI\" + GetExtensionFileName(vsVersion));
            if(!File.Exists(result))
                result = Path.Combine(Context.Parameters["InstallDir"], @"Tools\Windows Forms\" + GetExtensionFileName(vsVersion));
            if(!File.Exists(result))
                result = Path.Combine(Context.Parameters["InstallDir"], @"Tools\" + GetExtensionFileName(vsVersion));
            return File.Exists(result) ? result : null;
        }
        string GetExtensionPackagesFolder(VSVersion vsVersion) {
            // For example, VS2019 gives ProgramFilesX86\Common Files\Microsoft
            // Shared\VSTT\16.0\UITestExtensionPackages.
            return string.Format(@"{0}\Common Files\Microsoft Shared\VSTT\{1}.0\UITestExtensionPackages", 
                                 Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), (int)vsVersion);
        }
        void UpdateVSCache(VSVersion vsVersion, RegistryKey vsKey) {
            // Stores the current time as a UTC Windows file time (100-nanosecond ticks since 1601)
            // in a QWORD value named ConfigurationChanged on the given root key.
            vsKey.SetValue("ConfigurationChanged", DateTime.Now.ToFileTime(), RegistryValueKind.QWord);
        }
        RegistryKey GetVSLocalMachineRegistryKey(VSVersion vsVersion) {
            string vsRootKeyPath = string.Format(@"Software\{0}Microsoft\VisualStudio\{1}.0", RegistrySubFolderFor64BitOS, (int)vsVersion);
            // Opens the key writable so the same handle can take the extension subkey and the
            // timestamp. Returns null when the version's root key is absent, and the caller must
            // Close any non-null key.
            return Microsoft.Win32.Registry.LocalMachine.OpenSubKey(vsRootKeyPath, true);
        }
        VSVersion[] GetAllPossibleVSVersions() {
            return new VSVersion[] { VSVersion.VS2012, VSVersion.VS2013, VSVersion.VS2015, VSVersion.VS2017, VSVersion.VS2019, VSVersion.VS2022 };
        }
        VSVersion[] GetInstalledVSVersions() {
            List<VSVersion> result = new List<VSVersion>();
            // Checks versions oldest first, so the result keeps that order and Install registers
            // in it.
            foreach(VSVersion item in GetAllPossibleVSVersions())
                if(IsRequiredVSInstalled(item))
                    result.Add(item);
            return result.ToArray();
        }
        /// <summary>
        /// Presence of the version's root key counts as installed.
        /// </summary>
        bool IsRequiredVSInstalled(VSVersion vsVersion) {
            RegistryKey vsRootKey = GetVSLocalMachineRegistryKey(vsVersion);
            if(vsRootKey != null) {
                vsRootKey.Close();
                Logger.LogVSFound(vsVersion.ToString());
                return true;
            }
            return false;
        }
        FileVersionInfo GetInstalledDXVersion() {
            string gacPath = Environment.GetEnvironmentVariable("windir") + @"\Microsoft.NET\assembly\GAC_MSIL";
            string dxAssemblyDir = Path.Combine(gacPath, "DevExpress.Utils.v23.2");
            // GAC_MSIL holds one subfolder per installed version of the assembly, and the first
            // listed subfolder is taken. A missing folder, a missing file or unreadable version
            // info gives null.
            if(Directory.Exists(dxAssemblyDir) && Directory.GetDirectories(dxAssemblyDir).Length > 0) {
                string dxAssemblyPath = Directory.GetDirectories(dxAssemblyDir)[0] + @"\DevExpress.Utils.v23.2.dll";
                if(File.Exists(dxAssemblyPath)) {
                    try { return FileVersionInfo.GetVersionInfo(dxAssemblyPath); }
                    catch { }
                }
            }
            return null;
        }
        FileVersionInfo GetCurrentExtensionVersion() {
            string extensionAssemblyPath = null;
            // Stops at the first Visual Studio version, oldest first, whose assembly exists, so
            // only that one assembly's file version is compared.
            foreach(VSVersion possibleVSVersion in GetAllPossibleVSVersions()) {
                extensionAssemblyPath = GetExtensionAssemblyPath(possibleVSVersion);
                if(extensionAssemblyPath != null)
                    break;
            }
            if(extensionAssemblyPath != null) {
                try { return FileVersionInfo.GetVersionInfo(extensionAssemblyPath); }
                catch { }
            }
            return null;
        }
        bool CheckDXVersionsCompability() {
            FileVersionInfo installedDXVersion = GetInstalledDXVersion();
            FileVersionInfo currentExtensionVersion = GetCurrentExtensionVersion();
            if(currentExtensionVersion == null) {
                Logger.LogAssemblyNotFound(string.Empty);
                return false;
            }
            if(installedDXVersion != null && currentExtensionVersion.FileBuildPart != installedDXVersion.FileBuildPart) {
                Logger.LogVersionNotCompatible(currentExtensionVersion, installedDXVersion);
                return false;
            }
            return true;
        }
        bool Register(VSVersion vsVersion) {
            string extensionAssemblyPath = GetExtensionAssemblyPath(vsVersion);
            if(extensionAssemblyPath != null) {
                if(vsVersion >= VSVersion.VS2017)
                    return RegisterInExtensionPackagesFolder(vsVersion, extensionAssemblyPath);
                else return RegisterInLocalMachine(vsVersion, extensionAssemblyPath);
            } else Logger.LogAssemblyNotFound(GetExtensionFileName(vsVersion));
            return false;
        }
        bool RegisterInExtensionPackagesFolder(VSVersion vsVersion, string assemblyPath) {
            string extensionPackagesFolder = GetExtensionPackagesFolder(vsVersion);
            if(!Directory.Exists(extensionPackagesFolder))
                Directory.CreateDirectory(extensionPackagesFolder);
            if(Directory.Exists(extensionPackagesFolder)) {
                // The copy overwrites any existing file, so a reinstall replaces an earlier copy.
                File.Copy(assemblyPath, Path.Combine(extensionPackagesFolder, GetExtensionFileName(vsVersion)), true);
                Logger.LogRegisteringForVSSuccess(vsVersion.ToString());
                return true;
            }
            Logger.LogExtensionPackagesFolderNotFound(extensionPackagesFolder);
            return false;
        }
        bool RegisterInLocalMachine(VSVersion vsVersion, string assemblyPath) {
            RegistryKey vsRootKey = GetVSLocalMachineRegistryKey(vsVersion);
            // Without a root key nothing is written, and false is returned without a log line.
            if(vsRootKey != null) {
                AddExtensionKeyToRegistry(vsRootKey, assemblyPath);
                UpdateVSCache(vsVersion, vsRootKey);
                vsRootKey.Close();
                Logger.LogRegisteringForVSSuccess(vsVersion.ToString());
                return true;
            }
            return false;
        }
        void AddExtensionKeyToRegistry(RegistryKey vsRootKey, string assemblyPath) {
            RegistryKey extensionKey = vsRootKey.CreateSubKey(ExtensionSubkeyPath);
            // extensionKey.Name is the full path starting with HKEY_LOCAL_MACHINE, which
            // Registry.SetValue needs; the empty value name sets the key's default value to the
            // assembly path.
            Microsoft.Win32.Registry.SetValue(extensionKey.Name, "", assemblyPath);
            extensionKey.Close();
        }
        void InstallInGAC(VSVersion vsVersion) {
            string extensionPath = GetExtensionAssemblyPath(vsVersion);
            if(extensionPath != null) {
                // Any GAC failure is logged and swallowed, so the registration for this version
                // stands even when the GAC install fails.
                try {
                    GACHelper.InstallInGAC(extensionPath);
                    Logger.LogGacInstallingSuccess(GetExtensionFileName(vsVersion));
                } catch { Logger.LogGacInstallingFailure(GetExtensionFileName(vsVersion)); }
            } else Logger.LogAssemblyNotFound(GetExtensionFileName(vsVersion));
        }
        void RemoveFromLocalMachine(VSVersion vsVersion) {
            RegistryKey vsRootKey = GetVSLocalMachineRegistryKey(vsVersion);
            if(vsRootKey != null) {
                RemoveExtensionKeyFromRegistry(vsRootKey);
                UpdateVSCache(vsVersion, vsRootKey);
                vsRootKey.Close();
            }
        }
        void RemoveExtensionKeyFromRegistry(RegistryKey vsRootKey) {
            RegistryKey extensionKey = vsRootKey.OpenSubKey(ExtensionSubkeyPath);
            // The subkey is opened only to test that it exists and is closed before deletion.
            // DeleteSubKey removes just the leaf key and leaves the TeamTest and UITest parent
            // keys.
            if(extensionKey != null) {
                extensionKey.Close();
                vsRootKey.DeleteSubKey(ExtensionSubkeyPath);
            }
        }
        void RemoveFromExtensionPackagesFolder(VSVersion vsVersion) {
            string extensionPackagesFolder = GetExtensionPackagesFolder(vsVersion);
            string assemblyPath = Path.Combine(extensionPackagesFolder, GetExtensionFileName(vsVersion));
            // Only the copied assembly is deleted; the packages folder itself stays in place.
            if(File.Exists(assemblyPath))
                File.Delete(assemblyPath);
        }
        void UninstallFromGAC(VSVersion vsVersion) {
            string assemblyPath = GetExtensionAssemblyPath(vsVersion);
            // Removal needs the source assembly still present under InstallDir, because GacRemove
            // is given its path; the GAC query uses the simple assembly name.
            if(assemblyPath != null && GACHelper.IsAssemblyInGAC(GetExtensionAssemblyName(vsVersion)))
                GACHelper.UninstallFromGAC(assemblyPath);
        }
        public override void Install(System.Collections.IDictionary stateSaver) {
            Logger.LogEntry();
            base.Install(stateSaver);
            if(CheckDXVersionsCompability()) {
                VSVersion[] vsVersions = GetInstalledVSVersions();
                if(vsVersions.Length > 0) {
                    foreach(VSVersion vsVersion in vsVersions) {
                        // Each version has its own try, so an exception in one version is logged
                        // and the next version is still processed.
                        try {
                            if(Register(vsVersion))
                                InstallInGAC(vsVersion);
                        }
                        catch(Exception e) {
                            Logger.LogUnhandledException(e.Message);
                        }
                    }
                } else Logger.LogVSNotFound();
            }
            Logger.LogExit();
        }
        public override void Uninstall(System.Collections.IDictionary savedState) {
            // Failures in base.Uninstall are logged here and not rethrown.
            try {
                base.Uninstall(savedState);
                // Every possible version is cleaned, not just installed ones, since the
                // environments set may have changed since install; each version is tried in
                // its own try so one failure does not skip the others.
                foreach(VSVersion vsVersion in GetAllPossibleVSVersions()) {
                    try {
                        // Within one version, an exception in the folder or registry step skips
                        // that version's GAC removal.
                        if(vsVersion >= VSVersion.VS2017)
                            RemoveFromExtensionPackagesFolder(vsVersion);
                        else RemoveFromLocalMachine(vsVersion);
                        UninstallFromGAC(vsVersion);
                    }
                    catch(Exception e) {
                        Logger.LogUnhandledException(e.Message);
                    }
                }
            }
            catch(Exception e) {
                Logger.LogUnhandledException(e.Message);
            }
        }
        Logger _logger;
        /// <summary>
        /// Created on first use with the Context current at that moment, then reused; with a null
        /// Context the logger writes nothing.
        /// </summary>
        Logger Logger {
            get {
                if(_logger == null) {
                    _logger = new Logger(this.Context);
                }
                return _logger;
            }
        }
    }
}
