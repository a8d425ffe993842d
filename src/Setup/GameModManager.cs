/*
 * Keeps an observable list of game folders gathered from a saved list file and from registry
 * locations, and runs mod install and uninstall for each folder. LoadGamePathsAsync sends every
 * candidate through AddGamePathAsync without saving. AddGamePathAsync filters by executable name,
 * a blocking check, file existence and folder duplication, then creates a GamePath and reads its
 * state. Each GamePath wraps an installer for its folder and raises change notifications so its
 * Path and State can be bound, with Path carrying progress text while an install runs.
 */
namespace Setup {
    using System;
    using System.IO;
    using System.Linq;
    using System.Diagnostics;
    using System.Threading.Tasks;
    using System.ComponentModel;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using Microsoft.Win32;

    public class GameModManager {
        /// <summary>
        /// This class only appends to the list. Each new entry's Id is the count before it was
        /// added, so Ids run 0, 1, 2 in order of acceptance.
        /// </summary>
        public ObservableCollection<GamePath> AllGamePaths { get; set; }

        /// <summary>
        /// FindExecutable tries these names in this order. A path counts as supported only if its
        /// file name matches one of them exactly, case included.
        /// </summary>
        private static readonly List<string> ExecutableNames = new List<string>() { a.n.폇(), a.n.폌(), a.n.편() };
        /// <summary>
        /// IsGameRunning looks these names up and KillGameProcesses matches against them.
        /// </summary>
        private static readonly List<string> ProcessNames = new List<string>() { a.n.퍵(), a.n.펧(), a.n.퍻() };

        public GameModManager () {
            AllGamePaths = new ObservableCollection<GamePath>();
        }

        /// <summary>
        /// Sources are read in a fixed order: the saved list file, then the folder from the
        /// local-machine key, then value names under two current-user keys. Duplicates are rejected
        /// by folder, so the first source to name a folder decides its executable and Id. Every add
        /// passes save as false, so loading never rewrites the list file.
        /// </summary>
        public async Task LoadGamePathsAsync () {
            string[] lines;
            #region GamePathFile
            // A missing list file is treated as an empty one, so the registry sources are still
            // read.
            if (File.Exists(a.n.퍣())) lines = File.ReadAllLines(a.n.퍣());
            else lines = new string[] { };
            foreach (string line in lines)
                await AddGamePathAsync(line, false);
            #endregion

            #region ManualGamePath
            using (RegistryKey installKey = Registry.LocalMachine.OpenSubKey(a.n.펟())) {
                if (installKey != null) {
                    // The stored value is treated as a folder. If none of the executable names
                    // exists there, FindExecutable returns null and AddGamePathAsync reports
                    // NotSupported for it instead of throwing.
                    string executablePath = FindExecutable(Convert.ToString(installKey.GetValue(a.n.퍧())));
                    await AddGamePathAsync(executablePath, false);
                }

                #region RecentlyPlayData
                using (RegistryKey recentKey = Registry.CurrentUser.OpenSubKey(a.n.펛())) {
                    if (recentKey != null) {
                        // Here the value names themselves, not their data, are the candidate
                        // executable paths.
                        foreach (string name in recentKey.GetValueNames()) {
                            await AddGamePathAsync(name, false);
                        }
                    }

                    using (RegistryKey playedKey = Registry.CurrentUser.OpenSubKey(a.n.펈())) {
                        if (playedKey != null) {
                            foreach (string name in playedKey.GetValueNames()) {
                                await AddGamePathAsync(name, false);
                            }
                        }
                    }
                }
                #endregion
            }
            #endregion
        }

        /// <summary>
        /// The checks run in this order and the first one that fails decides the result. A missing
        /// file with an unsupported name therefore reports NotSupported, not FileNotFound. Any
        /// result other than Added leaves both the collection and the list file unchanged.
        /// </summary>
        public async Task<AddResult> AddGamePathAsync (string path, bool save) {
            if (!IsSupportedExecutable(path)) {
                return AddResult.NotSupported;
            }
            // A true result from this check rejects the path as Blocked, before the file existence
            // check runs.
            if (펽.펋.펽(path)) {
                return AddResult.Blocked;
            }
            if (!File.Exists(path)) {
                return AddResult.FileNotFound;
            }
            // Duplicates are judged by folder, not by full path, so a second supported executable
            // in a folder already listed reports AlreadyAdded. The comparison is string Equals,
            // which is ordinal and case-sensitive.
            if (AllGamePaths.FirstOrDefault(delegate(GamePath existing) {
                return existing.GetDirectory().Equals(Path.GetDirectoryName(path));
            }) != null) {
                return AddResult.AlreadyAdded;
            }
            // With two entries already present, the new entry gets Id 2. Its state is read before
            // it joins the collection, so bound views never see it without a state.
            GamePath gamePath = new GamePath(AllGamePaths.Count, path);
            gamePath.State = await gamePath.GetStateAsync();
            AllGamePaths.Add(gamePath);
            // Saving rewrites the file from the whole collection, not just the new entry.
            if (save) {
                SaveGamePaths();
            }
            return AddResult.Added;
        }

        private void SaveGamePaths () {
            // Each entry is rebuilt from the real folder and the executable name, so progress text
            // held in Path during an install never reaches the file.
            string contents = string.Join(a.n.퍪(), AllGamePaths.Select(delegate(GamePath gamePath) {
                return Path.Combine(gamePath.GetDirectory(), gamePath.GetExecutableName());
            }).ToArray());
            File.WriteAllText(a.n.퍣(), contents);
        }

        /// <summary>
        /// Returns the first name in ExecutableNames order that exists in the folder, or null when
        /// none does.
        /// </summary>
        public static string FindExecutable (string directory) {
            foreach (string name in ExecutableNames) {
                string candidate = Path.Combine(directory, name);
                if (File.Exists(candidate)) {
                    return candidate;
                }
            }
            return null;
        }

        public static bool IsSupportedExecutable (string path) {
            return ExecutableNames.Contains(Path.GetFileName(path));
        }

        /// <summary>
        /// Returns true as soon as any process with one of the listed names is found.
        /// </summary>
        public static bool IsGameRunning () {
            foreach (string name in ProcessNames) {
                if (Process.GetProcessesByName(name).Length != 0) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each running process name is matched exactly against the list. An exception from Kill,
        /// for example for a process that has already exited, propagates and stops the remaining
        /// kills.
        /// </summary>
        public static void KillGameProcesses () {
            foreach (Process process in Process.GetProcesses()) {
                if (ProcessNames.Contains(process.ProcessName)) {
                    process.Kill();
                }
            }
        }

        public class GamePath : INotifyPropertyChanged {
            public event PropertyChangedEventHandler PropertyChanged;

            private int id;
            private string path;
            private ModState state;
            private 펽.퍯 modInstaller;
            private string dataDirectory;
            private string executableName;
            private string directory;

            public int Id {
                get {
                    return id;
                }
                set {
                    id = value;
                }
            }

            public string Path {
                get {
                    return path;
                }
                set {
                    path = value;
                    OnPropertyChanged(a.n.펍());
                }
            }

            public ModState State {
                get {
                    return state;
                }
                set {
                    state = value;
                    OnPropertyChanged(a.n.펃());
                }
            }

            /// <summary>
            /// Path becomes the folder of the given executable. GetDirectoryName yields null for a
            /// null path or a root, which throws here, so callers must pass a file inside a folder.
            /// The installer, the data subfolder and the executable name are all derived from that
            /// folder.
            /// </summary>
            public GamePath(int id, string executablePath) {
                Id = id;
                Path = System.IO.Path.GetDirectoryName(executablePath);
                if (Path == null) {
                    throw new ArgumentNullException(a.n.퍙());
                }
                directory = Path;
                modInstaller = new 펽.퍯(Path);
                dataDirectory = System.IO.Path.Combine(Path, a.n.펾());
                executableName = System.IO.Path.GetFileName(executablePath);
            }

            public string GetExecutableName () {
                return executableName;
            }

            /// <summary>
            /// The real folder, which Path stops holding while an install shows its progress there.
            /// </summary>
            public string GetDirectory () {
                return directory;
            }

            /// <summary>
            /// All three must exist for the folder to count as a game. Otherwise GetStateAsync
            /// reports Invalid without asking the installer.
            /// </summary>
            private bool HasRequiredFiles () {
                return Directory.Exists(dataDirectory) && File.Exists(System.IO.Path.Combine(Path, a.n.퍢())) && File.Exists(System.IO.Path.Combine(Path, a.n.펠()));
            }

            public void SetPath (string value) {
                Path = value;
            }

            /// <summary>
            /// The installer check runs on the thread pool, and its true or false result maps to
            /// Installed or Uninstalled.
            /// </summary>
            public async Task<ModState> GetStateAsync () {
                if (!HasRequiredFiles()) {
                    return ModState.Invalid;
                }
                return (await Task.Run(() => modInstaller.펽())) ? ModState.Installed : ModState.Uninstalled;
            }

            /// <summary>
            /// State shows Installing for the whole run. The final State is read again from disk
            /// rather than taken from the install result, which is returned separately.
            /// </summary>
            public async Task<bool> InstallAsync () {
                State = ModState.Installing;

                // During install the Path property is overwritten with progress text for display,
                // so the real folder is put back afterwards.
                bool result = await Task.Run(() => RunInstall());
                Path = GetDirectory();

                State = await GetStateAsync();
                return result;
            }

            /// <summary>
            /// Unlike InstallAsync, the uninstall call runs on the calling thread before the first
            /// await. State is again recomputed from disk afterwards.
            /// </summary>
            public async Task<bool> UninstallAsync (bool restoreBackup) {
                State = ModState.Uninstalling;

                bool result = modInstaller.펽(restoreBackup);

                State = await GetStateAsync();
                return result;
            }

            protected virtual void OnPropertyChanged ([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// Assigns the value and raises PropertyChanged only when it differs under the default
            /// comparer, and returns whether it changed.
            /// </summary>
            protected bool SetField<T> (ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) {
                if (EqualityComparer<T>.Default.Equals(field, value)) {
                    return false;
                }
                field = value;
                OnPropertyChanged(propertyName);
                return true;
            }

            /// <summary>
            /// Each progress string the installer reports replaces Path, which raises
            /// PropertyChanged so bound views show it.
            /// </summary>
            private Task<bool> RunInstall () {
                return modInstaller.펽((string progress) => {
                    this.SetPath(progress);
                });
            }
        }


        /// <summary>
        /// GetStateAsync yields only Invalid, Installed or Uninstalled. Installing and Uninstalling
        /// are set while the operations run.
        /// </summary>
        public enum ModState {
            Uninstalled = 0,
            Invalid = 1,
            Installed = 2,
            Installing = 3,
            Uninstalling = 4,
            LegacyInstalled = 5,
        }

        /// <summary>
        /// Each value matches one early return in AddGamePathAsync.
        /// </summary>
        public enum AddResult {
            Added = 0,
            FileNotFound = 1,
            NotSupported = 2,
            Blocked = 3,
            AlreadyAdded = 4,
        }
    }
}
