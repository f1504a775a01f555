// Stand-in for the framework's install host, which Mono's own cannot replace here: it
// loads the assembly named last, gives each public [RunInstaller(true)] Installer in it an
// InstallContext of the /Name=Value arguments and calls Install, or Uninstall when /u is given.
// Usage: InstallUtil.exe [/u] [/Name=Value ...] ASSEMBLY.dll
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;

namespace InstallUtil {
    static class Program {
        static void Main(string[] args) {
            bool uninstall = false;
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            List<string> contextArgs = new List<string>();
            for(int i = 0; i < args.Length - 1; i++) {
                int separator = args[i].IndexOf('=');
                if(args[i] == "/u")
                    uninstall = true;
                else if(args[i].StartsWith("/") && separator > 1) {
                    parameters[args[i].Substring(1, separator - 1)] = args[i].Substring(separator + 1);
                    contextArgs.Add(args[i].Substring(1));
                }
            }
            Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(args[args.Length - 1]));
            foreach(Type type in assembly.GetExportedTypes()) {
                RunInstallerAttribute runInstaller = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if(!typeof(Installer).IsAssignableFrom(type) || runInstaller == null || !runInstaller.RunInstaller)
                    continue;
                Installer installer = (Installer)Activator.CreateInstance(type);
                // The context lower-cases values, so each is set again with its case kept.
                installer.Context = new InstallContext(null, contextArgs.ToArray());
                foreach(KeyValuePair<string, string> parameter in parameters)
                    installer.Context.Parameters[parameter.Key] = parameter.Value;
                if(uninstall)
                    installer.Uninstall(null);
                else installer.Install(new Hashtable());
            }
        }
    }
}
