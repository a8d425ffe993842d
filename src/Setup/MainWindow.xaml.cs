/*
 * Runs the installer window and supplies the WPF helpers its markup binds to. The constructor
 * loads the running executable's icon and a bundled QR-code image for the logo, and hovering swaps
 * between the two. When the window is initialized, a startup task runs on a worker thread, then
 * the game paths are loaded into the shared GameModManager and the grid is refreshed. The add,
 * install and remove buttons all act through that manager: a row button's Tag holds the game path
 * Id, and each action sets the path's ModState before awaiting the work. The ModState converters
 * turn that state into button text, tool tips, enabled flags, status text and colours, and the
 * IsExternal attached property opens hyperlinks in an external process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Microsoft.Win32;

namespace Setup
{
    public partial class MainWindow
    {
        /// <summary>
        /// Created on construction, so the grid binding to ModManager.AllGamePaths has a target
        /// before LoadGamePathsAsync fills it in the Initialized handler.
        /// </summary>
        public GameModManager ModManager { get; set; } = new GameModManager();

        /// <summary>
        /// Fills phicon with up to nIcons icon handles of the requested size from a file's
        /// resources. Every handle it returns has to be released with DestroyIcon.
        /// </summary>
        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        internal static extern uint PrivateExtractIcons(string lpszFile, int nIconIndex, int cxIcon, int cyIcon,
            IntPtr[] phicon, IntPtr[] piconid, uint nIcons, uint flags);

        [DllImport("User32.dll")]
        internal static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Plain properties set once in the constructor. LogoImageIcon stays null when the main
        /// module is unavailable or no icon is extracted.
        /// </summary>
        public BitmapSource LogoImageIcon { get; set; }
        public BitmapSource LogoImageQrCode { get; set; }

        public MainWindow()
        {
            using var currentProcess = Process.GetCurrentProcess();

            if (currentProcess.MainModule != null)
            {
                // A one-element array receives icon index 0 at 64 by 64 pixels. If extraction
                // yields nothing, the slot keeps IntPtr.Zero, and the check below skips bitmap
                // creation.
                var hIcon = new IntPtr[] { IntPtr.Zero };
                PrivateExtractIcons(currentProcess.MainModule.FileName, 0, 64, 64, hIcon, null, 1, 0);

                if (hIcon[0] != IntPtr.Zero)
                {
                    LogoImageIcon = Imaging.CreateBitmapSourceFromHIcon(hIcon[0], Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    // The bitmap holds a copy of the pixels, so the handle is released here.
                    DestroyIcon(hIcon[0]);
                }
            }

            // A relative pack URI into this assembly, so the image has to be compiled in as a
            // Resource at that path.
            LogoImageQrCode = new BitmapImage(new Uri("/Setup;component/Assets/Images/qrcode.png", UriKind.Relative));

            InitializeComponent();

            // LogoIcon exists only after InitializeComponent has built the named elements, so the
            // icon is assigned afterwards. The hover handlers swap this Source from then on.
            LogoIcon.Source = LogoImageIcon;
        }

        private async void AddGamePathButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Only a Button sender is handled, because the handler may remove that button from its
            // panel at the end.
            if (!(sender is Button button)) return;

            var dialog = new OpenFileDialog
            {
                Filter = "게임 실행 파일 (*.exe)|*.exe"
            };

            // ShowDialog returns a nullable bool, so both cancel (false) and null end the handler
            // with nothing added.
            if (dialog.ShowDialog(this) != true) return;

            var result = await ModManager.AddGamePathAsync(dialog.FileName, true);

            switch (result)
            {
                // The three failure kinds share one error message, a duplicate path gets an
                // information box, and a successful add shows nothing.
                case GameModManager.AddResult.NotSupported:
                case GameModManager.AddResult.FileNotFound:
                case GameModManager.AddResult.Blocked:
                    MessageBox.Show(this, "올바른 게임 실행 파일이 아닙니다!", "게임 추가", MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
                case GameModManager.AddResult.AlreadyAdded:
                    MessageBox.Show(this, "이미 추가된 게임 경로입니다.", "게임 추가", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                case GameModManager.AddResult.Added:
                    break;
                default:
                    // Guards against a result value added to AddResult without a case
                    // here.
                    throw new ArgumentOutOfRangeException();
            }

            // This check runs after every result, not just Added. Once the list holds seven or
            // more paths, the button removes itself, so no more paths can be added from the
            // window. The cast assumes the parent is a Panel and throws otherwise.
            if (ModManager.AllGamePaths.Count >= 7)
            {
                ((Panel)button.Parent).Children.Remove(button);
            }
        }

        private void MainWindow_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, so other buttons are filtered out to avoid
            // its exception.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private async void MainWindow_OnInitialized(object sender, EventArgs e)
        {
            var startupTask = new Converters.StartupTask("Setup");
            // The startup task runs on a worker thread so the UI stays responsive. It is awaited,
            // so game paths load only after it has finished.
            await Task.Run(() => startupTask.RunAsync());

            await ModManager.LoadGamePathsAsync();

            // Refresh makes the grid regenerate its view of AllGamePaths after loading, and
            // UpdateLayout then forces a synchronous layout pass.
            GamePathGrid.Items.Refresh();
            GamePathGrid.UpdateLayout();
        }

        private void LogoPanel_OnMouseEnter(object sender, MouseEventArgs e)
        {
            LogoIcon.Source = LogoImageQrCode;
        }

        private void LogoPanel_OnMouseLeave(object sender, MouseEventArgs e)
        {
            LogoIcon.Source = LogoImageIcon;
        }

        private async void InstallButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button)) return;

            // Declining leaves the game running and the path untouched. Accepting kills the game
            // processes before the install starts.
            if (GameModManager.IsGameRunning())
            {
                if (MessageBox.Show(this, "게임이 실행중입니다. 게임을 종료하고 설치하시겠습니까?", "Install", MessageBoxButton.YesNo, MessageBoxImage.Warning) !=
                    MessageBoxResult.Yes)
                    return;

                GameModManager.KillGameProcesses();
            }

            // Tag must hold a boxed int Id, because the unboxing cast throws for any other type or
            // for null. If no path has that Id, the click is ignored.
            var gamePath = ModManager.AllGamePaths.FirstOrDefault(gp => gp.Id == (int)button.Tag);
            if (gamePath == null) return;

            // State is set before the await, so the enable converters below turn both buttons off
            // while InstallAsync runs. This handler does not reset State afterwards, whether the
            // install succeeds or fails.
            gamePath.State = GameModManager.ModState.Installing;
            var result = await gamePath.InstallAsync();

            if (!result)
            {
                MessageBox.Show(this, "알 수 없는 오류!", "Install", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void UninstallButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button)) return;

            // Same guard as the install handler. Declining returns before any state change, and
            // accepting kills the game processes first.
            if (GameModManager.IsGameRunning())
            {
                if (MessageBox.Show(this, "게임이 실행중입니다. 게임을 종료하시겠습니까?", "Uninstall", MessageBoxButton.YesNo, MessageBoxImage.Warning) !=
                    MessageBoxResult.Yes)
                    return;

                GameModManager.KillGameProcesses();
            }

            var gamePath = ModManager.AllGamePaths.FirstOrDefault(gp => gp.Id == (int)button.Tag);
            if (gamePath == null) return;

            // As with install, the state switches to Uninstalling before the await, and the
            // handler does not set it back.
            gamePath.State = GameModManager.ModState.Uninstalling;
            // IsChecked is a nullable bool, so only a checked box passes true and an indeterminate
            // null counts as false.
            var result = await gamePath.UninstallAsync(CheckBackupFile.IsChecked == true);

            if (!result)
            {
                MessageBox.Show(this, "알 수 없는 오류!", "Uninstall", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    /// <summary>
    /// Maps ModState to install button text. Like every converter in this file, it is one-way,
    /// returns itself from ProvideValue for inline XAML use, throws on a null value, and throws
    /// ArgumentOutOfRangeException for a value outside the enum's named members.
    /// </summary>
    [ValueConversion(typeof(GameModManager.ModState), typeof(string))]
    public class InstallButtonContentConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            // Object is accepted as well as string, because a target such as Content is typed
            // object.
            if (targetType != typeof(string) && targetType != typeof(object))
                throw new InvalidOperationException("The target must be a String.");

            // Unboxing throws InvalidCastException if the bound value is not a ModState.
            var state = (GameModManager.ModState)value;

            return state switch
            {
                GameModManager.ModState.Uninstalled => "Install",
                GameModManager.ModState.Installed => "Install",
                GameModManager.ModState.LegacyInstalled => "Reinstall",
                GameModManager.ModState.Installing => "Install",
                GameModManager.ModState.Uninstalling => "Reinstall",
                GameModManager.ModState.Invalid => "Install",
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }

    /// <summary>
    /// Uses the same mapping and target checks as InstallButtonContentConverter, but feeds tool tip
    /// text.
    /// </summary>
    [ValueConversion(typeof(GameModManager.ModState), typeof(string))]
    public class InstallButtonToolTipConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            // Accepts object because a ToolTip property is typed object.
            if (targetType != typeof(string) && targetType != typeof(object))
                throw new InvalidOperationException("The target must be a String.");

            var state = (GameModManager.ModState)value;

            return state switch
            {
                GameModManager.ModState.Uninstalled => "Install",
                GameModManager.ModState.Installed => "Install",
                GameModManager.ModState.LegacyInstalled => "Reinstall",
                GameModManager.ModState.Installing => "Install",
                GameModManager.ModState.Uninstalling => "Reinstall",
                GameModManager.ModState.Invalid => "Install",
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }

    /// <summary>
    /// Enables the install button only in Uninstalled, Installed and LegacyInstalled.
    /// </summary>
    [ValueConversion(typeof(GameModManager.ModState), typeof(bool))]
    public class InstallButtonEnableConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            // The target must be exactly bool, which fits IsEnabled. Any other target type throws.
            if (targetType != typeof(bool))
                throw new InvalidOperationException("The target must be a Boolean.");

            var state = (GameModManager.ModState)value;

            return state switch
            {
                GameModManager.ModState.Uninstalled => true,
                GameModManager.ModState.Installed => true,
                GameModManager.ModState.LegacyInstalled => true,
                GameModManager.ModState.Installing => false,
                GameModManager.ModState.Uninstalling => false,
                GameModManager.ModState.Invalid => false,
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }

    /// <summary>
    /// Enables the remove button only in Installed and LegacyInstalled; both buttons are off
    /// while Installing or Uninstalling, and for an Invalid folder.
    /// </summary>
    [ValueConversion(typeof(GameModManager.ModState), typeof(bool))]
    public class UninstallButtonEnableConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            // Same exact-bool target rule as the install enable converter.
            if (targetType != typeof(bool))
                throw new InvalidOperationException("The target must be a Boolean.");

            var state = (GameModManager.ModState)value;

            return state switch
            {
                GameModManager.ModState.Uninstalled => false,
                GameModManager.ModState.Installed => true,
                GameModManager.ModState.LegacyInstalled => true,
                GameModManager.ModState.Installing => false,
                GameModManager.ModState.Uninstalling => false,
                GameModManager.ModState.Invalid => false,
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }

    /// <summary>
    /// Maps ModState to the status text shown to the user, in the UI's language.
    /// </summary>
    [ValueConversion(typeof(GameModManager.ModState), typeof(string))]
    public class ModStateToStringConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            // Only an exact string target is accepted, unlike the button converters, which also
            // take object.
            if (targetType != typeof(string))
                throw new InvalidOperationException("The target must be a String.");

            var state = (GameModManager.ModState)value;

            return state switch
            {
                GameModManager.ModState.Uninstalled => "모드 미탑재",
                GameModManager.ModState.Installed => "모드 적용됨",
                GameModManager.ModState.LegacyInstalled => "이전 버전 탑재됨",
                GameModManager.ModState.Installing => "모드 적용중",
                GameModManager.ModState.Uninstalling => "모드 제거중",
                GameModManager.ModState.Invalid => "올바르지 않은 경로",
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }

    [ValueConversion(typeof(GameModManager.ModState), typeof(Brush))]
    public class ModStateToColorConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            // The target must be exactly Brush, so a property typed as a Brush subclass or as
            // object is rejected.
            if (targetType != typeof(Brush))
                throw new InvalidOperationException("The target must be a Color.");

            var state = (GameModManager.ModState)value;

            // A new brush is created on every conversion, so rows never share a brush instance.
            return state switch
            {
                GameModManager.ModState.Uninstalled => new SolidColorBrush(Colors.MediumSeaGreen),
                GameModManager.ModState.Installed => new SolidColorBrush(Colors.SlateGray),
                GameModManager.ModState.LegacyInstalled => new SolidColorBrush(Colors.Brown),
                GameModManager.ModState.Installing => new SolidColorBrush(Colors.DodgerBlue),
                GameModManager.ModState.Uninstalling => new SolidColorBrush(Colors.DodgerBlue),
                GameModManager.ModState.Invalid => new SolidColorBrush(Colors.IndianRed),
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }

    /// <summary>
    /// Attached property that, when set to true on a Hyperlink, opens the link's target through
    /// Process.Start instead of in-app navigation.
    /// </summary>
    public static class HyperlinkExtensions
    {
        public static readonly DependencyProperty IsExternalProperty
            = DependencyProperty.RegisterAttached(
                "IsExternal",
                typeof(bool),
                typeof(HyperlinkExtensions),
                new UIPropertyMetadata(false, OnIsExternalChanged));

        public static bool GetIsExternal(DependencyObject obj) => (bool)obj.GetValue(IsExternalProperty);

        public static void SetIsExternal(DependencyObject obj, bool value) => obj.SetValue(IsExternalProperty, value);

        private static void OnIsExternalChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is Hyperlink link)
            {
                // The callback fires only when the value actually changes, so setting true twice
                // does not subscribe twice, and setting false removes the handler. Elements that
                // are not Hyperlinks are ignored.
                if ((bool)e.NewValue) link.RequestNavigate += OnRequestNavigate;
                else link.RequestNavigate -= OnRequestNavigate;
            }
        }

        private static void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // AbsoluteUri throws for a relative Uri, so NavigateUri must be absolute. Setting
            // Handled stops the event from reaching other navigation handlers.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }
}
