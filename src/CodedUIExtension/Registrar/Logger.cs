/*
 * Writes timestamped installer log lines through an InstallContext, but only when the context
 * exists and its LogtoConsole parameter is true; otherwise every message is dropped. Entry and
 * exit markers name the calling method taken from the stack. Each of the other public methods
 * fills one fixed message template.
 */
using System;
using System.Diagnostics;
using System.Configuration.Install;

namespace CodedUIExtension.Registrar {
    class Logger {
        InstallContext context;

        public Logger(InstallContext context) {
            this.context = context;
        }
        /// <summary>
        /// Frame 0 is this method and frame 1 is LogEntry or LogExit, so frame 2 is the method that
        /// called them; for example, Install calling LogEntry yields "Install".
        /// </summary>
        string GetProcName () {
            StackFrame callerFrame = new StackTrace(0).GetFrame(2);
            return callerFrame.GetMethod().Name;
        }
        /// <summary>
        /// Each line is the timestamp, this logger's full type name and the message, separated by
        /// tabs; the timestamp uses dots in both the date and the time.
        /// </summary>
        void LogMessage(string message) {
            if(context != null && context.IsParameterTrue("LogtoConsole"))
                context.LogMessage(string.Format("{0}\t{1}\t{2}", 
                    DateTime.Now.ToString("yyyy.MM.dd HH.mm.ss"), GetType().FullName, message));
        }
        public void LogEntry() {
            // The > prefix marks method entry and the < in LogExit marks exit, so paired lines
            // bracket a call.
            LogMessage(">\t" + GetProcName());
        }
        public void LogExit() {
            LogMessage("<\t" + GetProcName());
        }
        const string EXTENSION_ASSEMBLY_NOT_FOUND_MESSAGE = "The installer cannot locate the CUIT extension assembly {0}. The registration will not be completed.";
        const string VERSIONS_NOT_COMPATIBLE_MESSAGE = "WARNING: Version {0} of CUIT Extension is not compatible with version {1} of installed DevExpresss WinForms Controls. CUIT Extension will not be registered.";
        const string REQUIRED_VS_NOT_FOUND_MESSAGE = "WARNING: Required Visual Studio version is not found. CUIT Extensions have not been registered and have not been installed to GAC. Please check system requirements here http://help.vendor.example/#CodedUIExtension";
        const string VS_VERSION_FOUND_MESSAGE = "{0} has been found";
        const string EXTENSION_PACKAGES_FOLDER_NOT_FOUND_MESSAGE = "WARNING: {0} folder is not found";
        const string REGISTERING_FOR_VS_VERSION_SUCCESS_MESSAGE = "CUIT Extension has been successfully registered for {0}";
        const string GAC_INSALLING_FAILURE_MESSAGE = "WARNING: {0} has not been installed to GAC";
        const string GAC_INSALLING_SUCCESS_MESSAGE = "{0} has been successfully installed to GAC";
        /// <summary>
        /// The name fills the {0} slot; Registrar passes an empty string when no extension assembly
        /// was found for any Visual Studio version.
        /// </summary>
        public void LogAssemblyNotFound(string assemblyName) {
            LogMessage(string.Format(EXTENSION_ASSEMBLY_NOT_FOUND_MESSAGE, assemblyName));
        }
        /// <summary>
        /// Both versions are rendered through FileVersionInfo.ToString rather than as bare version
        /// numbers.
        /// </summary>
        public void LogVersionNotCompatible(FileVersionInfo currentVersion, FileVersionInfo installedVersion) {
            LogMessage(string.Format(VERSIONS_NOT_COMPATIBLE_MESSAGE,
                currentVersion.ToString(), installedVersion.ToString()));
        }
        public void LogVSNotFound() {
            LogMessage(REQUIRED_VS_NOT_FOUND_MESSAGE);
        }
        public void LogVSFound(string vsName) {
            LogMessage(string.Format(VS_VERSION_FOUND_MESSAGE, vsName));
        }
        public void LogExtensionPackagesFolderNotFound(string folderPath) {
            LogMessage(string.Format(EXTENSION_PACKAGES_FOLDER_NOT_FOUND_MESSAGE, folderPath));
        }
        public void LogRegisteringForVSSuccess(string vsName) {
            LogMessage(string.Format(REGISTERING_FOR_VS_VERSION_SUCCESS_MESSAGE, vsName));
        }
        public void LogGacInstallingSuccess(string extensionFileName) {
            LogMessage(string.Format(GAC_INSALLING_SUCCESS_MESSAGE, extensionFileName));
        }
        public void LogGacInstallingFailure(string extensionFileName) {
            LogMessage(string.Format(GAC_INSALLING_FAILURE_MESSAGE, extensionFileName));
        }
        /// <summary>
        /// Only the exception message is logged, without its type or stack trace.
        /// </summary>
        public void LogUnhandledException(string message) {
            LogMessage("Unhandled exception: " + message);
        }
    }
}
