/*
 * Signs a user in or creates an account on an account server, then leaves the outcome in public
 * properties for the caller to read after the dialog closes. The constructor pre-fills the
 * username and server host from saved settings. The button handler opens a ChatClient connection
 * without joining, sends a register or login request, disconnects, and on success saves
 * remember-me state and closes with Success set. If the server's certificate has changed, the user
 * is asked whether to trust it; saying yes stores the new fingerprint and runs the whole handler
 * again.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Mivovo.Models;
using Mivovo.Services;

namespace Mivovo
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Only the host is editable in the form; every request goes to this fixed port.
        /// </summary>
        private const int AccountServerPort = 7700;

        /// <summary>
        /// False while this form is for logging in, true while it's for creating an account.
        /// Flipping it just swaps which fields and labels are shown - the same dialog handles both.
        /// </summary>
        private bool _isRegisterMode;

        /// <summary>
        /// Stays false unless a login or registration succeeds, so closing with the close button
        /// leaves it false and UserId and Username unset.
        /// </summary>
        public bool Success { get; private set; }
        public string UserId { get; private set; }
        public string Username { get; private set; }

        public LoginWindow()
        {
            InitializeComponent();
            WindowIcon.Apply(this);

            // The picture is optional; when the file is absent the image element simply keeps no
            // source.
            string imagePath = Path.Combine(AppContext.BaseDirectory, "Assets", "demon_head.png");
            if (File.Exists(imagePath))
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file into memory during EndInit, so the file is not held
                // open afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(imagePath);
                image.EndInit();
                DemonHeadImage.Source = image;
            }

            var settings = SettingsStore.Load();
            RememberMeCheckBox.IsChecked = settings.RememberMe;
            // A saved username is shown only when remember-me was on at the last successful
            // sign-in.
            UsernameTextBox.Text = settings.RememberMe ? settings.LoginUsername : "";
            AccountHostComboBox.Items.Add("203.0.113.10");
            AccountHostComboBox.Items.Add("localhost");
            // A blank or whitespace saved host falls back to the first listed default.
            AccountHostComboBox.Text = string.IsNullOrWhiteSpace(settings.AccountServerHost) ? "203.0.113.10" : settings.AccountServerHost;
        }

        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Checking IsEnabled stops Enter from starting a second request while one is running,
            // because the handler disables the button first.
            if (e.Key == Key.Enter && LoginButton.IsEnabled)
            {
                LoginButton_Click(sender, e);
            }
        }

        private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Don't start a window drag when the user actually clicked a control inside the card.
            if (e.OriginalSource is TextBox
                or System.Windows.Controls.PasswordBox
                or Button
                or CheckBox
                or System.Windows.Documents.Hyperlink
                or System.Windows.Documents.Run)
            {
                return;
            }

            // Clicks anywhere inside the server dropdown belong to the dropdown, not to a drag.
            if (e.OriginalSource is DependencyObject source && IsInside(source, AccountHostComboBox))
            {
                return;
            }

            // DragMove only works while the left button is held, so it is called only in that
            // state.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// True when <paramref name="element"/> is <paramref name="container"/> or lies anywhere inside it,
        /// walking up the visual tree and falling back to the logical tree where there is no visual parent.
        /// </summary>
        private static bool IsInside(DependencyObject element, DependencyObject container)
        {
            // Content elements such as a Run are not Visuals, so they step through the logical
            // tree; a Visual with no visual parent also falls back to its logical parent.
            for (DependencyObject? current = element; current is not null;
                 current = current is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
            {
                if (ReferenceEquals(current, container)) return true;
            }
            return false;
        }

        private void ToggleAuthMode_Click(object sender, RoutedEventArgs e)
        {
            // Switching modes keeps whatever was typed; only visibility and captions change.
            _isRegisterMode = !_isRegisterMode;
            EmailLabel.Visibility = _isRegisterMode ? Visibility.Visible : Visibility.Collapsed;
            EmailTextBox.Visibility = _isRegisterMode ? Visibility.Visible : Visibility.Collapsed;

            LoginButton.Content = _isRegisterMode ? "Create Account" : "Log In";
            ToggleAuthModeText.Text = _isRegisterMode ? "Back to Log In" : "Create New Account";
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // Blank fields get defaults, so an empty username box signs in as "You" rather than
            // failing here.
            string accountHost = string.IsNullOrWhiteSpace(AccountHostComboBox.Text) ? "203.0.113.10" : AccountHostComboBox.Text.Trim();
            string username = string.IsNullOrWhiteSpace(UsernameTextBox.Text) ? "You" : UsernameTextBox.Text.Trim();
            string password = PasswordBox.Password;

            // Every failure path below re-enables the button; success closes the window instead.
            LoginButton.IsEnabled = false;
            AccountStatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
            AccountStatusText.Text = _isRegisterMode ? "Creating your account..." : "Signing in...";

            ChatClient authClient = new ChatClient();
            try
            {
                await authClient.ConnectWithoutJoiningAsync(accountHost, AccountServerPort);

                // Item1 is success, Item2 the message shown on failure, and Item3 the user id; the
                // email field is only read in register mode.
                var result = _isRegisterMode
                    ? await authClient.RegisterAsync(username, EmailTextBox.Text.Trim(), password)
                    : await authClient.LoginAsync(username, password);

                // The connection is used only to check credentials and is dropped as soon as the
                // answer arrives.
                authClient.Disconnect();

                if (!result.Item1)
                {
                    AccountStatusText.Text = result.Item2;
                    LoginButton.IsEnabled = true;
                    return;
                }

                UserId = result.Item3;
                Username = username;

                // Settings are loaded again here, so changes saved elsewhere since the constructor
                // ran are not overwritten.
                var settings = SettingsStore.Load();
                settings.RememberMe = RememberMeCheckBox.IsChecked == true;
                settings.LoginUsername = settings.RememberMe ? username : "";
                settings.AccountServerHost = accountHost;
                // A login is remembered only when the box is ticked and both the static session
                // token and the user id are non-empty; in every other case any stored login is
                // cleared.
                if (settings.RememberMe && !string.IsNullOrEmpty(ChatClient.SessionToken) && !string.IsNullOrEmpty(result.Item3))
                {
                    RememberedLogin.Keep(settings, ChatClient.SessionToken, result.Item3, username);
                }
                else
                {
                    RememberedLogin.Forget(settings);
                }
                SettingsStore.Save(settings);

                Success = true;
                Close();
            }
            catch (ServiceIdentityChangedException idEx)
            {
                authClient.Disconnect();
                var answer = MessageBox.Show(
                    $"The MIVOVO service at {idEx.Host} has a different security certificate from the last time this PC connected to it.\n\n" +
                    "That's expected if the service was reinstalled or moved - whoever runs it can tell you. If it wasn't, someone may be trying to get between you and the service, and you should choose No.\n\n" +
                    "Trust the new certificate and continue?",
                    "MIVOVO - The service has changed",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);

                // The button is re-enabled before the retry, so the recursive call can disable it
                // again and follow the normal flow.
                LoginButton.IsEnabled = true;
                if (answer == MessageBoxResult.Yes)
                {
                    ServiceTrust.Trust(idEx.Host, idEx.Fingerprint);
                    // The retry re-reads every field and reconnects from scratch, now that the new
                    // fingerprint is trusted.
                    LoginButton_Click(sender, e);
                }
                else
                {
                    AccountStatusText.Text = "Not signed in - the service's security certificate has changed.";
                }
            }
            catch (SecureConnectionException secEx)
            {
                // A failed secure link is reported as it is rather than as a generic sign-in error.
                AccountStatusText.Text = secEx.Message;
                authClient.Disconnect();
                LoginButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a refused connection, is shown with its own message
                // and leaves the form ready to try again.
                AccountStatusText.Text = $"Couldn't reach the account server: {ex.Message}";
                authClient.Disconnect();
                LoginButton.IsEnabled = true;
            }
        }
    }
}
