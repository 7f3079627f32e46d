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

    /// <summary>
    /// How many times the shared item has been downloaded, by all members together.
    /// </summary>
    public int GetDownloadCount(string itemNumber) => DownloadCounts.Where(d => d.ItemNumber == itemNumber).Sum(d => d.DownloadCount);

    public async Task FetchCommunityResources()
    {
        try
        {
            using var http = new HttpClient();
            async Task<JArray> Get(string url) => JArray.Parse(await http.GetStringAsync(Constants.SiteUrl(url)));
            // Kept only once all three arrived, so a half fetch doesn't count as fetched.
            var (members, resources, downloadCounts) = (await Get(Constants.CommunityMembersUrl), await Get(Constants.CommunityResourcesUrl), await Get(Constants.CommunityDownloadCountsUrl));
            (Members, Resources, DownloadCounts) = (members, resources, downloadCounts.ToObject<List<DownloadCountItem>>() ?? []);
        }
        catch (Exception ex)
        {
            throw new HttpRequestException("The community resources could not be fetched: " + ex.Message, ex);
        }
    }
}
