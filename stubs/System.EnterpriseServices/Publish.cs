// Stand-in for the framework's System.EnterpriseServices.Internal.Publish, whose constructor Mono
// does not implement: only the two members that GACHelper calls, handed on to Mono's gacutil.
using System;
using System.Diagnostics;

namespace System.EnterpriseServices.Internal {
    public class Publish {
        public void GacInstall(string AssemblyPath) {
            RunGacutil("-i", AssemblyPath);
        }
        public void GacRemove(string AssemblyPath) {
            RunGacutil("-us", AssemblyPath);
        }
        static void RunGacutil(string command, string assemblyPath) {
            string arguments = command + " \"" + assemblyPath + "\"";
            // Unlike the framework class, which uses the machine-wide cache, a set MONO_GAC_PREFIX
            // sends gacutil to that prefix's cache instead.
            string gacDir = Environment.GetEnvironmentVariable("MONO_GAC_PREFIX");
            if(!string.IsNullOrEmpty(gacDir))
                arguments += " -gacdir \"" + gacDir + "\"";
            ProcessStartInfo startInfo = new ProcessStartInfo("gacutil", arguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            using(Process gacutil = Process.Start(startInfo)) {
                string output = gacutil.StandardOutput.ReadToEnd();
                gacutil.WaitForExit();
                if(gacutil.ExitCode != 0)
                    throw new InvalidOperationException("gacutil " + arguments + " failed: " + output);
            }
        }
    }
}
