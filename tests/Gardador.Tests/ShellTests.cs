/*
 * Start-up and shell tests. MainWindow must show the login view without a session and the shell
 * view when a saved session can be restored. A login goes through an empty password, a wrong
 * password and success, then tab navigation and logout. Session.Current is cleared at the start of
 * each test because it is shared.
 */
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Gardador.Avalonia.ViewModels;
using Gardador.Avalonia.Views;
using Gardador.Core;

namespace Gardador.Tests;

/// <summary>Start, login, shell and logout, through RootViewModel as App creates it.</summary>
public class ShellTests
{
    [AvaloniaFact]
    public async Task MainWindowShowsLoginWithoutSessionAndShellWithSavedToken()
    {
        Session.Current.Clear();
        var w = new MainWindow { DataContext = new RootViewModel() };
        w.Show();
        await TestEnv.Until(() => w.GetVisualDescendants().OfType<LoginView>().Any());

        await TestEnv.LoginAsync();
        Session.Current.Save();
        // Clearing the in-memory token makes the new RootViewModel depend on the saved session to
        // reach the shell.
        Session.Current.Token = null;
        var restored = new MainWindow { DataContext = new RootViewModel() };
        restored.Show();
        await TestEnv.Until(() => restored.GetVisualDescendants().OfType<ShellView>().Any());
        Assert.Equal(TestEnv.User, Session.Current.Username);
        w.Close();
        restored.Close();
    }

    [AvaloniaFact]
    public async Task LoginLogoutAndTabs()
    {
        Session.Current.Clear();
        var root = new RootViewModel();
        var login = Assert.IsType<LoginViewModel>(root.Current);

        login.Login = TestEnv.User;
        await login.LoginCommand.ExecuteAsync(null);
        Assert.Equal("Введите логин и пароль.", login.Error);

        login.Password = "wrong";
        await login.LoginCommand.ExecuteAsync(null);
        Assert.Equal("Неверный логин или пароль.", login.Error);
        Assert.Same(login, root.Current);

        login.Password = TestEnv.Password;
        await login.LoginCommand.ExecuteAsync(null);
        var shell = Assert.IsType<ShellViewModel>(root.Current);
        Assert.Equal(TestEnv.User, shell.UserName);
        Assert.Equal("Покупатель", shell.UserRole);
        Assert.NotNull(SettingsStore.Current.Token);
        await TestEnv.Until(() => shell.PharmacyName != null);
        Assert.Contains("аптека №2", shell.PharmacyName);

        // Selecting orders, then the price list, then orders again must leave two tabs, so
        // reselecting a nav item reuses its open tab.
        var orders = shell.NavItems[1];
        shell.SelectedNav = orders;
        shell.SelectedNav = shell.NavItems[0];
        shell.SelectedNav = orders;
        Assert.Equal(2, shell.Tabs.Count);
        Assert.IsType<OrdersViewModel>(shell.ActiveTab!.Content);
        // Closing the orders tab makes the price-list tab active again.
        shell.CloseTabCommand.Execute(shell.ActiveTab);
        Assert.Single(shell.Tabs);
        Assert.Equal("Прайс-лист", shell.ActiveTab!.Title);
        // Navigation by title through the static ShellNavigator must reach this shell and open the
        // reports tab.
        ShellNavigator.Navigate("Отчёты");
        Assert.IsType<ReportsViewModel>(shell.ActiveTab!.Content);

        shell.LogoutCommand.Execute(null);
        Assert.IsType<LoginViewModel>(root.Current);
        Assert.Null(SettingsStore.Current.Token);
        // After logout the saved session can no longer be restored.
        Assert.False(Session.TryRestore());
    }
}
