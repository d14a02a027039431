/*
 * Starts the app by installing error handlers for unhandled exceptions, then running an async
 * sequence on a loading window. That sequence checks for and may install an update, keeps the
 * splash up for a minimum time, and tries a remembered sign-in. It then closes the loading window
 * and opens either the main window or the login dialog. A successful update returns before any
 * sign-in, so only the non-updating path reaches a main window.
 */
using System.Windows;
using Mivovo.Models;
using Mivovo.Services;

namespace Mivovo
{
    public partial class App : System.Windows.Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Setting Handled keeps the app running after a UI-thread exception; the AppDomain
            // handler below only reports, since that event cannot stop the process from ending.
            DispatcherUnhandledException += (_, args) =>
            {
                MessageBox.Show(args.Exception.ToString(), "MIVOVO - Unexpected Error", MessageBoxButton.OK, MessageBoxImage.Error);
                args.Handled = true;
            };

            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                MessageBox.Show(args.ExceptionObject?.ToString() ?? "Something went wrong.", "MIVOVO - Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
            };

            // OnStartup returns right away so the loading window can render while the rest of
            // startup is awaited on the UI thread.
            _ = StartAsync();
        }

        private async System.Threading.Tasks.Task StartAsync()
        {
            var loading = new LoadingWindow();
            loading.Show();

            // First, see if there's a new Mivovo. Done while the window shows "Checking..." so the user
            // is never sitting there wondering whether the update step is even running.
            var minimumSplash = System.Threading.Tasks.Task.Delay(2600);
            // The splash delay was started before this await, so check time counts toward it: a 1
            // s check leaves 1.6 s still to wait at the later await of minimumSplash.
            var update = await MivovoUpdater.CheckAsync(TimeSpan.FromSeconds(8));
            // Skip an update that was already tried a moment ago rather than downloading it again.
            if (update != null && MivovoUpdater.TriedJustNow(update.TargetFullRelease.Version.ToString()))
            {
                AudioDebugLog.Write($"[Update] {update.TargetFullRelease.Version} didn't go in a moment ago - starting this version instead of trying again now");
                update = null;
            }
            if (update != null)
            {
                var version = update.TargetFullRelease.Version.ToString();
                loading.ShowStatus($"Updating MIVOVO to {version}...");
                try
                {
                    // Progress reports are posted through the Dispatcher so the status text is
                    // always changed on the UI thread.
                    await MivovoUpdater.DownloadAsync(update, percent => Dispatcher.BeginInvoke(new System.Action(() => loading.ShowStatus($"Updating MIVOVO to {version}... {percent}%"))));
                    loading.ShowStatus("Restarting - MIVOVO will open again in a few seconds.");
                    await MivovoUpdater.ApplyAndRestartAsync(update);
                    // After applying, nothing below runs in this process: no splash wait, no
                    // sign-in and no main window.
                    return;
                }
                catch
                {
                    // Couldn't update this time - just carry on and open the version we already have.
                    loading.ShowStatus("Couldn't update this time - starting anyway.");
                    // The pause gives the failure message time to be read before startup
                    // continues.
                    await System.Threading.Tasks.Task.Delay(1500);
                }
            }
            await minimumSplash;

            var logged = await TryRememberedLoginAsync(loading);
            loading.Close();

            if (logged is { } remembered)
            {
                OpenMainWindow(remembered.UserId, remembered.Username);
            }
            else
            {
                ShowLoginThenMain();
            }
        }

        /// <summary>
        /// Returns the remembered id and name only when the server resumes the stored token for the
        /// same user id; any other outcome returns null and leaves the user to sign in by hand.
        /// </summary>
        private static async System.Threading.Tasks.Task<(string UserId, string Username)?> TryRememberedLoginAsync(LoadingWindow loading)
        {
            var settings = SettingsStore.Load();
            var token = settings.RememberMe ? RememberedLogin.Token(settings) : null;
            if (token == null) return null;

            loading.ShowStatus("Signing in...");
            var host = string.IsNullOrWhiteSpace(settings.AccountServerHost) ? "203.0.113.10" : settings.AccountServerHost;
            var client = new ChatClient();
            try
            {
                // Each network step is capped at 8 s; a timeout throws into the catch below, which
                // disconnects and falls through to null without forgetting the token.
                await client.ConnectWithoutJoiningAsync(host, 7700).WaitAsync(TimeSpan.FromSeconds(8));
                var outcome = await client.ResumeSessionAsync(token).WaitAsync(TimeSpan.FromSeconds(8));
                client.Disconnect();
                // A successful resume for a different user id is not accepted, yet the token is
                // kept because Forget only runs on an unsuccessful outcome.
                if (outcome.Success && !string.IsNullOrEmpty(outcome.UserId) && outcome.UserId == settings.RememberedUserId)
                {
                    var name = settings.RememberedUsername ?? "";
                    return (outcome.UserId!, name);
                }
                if (!outcome.Success)
                {
                    RememberedLogin.Forget(settings);
                    SettingsStore.Save(settings);
                }
            }
            catch
            {
                client.Disconnect();
            }
            // Every path that doesn't return a remembered user clears the static session token
            // before the login dialog can run.
            ChatClient.SessionToken = null;
            return null;
        }

        public void ShowLoginAgain()
        {
            ShowLoginThenMain();
        }

        private void ShowLoginThenMain()
        {
            var login = new LoginWindow();
            // ShowDialog blocks until the dialog closes; anything other than a successful login
            // shuts the app down.
            login.ShowDialog();
            if (!login.Success)
            {
                Shutdown();
                return;
            }
            OpenMainWindow(login.UserId ?? "", login.Username ?? "");
        }

        private void OpenMainWindow(string userId, string username)
        {
            try
            {
                var main = new MainWindow(userId, username);
                MainWindow = main;
                // From here the app ends when its last open window, now including this main
                // window, is closed.
                ShutdownMode = ShutdownMode.OnLastWindowClose;
                main.Show();
            }
            catch (Exception ex)
            {
                // A main window that throws while being built is reported and the app exits
                // instead of being left with no window.
                MessageBox.Show(ex.ToString(), "MIVOVO - Failed to start", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }
    }
}
