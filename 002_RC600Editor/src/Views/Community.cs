using RC600_Editor.Classes;
using RC600_Editor.ViewModels;

namespace RC600_Editor.Views;

/// <summary>
/// The Community screen: the members and the resources they share, with their download counts,
/// as the community session fetched them (fetched here when the start could not).
/// </summary>
public partial class Community : ContentView
{
    private readonly MainViewModel _mainViewModel;

    public Community(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
        InitializeComponent();
        BindingContext = mainViewModel;
        Loaded += Community_Loaded;
    }

    private async void Community_Loaded(object? sender, EventArgs e)
    {
        var session = _mainViewModel.CommunitySession ??= new CommunitySession();
        try
        {
            if (!session.HasCommunityMembers())
                await session.FetchCommunityResources();
            var names = session.Members.ToDictionary(m => (int)m["MemberId"]!, m => (string?)m["Name"]);
            MemberList.ItemsSource = names.Values;
            ResourceList.ItemsSource = session.Resources.Select(r => new
            {
                Title = (string?)r["Title"],
                Member = names.GetValueOrDefault((int)r["MemberId"]!),
                Downloads = session.GetDownloadCount((string)r["ItemNumber"]!)
            }).ToList();
        }
        catch (Exception ex)
        {
            _mainViewModel.SendNotificationMessage(NotifyMessageLevel.Warning, ex.Message);
        }
    }
}
