/*
 * Provides the sign-in window and a helper it shares with the home page. When the window gets its
 * LoginViewModel as DataContext, it subscribes to SignedIn; on success it sets LoggedIn and
 * closes. Each change in the password box is copied into the view model. WindowTracking keeps
 * windows in the shared window manager from Loaded to Closed and converts WinForms icons to WPF
 * images.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PresentationLibW.ViewModel;
using SOS.SharedContext;
using SOSOnlineBackup.Client.Library;

namespace PresentationLibW.View
{
    public partial class Login : Window, IWindow
    {
        public Login()
        {
            InitializeComponent();
            WindowTracking.Track(this);
            // Subscribes on every DataContext change, so the view model must be assigned as
            // DataContext before a sign-in can close the window.
            DataContextChanged += (sender, e) => ((LoginViewModel)e.NewValue).SignInViewModel.SignedIn += OnSignedIn;
        }

        /// <summary>
        /// True once a sign-in in this window succeeded.
        /// </summary>
        public bool LoggedIn { get; private set; }

        /// <summary>
        /// Hides Window.Icon, so that assigning a System.Drawing.Icon converts it to an image
        /// source.
        /// </summary>
        public new System.Drawing.Icon Icon
        {
            set { base.Icon = WindowTracking.ToImageSource(value); }
        }

        public void SetFocus()
        {
            WindowState = WindowState.Normal;
            Activate();
        }

        private void OnSignedIn(object sender, EventArgs e)
        {
            // Set before Close, so Closed handlers already see the successful sign-in.
            LoggedIn = true;
            Close();
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            ((LoginViewModel)DataContext).SignInViewModel.Password = PasswordBox.Password;
        }
    }

    internal static class WindowTracking
    {
        /// <summary>
        /// The window is known to the window manager from when it is shown until it closes.
        /// </summary>
        public static void Track<T>(T window) where T : Window, IWindow
        {
            // Context.I is read when each event fires, so the shared context must exist before the
            // window loads.
            window.Loaded += (sender, e) => Context.I.WindowManager.Register(window);
            window.Closed += (sender, e) => Context.I.WindowManager.Unregister(window);
        }

        public static ImageSource ToImageSource(System.Drawing.Icon icon)
        {
            // Int32Rect.Empty takes the whole icon, at its own size.
            return Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
    }
}
