/*
 * Chooses the top-level view model: a restored session opens the shell directly, and otherwise the
 * login screen is shown. The login and logout callbacks are handed to the child view models, and
 * each swaps Current while saving or clearing the shared Session.
 */
using System;
using Gardador.Core;

namespace Gardador.Avalonia.ViewModels;

public class RootViewModel : ViewModelBase
{
    private ViewModelBase _current = null!;
    public ViewModelBase Current { get => _current; private set => SetProperty(ref _current, value); }

    public RootViewModel()
    {
        if (Session.TryRestore())
        {
            Current = new ShellViewModel(Logout);
            return;
        }
        Current = new LoginViewModel(OnLoggedIn);
        // Called after Current is set, so a skipped or failed automatic login leaves the login
        // screen in place.
        TryDevAutoLogin();
    }

    private async void TryDevAutoLogin()
    {
        var user = Environment.GetEnvironmentVariable("ELF_DEV_USER");
        var password = Environment.GetEnvironmentVariable("ELF_DEV_PASS");
        // Both variables must be non-blank, or no login is attempted.
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(password)) return;
        try
        {
            var res = await new ApiClient().LoginAsync(user, password);
            Session.Current.Token = res.Token;
            Session.Current.Role = res.Role;
            Session.Current.Username = user;
            OnLoggedIn();
        }
        catch { /* ignore — login screen stays visible */ }
    }

    private void OnLoggedIn()
    {
        Session.Current.Save();
        Current = new ShellViewModel(Logout);
    }

    private void Logout()
    {
        Session.Current.Clear();
        Current = new LoginViewModel(OnLoggedIn);
    }
}
