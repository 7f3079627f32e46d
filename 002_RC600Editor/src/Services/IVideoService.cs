/*
 * Video lookup contract: latest videos, or a search by terms or by an options object; the latest
 * and term searches default to both device types and 20 results, and each lookup takes a
 * cancellation token.
 */
using RC600_Editor.Classes;

namespace RC600_Editor.Services;

public interface IVideoService
{
    Task<bool> IsServiceAvailableAsync();
    Task<IEnumerable<YouTubeVideo>> GetLatestVideosAsync(RcDeviceType deviceType = RcDeviceType.Both, int maxResults = 20, CancellationToken cancellationToken = default);
    Task<IEnumerable<YouTubeVideo>> SearchVideosAsync(string searchTerms, RcDeviceType deviceType = RcDeviceType.Both, int maxResults = 20, bool trustedChannelsOnly = false, CancellationToken cancellationToken = default);
    Task<IEnumerable<YouTubeVideo>> SearchVideosAsync(VideoSearchOptions options, CancellationToken cancellationToken = default);
}
