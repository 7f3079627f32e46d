/*
 * Plain data for looking up videos: VideoSearchOptions holds a search's device, result limit,
 * order and age limit, and each YouTubeVideo holds one result tagged with the RcDeviceType it
 * concerns.
 */
namespace RC600_Editor.Classes;

/// <summary>
/// Which looper a video is about.
/// </summary>
public enum RcDeviceType
{
    /// <summary>
    /// Unknown is the first member, so a YouTubeVideo whose DeviceType is never set reads as
    /// Unknown.
    /// </summary>
    Unknown,
    RC600,
    RC505mk2,
    Both
}

public enum SearchOrder
{
    Relevance,
    Date
}

public class VideoSearchOptions
{
    /// <summary>
    /// Unless the caller narrows it, a search covers both loopers.
    /// </summary>
    public RcDeviceType DeviceType { get; set; } = RcDeviceType.Both;
    public int MaxResults { get; set; } = 20;
    public SearchOrder Order { get; set; }
    /// <summary>
    /// How far back a video may have been published.
    /// </summary>
    public TimeSpan? PublishedAfter { get; set; }
}

public class YouTubeVideo
{
    public string VideoId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ChannelTitle { get; set; } = string.Empty;
    public string ThumbnailUrl { get; set; } = string.Empty;
    public DateTime PublishedAt { get; set; }
    public TimeSpan Duration { get; set; }
    public string ViewCount { get; set; } = string.Empty;
    public RcDeviceType DeviceType { get; set; }
    public bool IsTrustedChannel { get; set; }
}
