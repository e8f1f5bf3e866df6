/*
 * Runs the signed-in shell: a fixed list of sections, each building its view model on demand, and
 * the tabs opened from them. SelectedNav and ActiveTab follow each other through their change
 * handlers, matched by Title, and ShellNavigator.Navigate lets other code switch sections by
 * title. The pharmacy address loads in the background after sign-in.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gardador.Core;

namespace Gardador.Avalonia.ViewModels;

/// <summary>Открытый раздел — вкладка.</summary>
public class DocumentTab
{
    public string Title { get; }
    public ViewModelBase Content { get; }
    public DocumentTab(string title, ViewModelBase content)
    {
        Title = title; Content = content;
    }
}

/// <summary>Оболочка после входа: разделы сверху, открытые разделы — вкладки.</summary>
public partial class ShellViewModel : ViewModelBase
{
    private readonly Action _logout;

    /// <summary>
    /// Tabs and navigation items are matched by Title, so titles must stay unique.
    /// </summary>
    public ObservableCollection<NavItem> NavItems { get; } = new()
    {
        new NavItem("Прайс-лист", "\uE8FD", () => new PriceListViewModel()),
        new NavItem("Заказы", "\uE7BF", () => new OrdersViewModel()),
        new NavItem("Отправить", "\uE724", () => new SendOrderViewModel()),
        new NavItem("Накладные", "\uE8A5", () => new InvoicesViewModel()),
        new NavItem("Отчёты", "\uE9D2", () => new ReportsViewModel()),
        new NavItem("Загрузить", "\uE896", () => new LoadPriceViewModel()),
        new NavItem("Справочник", "\uE77B", () => new DirectoryViewModel()),
    };

    public ObservableCollection<DocumentTab> Tabs { get; } = new();

    [ObservableProperty] private NavItem? _selectedNav;
    [ObservableProperty] private DocumentTab? _activeTab;
    [ObservableProperty] private string? _pharmacyName;

    public string UserName => Session.Current.Username ?? "";
    public string UserRole => DirectoryViewModel.RoleText(Session.Current.Role);

    public ShellViewModel(Action logout)
    {
        _logout = logout;
        // An unknown title keeps the current section, because ?? falls back to SelectedNav.
        ShellNavigator.Navigate = title =>
            SelectedNav = NavItems.FirstOrDefault(n => n.Title == title) ?? SelectedNav;
        // Setting the first section runs OnSelectedNavChanged, so the shell opens with that
        // section's tab.
        SelectedNav = NavItems[0];
        if (Session.Current.IsAuthenticated) _ = LoadPharmacyAsync();
    }

    private async Task LoadPharmacyAsync()
    {
        try
        {
            var api = new ApiClient();
            api.SetToken(Session.Current.Token);
            // PharmacyName stays null when the call fails or no location is picked.
            PharmacyName = PriceListViewModel.PickLocation(await api.GetBuyerLocationsAsync())?.Address;
        }
        catch { }
    }

    /// <summary>A section opens as a tab once; choosing it again brings that tab back.</summary>
    partial void OnSelectedNavChanged(NavItem? value)
    {
        if (value is null) return;
        var tab = Tabs.FirstOrDefault(t => t.Title == value.Title);
        if (tab is null)
        {
            tab = new DocumentTab(value.Title, value.Factory());
            Tabs.Add(tab);
        }
        ActiveTab = tab;
    }

    /// <summary>
    /// The two handlers set each other's property; this ends because the generated setters raise
    /// changes only when the value differs. A null tab sets SelectedNav to null, which
    /// OnSelectedNavChanged ignores.
    /// </summary>
    partial void OnActiveTabChanged(DocumentTab? value) =>
        SelectedNav = value is null ? null : NavItems.FirstOrDefault(n => n.Title == value.Title);

    [RelayCommand]
    private void CloseTab(DocumentTab? tab)
    {
        if (tab is null) return;
        // i is the closed tab's old index, so the tab that moves into it is shown, or the last one
        // if the closed tab was last; e.g. closing index 2 of 3 shows index 1.
        var i = Tabs.IndexOf(tab);
        Tabs.Remove(tab);
        // The tab list may already have dropped its selection; show the neighbour then.
        if (ActiveTab is null || ActiveTab == tab)
            ActiveTab = Tabs.Count == 0 ? null : Tabs[Math.Min(i, Tabs.Count - 1)];
    }

    [RelayCommand]
    private void Logout() => _logout();
}
