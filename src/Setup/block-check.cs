namespace 펽 {
    using System;
    using System.Linq;

    /// <summary>
    /// Tells a path inside the Microsoft Store's locked WindowsApps folder, where no mod can be
    /// written and the file itself cannot be seen.
    /// </summary>
    public static class 펋 {
        public static bool 펽(string path) {
            return path.Split('\\', '/').Any(delegate(string folder) {
                return string.Equals(folder, "WindowsApps", StringComparison.OrdinalIgnoreCase);
            });
        }
    }
}
