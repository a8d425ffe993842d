/*
 * Tests for GameModManager and StartupTask that run against game folders built under a fresh temp
 * root, which each test also makes the working directory. The saved list is a relative file, so
 * the manager reads and writes it inside that root. Dispose undoes the directory change and
 * removes the registry keys and the root. MakeGame builds a folder, AddedGame registers it with a
 * new manager, and InstalledGame installs the mod on top of that. The process tests start copies
 * of /bin/sleep under chosen names so that Process.GetProcessesByName can find them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Setup.Converters;
using Xunit;
using static Setup.GameModManager;

// The tests share the working directory, where the saved list lives, and the registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Setup.Tests
{
    /// <summary>
    /// Runs GameModManager as MainWindow does, on game folders made in a temp folder. The names are
    /// those of the hidden-strings stand-in in stubs/.
    /// </summary>
    public class GameModManagerTests : IDisposable
    {
        /// <summary>
        /// The tests expect the program's Mod folder to hold a file by this name; when a test
        /// writes the game's own file at this path, the install has something to back up.
        /// </summary>
        private const string ModFile = "placeholder.txt";
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, and xUnit makes a new instance for
        /// each test, so every test starts in an empty folder of its own.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This is read before the constructor changes it, so Dispose can restore it.
        /// </summary>
        private readonly string previousDirectory = Environment.CurrentDirectory;

        public GameModManagerTests()
        {
            Directory.CreateDirectory(root);
            // Relative paths such as "퍣" now resolve inside root, which keeps each test's saved
            // list apart from the others.
            Environment.CurrentDirectory = root;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previousDirectory;
            // Passing false as the second argument lets Dispose run after tests that never created
            // these keys.
            Registry.LocalMachine.DeleteSubKeyTree("펟", false);
            Registry.CurrentUser.DeleteSubKeyTree("펛", false);
            Registry.CurrentUser.DeleteSubKeyTree("펈", false);
            Directory.Delete(root, true);
        }

        /// <summary>Makes a game folder with its data directory and files; returns the executable's path.</summary>
        private string MakeGame(string name, string executable = "폇", bool withDataDirectory = true)
        {
            var folder = Path.Combine(root, name);
            Directory.CreateDirectory(folder);
            if (withDataDirectory)
                Directory.CreateDirectory(Path.Combine(folder, "펾"));
            // Each file's text is its own name, so no file is empty.
            foreach (var file in new[] { executable, "퍢", "펠" })
                File.WriteAllText(Path.Combine(folder, file), file);
            return Path.Combine(folder, executable);
        }

        [Fact]
        public async Task LoadsSavedListThenInstallKeyThenRecentAndPlayedKeys()
        {
            var saved = MakeGame("saved");
            var installed = MakeGame("installed", "편");
            var recent = MakeGame("recent", "폌");
            var played = MakeGame("played");
            File.WriteAllText("퍣", saved);
            using (var key = Registry.LocalMachine.CreateSubKey("펟"))
                key.SetValue("퍧", Path.GetDirectoryName(installed));
            using (var key = Registry.CurrentUser.CreateSubKey("펛"))
            {
                // The value names are executable paths. Because saved is listed here too, the
                // expected order below shows it counted once, at its first source.
                key.SetValue(recent, 1);
                key.SetValue(saved, 1);
            }
            using (var key = Registry.CurrentUser.CreateSubKey("펈"))
                key.SetValue(played, 1);

            var manager = new GameModManager();
            await manager.LoadGamePathsAsync();

            // The manager lists folders, not executables; for example, root/saved/폇 is expected as
            // root/saved.
            Assert.Equal(new[] { saved, installed, recent, played }.Select(Path.GetDirectoryName),
                manager.AllGamePaths.Select(g => g.Path));
            // Ids count up from 0 in load order.
            Assert.Equal(new[] { 0, 1, 2, 3 }, manager.AllGamePaths.Select(g => g.Id));
            Assert.All(manager.AllGamePaths, g => Assert.Equal(ModState.Uninstalled, g.State));
        }

        [Fact]
        public async Task AddsAGameFolderAndSavesTheListOneExecutableALine()
        {
            var first = MakeGame("first");
            var second = MakeGame("second", "폌");
            var manager = new GameModManager();

            // In these tests, true comes with the list file being written (checked below), while
            // the calls with false leave no file at all.
            Assert.Equal(AddResult.Added, await manager.AddGamePathAsync(first, true));
            Assert.Equal(AddResult.Added, await manager.AddGamePathAsync(second, true));

            Assert.Equal(ModState.Uninstalled, manager.AllGamePaths[0].State);
            // The list holds one executable path per line, in the order the paths were added.
            Assert.Equal(new[] { first, second }, File.ReadAllLines("퍣"));
            var reloaded = new GameModManager();
            await reloaded.LoadGamePathsAsync();
            Assert.Equal(manager.AllGamePaths.Select(g => g.Path), reloaded.AllGamePaths.Select(g => g.Path));
        }

        [Fact]
        public async Task RefusesPathsInTheOrderOfTheChecks()
        {
            var game = MakeGame("game");
            var manager = new GameModManager();
            await manager.AddGamePathAsync(game, false);

            // An executable name the manager doesn't know gives NotSupported even though its
            // folder is missing, so the name is checked before anything else.
            Assert.Equal(AddResult.NotSupported, await manager.AddGamePathAsync(Path.Combine(root, "missing", "other.exe"), false));
            // A folder named windowsapps in lower case still counts as Blocked, and this is
            // decided before the manager looks for the file.
            Assert.Equal(AddResult.Blocked, await manager.AddGamePathAsync(Path.Combine(root, "windowsapps", "game", "폇"), false));
            Assert.Equal(AddResult.FileNotFound, await manager.AddGamePathAsync(Path.Combine(root, "missing", "폇"), false));
            // The file must exist so the FileNotFound check passes. Its folder is already listed
            // under another executable, so the match goes by folder.
            File.WriteAllText(Path.Combine(root, "game", "편"), "");
            Assert.Equal(AddResult.AlreadyAdded, await manager.AddGamePathAsync(Path.Combine(root, "game", "편"), false));
            Assert.Single(manager.AllGamePaths);
            Assert.False(File.Exists("퍣"));
        }

        [Fact]
        public async Task AFolderMissingItsDataDirectoryIsInvalid()
        {
            var manager = new GameModManager();

            // The add still succeeds without the data directory; only the folder's state records
            // the problem.
            Assert.Equal(AddResult.Added, await manager.AddGamePathAsync(MakeGame("broken", withDataDirectory: false), false));

            Assert.Equal(ModState.Invalid, manager.AllGamePaths[0].State);
        }

        /// <summary>Adds a game folder whose own file, if any, stands where the mod's file goes.</summary>
        private async Task<GamePath> AddedGame(bool withOwnFile = true)
        {
            var manager = new GameModManager();
            await manager.AddGamePathAsync(MakeGame("game"), false);
            var gamePath = manager.AllGamePaths[0];
            if (withOwnFile)
                File.WriteAllText(Path.Combine(gamePath.Path, ModFile), "game's own");
            return gamePath;
        }

        private async Task<GamePath> InstalledGame(bool withOwnFile = true)
        {
            var gamePath = await AddedGame(withOwnFile);
            Assert.True(await gamePath.InstallAsync());
            return gamePath;
        }

        [Fact]
        public async Task InstallsTheModKeepingTheGameFileAsBackup()
        {
            var gamePath = await AddedGame();
            var folder = gamePath.Path;
            var target = Path.Combine(folder, ModFile);
            var seen = new List<string>();
            gamePath.PropertyChanged += (sender, e) => seen.Add(gamePath.Path);

            Assert.True(await gamePath.InstallAsync());

            Assert.Equal(ModState.Installed, gamePath.State);
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mod", ModFile)), File.ReadAllBytes(target));
            Assert.Equal("game's own", File.ReadAllText(target + ".bak"));
            Assert.Contains(ModFile, seen);
            Assert.Equal(folder, gamePath.Path);
        }

        [Fact]
        public async Task AFailedInstallReportsFalse()
        {
            var gamePath = await AddedGame();
            var target = Path.Combine(gamePath.Path, ModFile);

            // A file held open by a running game cannot be replaced.
            using (new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.False(await gamePath.InstallAsync());

            // A failed install leaves the state as it was.
            Assert.Equal(ModState.Uninstalled, gamePath.State);
        }

        [Fact]
        public async Task UninstallRestoresTheBackupWhenAsked()
        {
            var gamePath = await InstalledGame();

            Assert.True(await gamePath.UninstallAsync(true));

            var target = Path.Combine(gamePath.Path, ModFile);
            Assert.Equal(ModState.Uninstalled, gamePath.State);
            Assert.Equal("game's own", File.ReadAllText(target));
            // Restoring moves the backup into place, so no .bak remains.
            Assert.False(File.Exists(target + ".bak"));
        }

        [Fact]
        public async Task AReinstallTakesNoBackupOfTheModItself()
        {
            // There is no game file, so the first install makes no backup. On the second install
            // the target already matches the mod byte for byte, so again no backup is taken.
            var gamePath = await InstalledGame(withOwnFile: false);
            Assert.True(await gamePath.InstallAsync());

            Assert.True(await gamePath.UninstallAsync(true));

            // With no backup to move back, the restore leaves the mod's path empty.
            Assert.False(File.Exists(Path.Combine(gamePath.Path, ModFile)));
        }

        [Fact]
        public async Task UninstallWithoutRestoringLeavesTheBackup()
        {
            var gamePath = await InstalledGame();

            Assert.True(await gamePath.UninstallAsync(false));

            var target = Path.Combine(gamePath.Path, ModFile);
            Assert.Equal(ModState.Uninstalled, gamePath.State);
            Assert.False(File.Exists(target));
            // The backup stays after an uninstall without restore, so a later restore is still
            // possible.
            Assert.Equal("game's own", File.ReadAllText(target + ".bak"));
        }

        /// <summary>Starts a copy of /bin/sleep under the given process name.</summary>
        private Process StartSleep(string name)
        {
            var copy = Path.Combine(root, name);
            // GetProcessesByName matches the executable's file name, so the copy's name becomes
            // the process name.
            File.Copy("/bin/sleep", copy);
            // Sets the execute bit on the copy so that it can be started.
            Process.Start("chmod", $"+x \"{copy}\"").WaitForExit();
            var process = Process.Start(new ProcessStartInfo(copy, "60") { UseShellExecute = false });
            // Waits at most 100 × 50 ms = 5 s for the new process to show up by name.
            for (var i = 0; i < 100 && Process.GetProcessesByName(name).Length == 0; i++)
                Thread.Sleep(50);
            return process;
        }

        [Fact]
        public void SeesAndEndsARunningGame()
        {
            using var game = StartSleep("퍵");

            // IsGameRunning and KillGameProcesses come from the using static import, and they find
            // the sleep copy named "퍵".
            Assert.True(IsGameRunning());
            KillGameProcesses();

            Assert.True(game.WaitForExit(5000));
            Assert.False(IsGameRunning());
        }

        [Fact]
        public async Task StartupTaskEndsAnotherProcessOfItsName()
        {
            using var other = StartSleep("setup-test");

            // The test runner has a different name, so the skip of the current process doesn't
            // apply. RunAsync waits for the exit, so HasExited is already true below.
            await new StartupTask("setup-test").RunAsync();

            Assert.True(other.HasExited);
        }
    }
}
