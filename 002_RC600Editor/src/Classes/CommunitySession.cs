using Newtonsoft.Json.Linq;

namespace RC600_Editor.Classes;

/// <summary>
/// The community's members and shared resources with their download tallies, as the web site
/// lists them.
/// </summary>
public class CommunitySession
{
    public JArray Members { get; private set; } = [];
    public JArray Resources { get; private set; } = [];
    public List<DownloadCountItem> DownloadCounts { get; private set; } = [];

    public bool HasCommunityMembers() => Members.Count > 0;

    public async Task FetchCommunityResources()
    {
        using var http = new HttpClient();
        Members = JArray.Parse(await http.GetStringAsync(Constants.CommunityMembersUrl));
        Resources = JArray.Parse(await http.GetStringAsync(Constants.CommunityResourcesUrl));
        DownloadCounts = JArray.Parse(await http.GetStringAsync(Constants.CommunityDownloadCountsUrl)).ToObject<List<DownloadCountItem>>() ?? [];
    }
}
