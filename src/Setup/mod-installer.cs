namespace 펽 {
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// Installs the mod shipped in the folder Mod beside the program into one game folder, keeping
    /// each game file it replaces as name + ".bak" until the mod is removed.
    /// </summary>
    public class 퍯 {
        private static readonly string ModDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mod");

        private readonly string gameDirectory;

        public 퍯(string gameDirectory) {
            this.gameDirectory = gameDirectory;
        }

        /// <summary>
        /// True when every mod file stands in the game folder at the same relative path with the
        /// same bytes.
        /// </summary>
        public bool 펽() {
            return ModFiles().All(delegate(string file) {
                return SameBytes(Path.Combine(ModDirectory, file), Path.Combine(gameDirectory, file));
            });
        }

        /// <summary>
        /// Copies each mod file into place, reporting its relative path; a game file it replaces
        /// is kept once as .bak, so a reinstall never takes the mod's own file for a backup.
        /// </summary>
        public Task<bool> 펽(Action<string> progress) {
            return Task.Run(delegate() {
                return Run(delegate() {
                    foreach (string file in ModFiles()) {
                        progress(file);
                        string source = Path.Combine(ModDirectory, file);
                        string target = Path.Combine(gameDirectory, file);
                        if (File.Exists(target) && !File.Exists(target + ".bak") && !SameBytes(source, target)) {
                            File.Copy(target, target + ".bak");
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(source, target, true);
                    }
                });
            });
        }

        /// <summary>
        /// Deletes each mod file from the game folder and, when asked, moves its .bak back in its
        /// place; otherwise the backups stay.
        /// </summary>
        public bool 펽(bool restoreBackup) {
            return Run(delegate() {
                foreach (string file in ModFiles()) {
                    string target = Path.Combine(gameDirectory, file);
                    if (File.Exists(target)) {
                        File.Delete(target);
                    }
                    if (restoreBackup && File.Exists(target + ".bak")) {
                        File.Move(target + ".bak", target);
                    }
                }
            });
        }

        private static string[] ModFiles() {
            return Directory.GetFiles(ModDirectory, "*", SearchOption.AllDirectories).Select(delegate(string file) {
                return file.Substring(ModDirectory.Length).TrimStart(Path.DirectorySeparatorChar);
            }).ToArray();
        }

        private static bool SameBytes(string first, string second) {
            return File.Exists(second) && File.ReadAllBytes(first).SequenceEqual(File.ReadAllBytes(second));
        }

        private static bool Run(Action work) {
            try {
                work();
                return true;
            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
                return false;
            }
        }
    }
}
