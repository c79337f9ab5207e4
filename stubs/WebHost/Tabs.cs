// Part of the web host stand-in (see Program.cs): the browser's tabs with the ids the extension
// gives them, the frames of each tab with their ids, and which tab is active.
using PuppeteerSharp;

namespace WebHost;

/// <summary>
/// Holds the pages of one browser context under tab ids counted up from 1 and picks up every page
/// the browser opens in that context. Frames get ids too: 0 for a main frame, and for others an id
/// counted up from 1 when first seen. The newest tab becomes active. When the active tab closes,
/// the highest remaining id takes over, and closing the last tab raises LastTabClosed.
/// </summary>
internal sealed class Tabs
{
    private readonly IBrowserContext _context;
    private readonly Dictionary<int, IPage> _pages = new();
    private readonly Dictionary<IFrame, long> _frames = new();
    private int _nextTabId = 1;
    private long _nextFrameId = 1;

    private Tabs(IBrowserContext context)
    {
        _context = context;
    }

    public event Action? LastTabClosed;

    public int ActiveId { get; private set; }

    public static async Task<Tabs> OpenAsync(IBrowserContext context, string? url)
    {
        var tabs = new Tabs(context);
        context.Browser.TargetCreated += async (_, e) =>
        {
            if (e.Target.Type == TargetType.Page && await e.Target.PageAsync() is { } page && page.BrowserContext == context)
            {
                tabs.Add(page);
            }
        };
        var page = (await context.PagesAsync()).FirstOrDefault() ?? await context.NewPageAsync();
        tabs.Add(page);
        if (!string.IsNullOrEmpty(url))
        {
            await page.GoToAsync(url);
        }

        return tabs;
    }

    public IEnumerable<(int id, IPage page)> All
    {
        get
        {
            lock (_pages)
            {
                return _pages.Select(pair => (pair.Key, pair.Value)).ToList();
            }
        }
    }

    /// <summary>
    /// Tab 0 is the active tab.
    /// </summary>
    public IPage Get(int tabId)
    {
        lock (_pages)
        {
            return _pages.TryGetValue(tabId == 0 ? ActiveId : tabId, out var page) ? page : throw new InvalidOperationException($"No tab has the id {tabId}.");
        }
    }

    public async Task<int> NewAsync(string? url)
    {
        var page = await _context.NewPageAsync();
        var tabId = Add(page);
        if (!string.IsNullOrEmpty(url))
        {
            await page.GoToAsync(url);
        }

        return tabId;
    }

    public async Task ActivateAsync(int tabId)
    {
        tabId = tabId == 0 ? ActiveId : tabId;
        await Get(tabId).BringToFrontAsync();
        ActiveId = tabId;
    }

    public long FrameId(IFrame frame)
    {
        lock (_frames)
        {
            if (frame.ParentFrame == null)
            {
                return 0;
            }

            if (!_frames.TryGetValue(frame, out var frameId))
            {
                _frames[frame] = frameId = _nextFrameId++;
            }

            return frameId;
        }
    }

    public IFrame Frame(IPage page, long frameId)
    {
        return page.Frames.FirstOrDefault(frame => FrameId(frame) == frameId) ?? throw new InvalidOperationException($"No frame has the id {frameId}.");
    }

    /// <summary>
    /// A tab opened by the page or by the stand-in becomes the active one, as in a browser.
    /// </summary>
    private int Add(IPage page)
    {
        lock (_pages)
        {
            var existing = _pages.FirstOrDefault(pair => pair.Value.MainFrame.Id == page.MainFrame.Id);
            if (existing.Value != null)
            {
                return existing.Key;
            }

            var tabId = _nextTabId++;
            _pages[tabId] = page;
            ActiveId = tabId;
            page.Close += (_, _) => Remove(tabId);
            return tabId;
        }
    }

    private void Remove(int tabId)
    {
        lock (_pages)
        {
            _pages.Remove(tabId);
            if (_pages.Count == 0)
            {
                LastTabClosed?.Invoke();
            }
            else if (ActiveId == tabId)
            {
                ActiveId = _pages.Keys.Max();
            }
        }
    }
}
