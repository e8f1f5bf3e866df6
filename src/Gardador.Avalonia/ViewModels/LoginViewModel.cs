/*
 * Checks that login and password are filled, asks the server for a token, and stores token, role
 * and trimmed user name in Session.Current before calling the callback from the owner. Only
 * ApiException is caught into Error; other exceptions leave the command.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gardador.Core;

namespace Gardador.Avalonia.ViewModels;

/// <summary>Вход: логин и пароль → токен в Session.Current.</summary>
public partial class LoginViewModel : ViewModelBase
{
    private readonly Action _onLoggedIn;

    [ObservableProperty] private string _login = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _isBusy;

    public LoginViewModel(Action onLoggedIn) => _onLoggedIn = onLoggedIn;

    [RelayCommand]
    private async Task LoginAsync()
    {
        Error = null;
        if (string.IsNullOrWhiteSpace(Login) || string.IsNullOrWhiteSpace(Password))
        {
            Error = "Введите логин и пароль.";
            return;
        }
        try
        {
            IsBusy = true;
            // The login is trimmed but the password is sent as typed, so spaces in a password
            // count.
            var res = await new ApiClient().LoginAsync(Login.Trim(), Password);
            Session.Current.Token = res.Token;
            Session.Current.Role = res.Role;
            Session.Current.Username = Login.Trim();
            // Called only after the session is filled, so whatever it opens already sees the new
            // token.
            _onLoggedIn();
        }
        catch (ApiException ex) { Error = ex.Message; }
        finally { IsBusy = false; }
    }
}
