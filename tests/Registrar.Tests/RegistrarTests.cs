/*
 * Drives the Registrar assembly end to end: each test fakes a machine with registry key folders, a
 * suite assembly under windir and extension assemblies under the install folder, runs the
 * installer, then checks values.xml files, GAC folders, copies under /Common Files and the log.
 * Run fails the test on any nonzero exit code, so refusals are checked only through log text and
 * missing keys.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace CodedUIExtension.Registrar.Tests {
    /// <summary>
    /// Each test runs the install host stand-in as its own mono process, on a registry, windir,
    /// install folder and GAC of its own, with assemblies compiled at run time.
    /// </summary>
    public class RegistrarTests : IDisposable {
        static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own random folder.
        /// </summary>
        readonly string temp = Path.Combine(Path.GetTempPath(), "registrar-" + Path.GetRandomFileName());
        string InstallDir { get { return Path.Combine(temp, "install"); } }
        const string ExtensionKey = @"TeamTest\UITest\UITestExtensionPackages\DevExpressExtensionPackageV23_2";

        /// <summary>
        /// Stops at the first ancestor holding a stubs folder, used as the root for the built
        /// InstallUtil and Registrar.
        /// </summary>
        static string FindRoot(string folder) {
            return Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
        }
        /// <summary>
        /// Reads all of standard output before waiting, so a child that fills the pipe cannot
        /// block.
        /// </summary>
        static string Run(ProcessStartInfo startInfo) {
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            using(Process process = Process.Start(startInfo)) {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, startInfo.FileName + " " + startInfo.Arguments + ": " + output);
                return output;
            }
        }
        string RunInstaller(string options, bool programFilesX86 = false) {
            // The Registrar assembly goes last, since the install host loads the final argument;
            // /LogtoConsole=true puts the log into the returned output.
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"/InstallDir={2}\" /LogtoConsole=true \"{3}\"",
                Path.Combine(Root, "stubs/InstallUtil/bin/Debug/net48/InstallUtil.exe"), options, InstallDir,
                Path.Combine(Root, "src/CodedUIExtension/Registrar/bin/Debug/net48/CodedUIExtension.Registrar.dll")));
            // MONO_IOMAP lets the child open backslash paths, MONO_REGISTRY_PATH moves Mono's
            // registry emulation into temp, and the Publish stub reads MONO_GAC_PREFIX.
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(temp, "registry");
            startInfo.EnvironmentVariables["MONO_GAC_PREFIX"] = Path.Combine(temp, "gac");
            startInfo.EnvironmentVariables["windir"] = Path.Combine(temp, "windir");
            // The host's value is always dropped; only programFilesX86 runs see one, set to temp.
            startInfo.EnvironmentVariables.Remove("ProgramFiles(x86)");
            if(programFilesX86)
                startInfo.EnvironmentVariables["ProgramFiles(x86)"] = temp;
            return Run(startInfo);
        }
        void Compile(string path, string fileVersion, bool strongNamed) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string source = Path.Combine(temp, "version.cs");
            // Every call overwrites version.cs, so builds differ only in file version; the key
            // pair is made once per test and then reused.
            File.WriteAllText(source, "[assembly: System.Reflection.AssemblyFileVersion(\"" + fileVersion + "\")]");
            string key = Path.Combine(temp, "key.snk");
            if(strongNamed && !File.Exists(key))
                Run(new ProcessStartInfo("sn", "-q -k \"" + key + "\""));
            Run(new ProcessStartInfo("mcs", string.Format("-target:library \"-out:{0}\" {1} \"{2}\"", path, strongNamed ? "\"-keyfile:" + key + "\"" : "", source)));
        }
        static string Extension(int vsVersion) {
            return "DevExpress.CodedUIExtension.VS" + vsVersion + ".v23.2";
        }
        string ExtensionPath(int vsVersion) {
            // The backslash stays in this string on Unix, e.g.
            // .../install/System\DevExpress.CodedUIExtension.VS14.v23.2.dll, the form the registry
            // value is compared with, while AddExtension writes the file under
            // .../install/System/.
            return Path.Combine(InstallDir, @"System\" + Extension(vsVersion) + ".dll");
        }
        void AddExtension(int vsVersion, string fileVersion = "23.2.5.0", bool strongNamed = true) {
            Compile(ExtensionPath(vsVersion).Replace('\\', '/'), fileVersion, strongNamed);
        }
        void AddSuite(string fileVersion) {
            Compile(Path.Combine(temp, "windir/Microsoft.NET/assembly/GAC_MSIL/DevExpress.Utils.v23.2/v4.0_" + fileVersion + "/DevExpress.Utils.v23.2.dll"), fileVersion, false);
        }
        string RegistryKeyFolder(string vsKey) {
            // Each key is a lower-cased folder holding a values.xml; e.g.
            // Microsoft\VisualStudio\14.0 maps to
            // temp/registry/LocalMachine/software/microsoft/visualstudio/14.0.
            return Path.Combine(temp, "registry/LocalMachine", (@"Software\" + vsKey).ToLowerInvariant().Replace('\\', '/'));
        }
        void AddVS(int vsVersion, string wow6432Node = "") {
            Directory.CreateDirectory(RegistryKeyFolder(wow6432Node + @"Microsoft\VisualStudio\" + vsVersion + ".0"));
        }
        string RegistryValue(string vsKey, string name) {
            string values = Path.Combine(RegistryKeyFolder(vsKey), "values.xml");
            if(!File.Exists(values))
                return null;
            // Null when there is no values.xml or no such value; an empty name selects the default
            // value, and a duplicated name throws.
            return XDocument.Load(values).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).SingleOrDefault();
        }
        static string PackagesCopy(int vsVersion) {
            // Rooted at the file system root, outside temp, so Dispose deletes these separately.
            return "/Common Files/Microsoft Shared/VSTT/" + vsVersion + ".0/UITestExtensionPackages/" + Extension(vsVersion) + ".dll";
        }
        bool InGAC(int vsVersion) {
            return Directory.Exists(Path.Combine(temp, "gac/lib/mono/gac", Extension(vsVersion)));
        }
        string InstallForVS2015AndVS2019(bool strongNamed) {
            AddVS(14);
            AddVS(16);
            // This suite version matches AddExtension's default file version; VS 14 and 16 are
            // logged as VS2015 and VS2019.
            AddSuite("23.2.5.0");
            AddExtension(14, strongNamed: strongNamed);
            AddExtension(16, strongNamed: strongNamed);
            return RunInstaller("");
        }
        public void Dispose() {
            foreach(int vsVersion in new[] { 15, 16, 17 })
                File.Delete(PackagesCopy(vsVersion));
            Directory.Delete(temp, true);
        }

        [Fact]
        public void InstallRegistersEachFoundVersionAndPutsItIntoTheGAC() {
            string log = InstallForVS2015AndVS2019(true);
            Assert.Equal(ExtensionPath(14), RegistryValue(@"Microsoft\VisualStudio\14.0\" + ExtensionKey, ""));
            Assert.NotNull(RegistryValue(@"Microsoft\VisualStudio\14.0", "ConfigurationChanged"));
            Assert.True(File.Exists(PackagesCopy(16)));
            Assert.True(InGAC(14) && InGAC(16));
            Assert.Contains("CUIT Extension has been successfully registered for VS2015", log);
            Assert.Contains("CUIT Extension has been successfully registered for VS2019", log);
            Assert.Contains(Extension(14) + ".dll has been successfully installed to GAC", log);
            Assert.Contains(Extension(16) + ".dll has been successfully installed to GAC", log);
        }
        [Fact]
        public void UninstallRemovesRegistryKeyPackagesCopyAndGACEntries() {
            InstallForVS2015AndVS2019(true);
            RunInstaller("/u");
            Assert.False(Directory.Exists(RegistryKeyFolder(@"Microsoft\VisualStudio\14.0\" + ExtensionKey)));
            Assert.False(File.Exists(PackagesCopy(16)));
            Assert.False(InGAC(14) || InGAC(16));
        }
        [Fact]
        public void ExtensionThatTheGACRefusesIsStillRegistered() {
            // gacutil refuses assemblies without a strong name; the registry value and packages
            // copy must still be written and the refusal only logged.
            string log = InstallForVS2015AndVS2019(false);
            Assert.Equal(ExtensionPath(14), RegistryValue(@"Microsoft\VisualStudio\14.0\" + ExtensionKey, ""));
            Assert.True(File.Exists(PackagesCopy(16)));
            Assert.Contains("WARNING: " + Extension(14) + ".dll has not been installed to GAC", log);
        }
        [Fact]
        public void RefusalsRegisterNothing() {
            AddVS(14);
            AddSuite("23.2.6.0");
            Assert.Contains("cannot locate the CUIT extension assembly", RunInstaller(""));
            AddExtension(14, "23.2.5.0");
            Assert.Contains("is not compatible", RunInstaller(""));
            Assert.False(Directory.Exists(RegistryKeyFolder(@"Microsoft\VisualStudio\14.0\TeamTest")));
            // With the VS keys and windir gone no Visual Studio is found; the run must still exit
            // with 0.
            Directory.Delete(RegistryKeyFolder("Microsoft"), true);
            Directory.Delete(Path.Combine(temp, "windir"), true);
            Assert.Contains("WARNING: Required Visual Studio version is not found", RunInstaller(""));
            Assert.False(Directory.Exists(RegistryKeyFolder("Microsoft")));
        }
        [Fact]
        public void SixtyFourBitSystemRegistersUnderWow6432Node() {
            AddVS(14, @"Wow6432Node\");
            AddExtension(14);
            Assert.Contains("CUIT Extension has been successfully registered for VS2015", RunInstaller("", true));
            Assert.Equal(ExtensionPath(14), RegistryValue(@"Wow6432Node\Microsoft\VisualStudio\14.0\" + ExtensionKey, ""));
        }
    }
}
