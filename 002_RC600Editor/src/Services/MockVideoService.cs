/*
 * Fakes a video-search backend by building randomized YouTubeVideo lists in memory after a short
 * delay, with no network access. GetLatestVideosAsync routes through the options overload, which
 * draws from fixed RC-600 and RC-505mk2 title tables. The string-search overload builds titles
 * from the search terms instead. Both paths use DetectDeviceTypeFromTitle to tag each video's
 * device type. Each call uses a fresh unseeded Random, so dates, durations, view counts and
 * channels differ from call to call.
 */
using Microsoft.Extensions.Logging;
using RC600_Editor.Classes;

namespace RC600_Editor.Services;

/// <summary>
/// Mock implementation of video service that returns sample data for testing.
/// </summary>
public class MockVideoService : IVideoService
{
    /// <summary>
    /// Optional, so every log call is written with ?. and logging happens only when a logger was
    /// injected.
    /// </summary>
    private readonly ILogger<MockVideoService>? _logger;
    
    public MockVideoService(ILogger<MockVideoService>? logger = null)
    {
        _logger = logger;
    }
    
    public async Task<bool> IsServiceAvailableAsync()
    {
        // Availability is always reported as true after a fixed half-second delay.
        await Task.Delay(500); // Simulate network check
        return true;
    }
    
    public async Task<IEnumerable<YouTubeVideo>> GetLatestVideosAsync(RcDeviceType deviceType = RcDeviceType.Both, int maxResults = 20, CancellationToken cancellationToken = default)
    {
        // Order and PublishedAfter are set here, but the options overload reads only DeviceType
        // and MaxResults, so results are sorted newest first by GenerateMockVideos regardless.
        var searchOptions = new VideoSearchOptions
        {
            DeviceType = deviceType,
            MaxResults = maxResults,
            Order = SearchOrder.Date,
            PublishedAfter = TimeSpan.FromDays(365)
        };
        
        return await SearchVideosAsync(searchOptions, cancellationToken);
    }
    
    public async Task<IEnumerable<YouTubeVideo>> SearchVideosAsync(string searchTerms, RcDeviceType deviceType = RcDeviceType.Both, int maxResults = 20, bool trustedChannelsOnly = false, CancellationToken cancellationToken = default)
    {
        await Task.Delay(1000); // Simulate search
        
        // Unlike the options overload, the count here is not capped, so maxResults 50 yields 50
        // videos and zero or a negative value yields an empty list.
        var mockVideos = GenerateMockVideosForSearch(searchTerms, deviceType, maxResults, trustedChannelsOnly);
        
        _logger?.LogInformation("Generated {Count} mock videos for search '{SearchTerms}' (trusted only: {TrustedOnly})", mockVideos.Count, searchTerms, trustedChannelsOnly);
        return mockVideos;
    }
    
    public async Task<IEnumerable<YouTubeVideo>> SearchVideosAsync(VideoSearchOptions options, CancellationToken cancellationToken = default)
    {
        await Task.Delay(1000); // Simulate search
        
        var mockVideos = GenerateMockVideos(options.DeviceType, options.MaxResults);
        
        _logger?.LogInformation("Generated {Count} mock videos for {DeviceType}", mockVideos.Count, options.DeviceType);
        return mockVideos;
    }
    
    private List<YouTubeVideo> GenerateMockVideos(RcDeviceType deviceType, int count)
    {
        var videos = new List<YouTubeVideo>();
        var random = new Random();
        
        // RC-600 specific mock data
        var rc600Videos = new[]
        {
            ("RC-600 Loop Station Tutorial - Getting Started", "Learn the basics of the Boss RC-600 Loop Station in this comprehensive tutorial for beginners.", "Loop Masters", "dQw4w9WgXcQ"),
            ("RC-600 vs RC-505mk2 - Which Boss Looper is Better?", "Detailed comparison between the RC-600 and RC-505mk2 loop stations with live demonstrations.", "Gear Reviews Pro", "dQw4w9WgXcQ"),
            ("Advanced RC-600 Techniques - Live Performance Tips", "Professional tips and tricks for using the RC-600 in live performances and studio recordings.", "Pro Musician Channel", "dQw4w9WgXcQ"),
            ("RC-600 Rhythm Section Deep Dive", "Exploring the powerful rhythm section features of the Boss RC-600 Loop Station.", "Beat Academy", "dQw4w9WgXcQ"),
            ("RC-600 Memory Management Made Easy", "Complete guide to organizing and managing memory locations on your RC-600.", "Loop Station Central", "dQw4w9WgXcQ")
        };
        
        // RC-505mk2 specific mock data
        var rc505Videos = new[]
        {
            ("RC-505mk2 First Look and Review", "Unboxing and first impressions of the new Boss RC-505mk2 tabletop loop station.", "Electronic Music Hub", "dQw4w9WgXcQ"),
            ("RC-505mk2 Beat Production Workflow", "Creating electronic beats and loops with the RC-505mk2's onboard sounds.", "Beat Makers United", "dQw4w9WgXcQ"),
            ("RC-505mk2 vs Original RC-505 - What's New?", "Comprehensive comparison of the mk2 improvements over the original RC-505.", "Loop Station Reviews", "dQw4w9WgXcQ"),
            ("Live Looping Performance with RC-505mk2", "Full live performance demonstration using only the RC-505mk2 tabletop looper.", "Live Looper TV", "dQw4w9WgXcQ"),
            ("RC-505mk2 Effects and Processing Guide", "Deep dive into the built-in effects and audio processing capabilities.", "Studio Techniques", "dQw4w9WgXcQ")
        };
        
        var trustedChannels = new[] { "Loop Masters", "Gear Reviews Pro", "Pro Musician Channel", "Beat Academy", "Loop Station Central",
                                     "Electronic Music Hub", "Beat Makers United", "Loop Station Reviews", "Live Looper TV", "Studio Techniques" };
        
        // Unknown and any other value fall through to the combined ten-entry table, the same as
        // Both.
        var videoData = deviceType switch
        {
            RcDeviceType.RC600 => rc600Videos,
            RcDeviceType.RC505mk2 => rc505Videos,
            RcDeviceType.Both => rc600Videos.Concat(rc505Videos).ToArray(),
            _ => rc600Videos.Concat(rc505Videos).ToArray()
        };
        
        // The count is capped at twice the table size, so entries repeat at most once: RC600 with
        // count 20 gives 10 videos, indexes 0 to 4 and then 5 to 9 mapping back to entries 0 to 4.
        for (int i = 0; i < Math.Min(count, videoData.Length * 2); i++)
        {
            // The modulo cycles through the table, and the mock_{i:D3} prefix below keeps VideoId
            // distinct even though every tuple carries the same id.
            var (title, description, channel, videoId) = videoData[i % videoData.Length];
            // Random.Next excludes its upper bound, so dates fall 1 to 364 days back, durations 3
            // to 24 minutes and views 1000 to 499999.
            var daysAgo = random.Next(1, 365);
            var duration = TimeSpan.FromMinutes(random.Next(3, 25));
            var viewCount = random.Next(1000, 500000);
            
            var video = new YouTubeVideo
            {
                VideoId = $"mock_{i:D3}_{videoId}",
                Title = title,
                Description = description,
                ChannelTitle = channel,
                ThumbnailUrl = "https://i.ytimg.com/vi/dQw4w9WgXcQ/mqdefault.jpg", // Default thumbnail
                PublishedAt = DateTime.Now.AddDays(-daysAgo),
                Duration = duration,
                ViewCount = viewCount.ToString("N0"),
                DeviceType = DetectDeviceTypeFromTitle(title),
                IsTrustedChannel = true // All mock videos are trusted
            };
            
            videos.Add(video);
        }
        
        // Sorting by the random publish date makes the output order differ from the table order on
        // each call.
        return videos.OrderByDescending(v => v.PublishedAt).ToList();
    }
    
    private RcDeviceType DetectDeviceTypeFromTitle(string title)
    {
        // Matching on the lowered title accepts both hyphenated and unhyphenated forms; "RC-600 vs
        // RC-505mk2 - Which Boss Looper is Better?" contains both and returns Both.
        title = title.ToLowerInvariant();
        var has600 = title.Contains("rc-600") || title.Contains("rc600");
        var has505 = title.Contains("rc-505") || title.Contains("rc505") || title.Contains("505mk2");
        
        if (has600 && has505) return RcDeviceType.Both;
        if (has600) return RcDeviceType.RC600;
        if (has505) return RcDeviceType.RC505mk2;
        // Titles mentioning neither model come back as Unknown.
        return RcDeviceType.Unknown;
    }
    
    private List<YouTubeVideo> GenerateMockVideosForSearch(string searchTerms, RcDeviceType deviceType, int maxResults, bool trustedChannelsOnly)
    {
        var videos = new List<YouTubeVideo>();
        var random = new Random();
        
        // Mock video data based on search terms and device type
        var trustedChannels = new[] { "Boss Official", "looptools.example", "Loop Tutorials", "Music Tutorial Guy" };
        var untrustedChannels = new[] { "Random User 1", "Guitar Player X", "Beat Maker 99", "Music Noob" };
        var channels = trustedChannelsOnly ? trustedChannels : trustedChannels.Concat(untrustedChannels).ToArray();
        
        for (int i = 0; i < maxResults; i++)
        {
            // NextDouble is above 0.6 about 40% of the time, so roughly four in ten results are
            // trusted when not restricted; with trustedChannelsOnly every result is trusted.
            var isTrusted = trustedChannelsOnly || random.NextDouble() > 0.6; // 40% trusted in non-trusted mode
            var channel = isTrusted ? trustedChannels[random.Next(trustedChannels.Length)] : untrustedChannels[random.Next(untrustedChannels.Length)];
            
            // For Both or any other type, each video independently picks one of the two models
            // with a coin flip.
            var deviceString = deviceType switch
            {
                RcDeviceType.RC600 => "RC-600",
                RcDeviceType.RC505mk2 => "RC-505mk2",
                _ => random.NextDouble() > 0.5 ? "RC-600" : "RC-505mk2"
            };
            
            // Spaces in the search terms become underscores in VideoId, so "loop tips" at index 2
            // gives search_loop_tips_002.
            var video = new YouTubeVideo
            {
                VideoId = $"search_{searchTerms.Replace(" ", "_")}_{i:D3}",
                Title = $"{deviceString} {searchTerms} - Tutorial #{i + 1}",
                Description = $"Learn how to {searchTerms} with your {deviceString} loop station. This tutorial covers the basics and advanced techniques.",
                ChannelTitle = channel,
                ThumbnailUrl = "https://i.ytimg.com/vi/dQw4w9WgXcQ/mqdefault.jpg",
                PublishedAt = DateTime.Now.AddDays(-random.Next(1, 365)),
                Duration = TimeSpan.FromMinutes(random.Next(5, 30)),
                ViewCount = random.Next(100, 50000).ToString("N0"),
                DeviceType = DetectDeviceTypeFromTitle(deviceString + " " + searchTerms),
                IsTrustedChannel = isTrusted
            };
            
            videos.Add(video);
        }
        
        // Trusted channels sort ahead of untrusted ones, and each group is ordered newest first.
        return videos.OrderByDescending(v => trustedChannels.Contains(v.ChannelTitle)).ThenByDescending(v => v.PublishedAt).ToList();
    }
}
