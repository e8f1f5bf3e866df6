/*
 * Shows the signed-in user's name and role label and loads the buyer's locations into an
 * observable list. The constructor passes the session token to its own API client and starts the
 * load without awaiting it, but only for an authenticated session. Busy is set during the request,
 * and Status gets the exception message or a note on an empty result.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Gardador.Core;

namespace Gardador.Avalonia.ViewModels
{
    /// <summary>Справочники: сейчас — грузополучатели.</summary>
    public partial class DirectoryViewModel : ViewModelBase
    {
        [ObservableProperty] private bool _busy;
        [ObservableProperty] private string? _status;

        public string UserName => Session.Current.Username ?? "";

        public string RoleLabel => RoleText(Session.Current.Role);

        /// <summary>
        /// Unknown role codes are shown as they are, and null gives an empty string.
        /// </summary>
        internal static string RoleText(string? role) => role switch
        {
            "buyer" => "Покупатель",
            "supplier" => "Поставщик",
            "manager" => "Менеджер",
            "admin" => "Администратор",
            _ => role ?? ""
        };

        public ObservableCollection<BuyerLocationDto> Locations { get; } = new();

        private readonly ApiClient _api = new();

        public DirectoryViewModel()
        {
            _api.SetToken(Session.Current.Token);
            if (Session.Current.IsAuthenticated) _ = LoadAsync();
        }

        private async Task LoadAsync()
        {
            try
            {
                Busy = true;
                var loc = await _api.GetBuyerLocationsAsync();
                // The list is cleared only after the request succeeds, so a failed load keeps the
                // previous list.
                Locations.Clear();
                foreach (var l in loc) Locations.Add(l);
                if (Locations.Count == 0) Status = "Грузополучатели не заданы.";
            }
            catch (Exception ex)
            {
                Status = ex.Message;
            }
            finally
            {
                Busy = false;
            }
        }
    }
}
