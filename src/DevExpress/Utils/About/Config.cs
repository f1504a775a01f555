/*
 * Provides a no-op DesignMode method and a SecurityHelper whose IsPartialTrust always returns
 * false.
 */
namespace DevExpress.Utils.About {
    class UAlgo {
        public static void DesignMode() { }
    }
}

namespace DevExpress.Data.Helpers {
    public static class SecurityHelper {
        public static bool IsPartialTrust { get { return false; } }
    }
}
