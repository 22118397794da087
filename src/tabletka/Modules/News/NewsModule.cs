/*
 * Builds a news-ticker island module: a compact scrolling marquee and an expanded headline list of
 * up to six rows, both fed from RSS feeds chosen by the user's location. A refresh resolves a
 * country and city from the configured city, an IP lookup, or the OS region and UI language. It
 * turns them into four groups of feed URLs, fetches the top headlines of each group in parallel
 * and stores them in _items, which RenderNewsList and UpdateMarqueeText then draw. The 15-minute
 * dispatcher timer, language changes, activation and the city settings panel all start this same
 * refresh path. Dispose unhooks the static events that the constructor subscribes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml.Linq;
using App.Services;
using tabletka.Core;
using tabletka.Models;
using tabletka.Services;

namespace tabletka.Modules.News;

/// <summary>
/// Implements the island module contract: the overlay shows CompactView or ExpandedView and calls
/// OnActivate, OnDeactivate and Dispose around them.
/// </summary>
public class NewsModule : IIslandModule, IDisposable
{
    /// <summary>
    /// Looked up through LocalizationService on every read, so it follows language changes.
    /// </summary>
    public string Name => LocalizationService.T("Новости");
    public UIElement CompactView { get; }
    public UIElement ExpandedView { get; }

    private readonly OverlayWindow _overlay;
    private Action? _closeCitySettingsAction;
    private readonly HttpClient _http;
    /// <summary>
    /// Drives periodic refreshes every 15 minutes. It is started in OnActivate, stopped while
    /// fullscreen hides the overlay, and stopped in Dispose.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _fetchTimer;
    /// <summary>
    /// Kept in a field so Dispose can unsubscribe the same delegate from the static
    /// FullscreenStateChanged event.
    /// </summary>
    private readonly Action<bool> _fullscreenHandler;

    /// <summary>
    /// Current headlines, at most six (one local, two national, two world, one tech). Only a
    /// refresh that returned at least one entry replaces them, so the old headlines survive failed
    /// refreshes.
    /// </summary>
    private readonly List<NewsEntry> _items = new();
    /// <summary>
    /// Static, so every instance shares it. It is keyed by feed URL, and each entry holds the last
    /// non-blank response text and an expiry ten minutes after it was stored.
    /// </summary>
    private static readonly ConcurrentDictionary<string, NewsFeedCacheItem> _newsFeedCache = new();
    private static readonly TimeSpan _newsFeedCacheTtl = TimeSpan.FromMinutes(10);
    private static readonly string[] _directNewsFeeds = new string[]
    {
        "https://www.interfax.ru/rss.asp",
        "https://ria.ru/export/rss2/archive/index.xml",
        "https://meduza.io/rss/all",
        "https://www.kommersant.ru/RSS/main.xml",
        "https://feeds.bbci.co.uk/news/world/rss.xml",
        "https://www.theverge.com/rss/index.xml",
        "https://www.reutersagency.com/feed/"
    };
    
    private readonly System.Windows.Controls.Canvas _marqueeCanvas;
    private readonly System.Windows.Controls.TextBlock _compactText;
    private readonly TranslateTransform _marqueeTransform;
    private readonly UniformGrid _newsListGrid;
    
    /// <summary>
    /// Last resolved location and when it was resolved. It is reused for six hours only while no
    /// fixed city is configured, and ForceRefreshByGeoAsync clears both fields.
    /// </summary>
    private GeoLocationInfo? _cachedGeo;
    private DateTime _geoFetchedAtUtc = DateTime.MinValue;
    /// <summary>
    /// Text and container width of the last started marquee animation. StartMarqueeAnimation uses
    /// them to skip restarts for unchanged text. A width of -1 never matches, which forces the next
    /// start.
    /// </summary>
    private string _lastNewsMarqueeText = string.Empty;
    private double _lastNewsMarqueeWidth = -1;
    /// <summary>
    /// Local time of the last refresh that produced headlines; it is shown as "Обн. dd.MM HH:mm"
    /// when a later refresh brings nothing.
    /// </summary>
    private DateTime? _lastNewsSuccessAt = null;
    /// <summary>
    /// Lowercase word stems matched as substrings, so inflected forms count too: "област" hits
    /// "области" and "evacuat" hits "evacuation".
    /// </summary>
    private static readonly string[] _highImpactRegionalMarkers =
    [
        "регион", "област", "город", "столиц", "мэр", "губернатор",
        "транспорт", "метро", "дорог", "авар", "эвакуац", "вод",
        "школ", "роддом", "поликлиник", "больниц", "благоустро",
        "теплоснабж", "электросет", "жку", "снег", "пожар", "обстрел",
        "accident", "evacuat", "fire", "flood", "storm", "blackout",
        "mayor", "governor", "metro", "school", "hospital"
    ];

    private static bool IsNewsPillActiveOrPinned(object owner)
        => OverlayWindow.IsPillExpanded;

    /// <summary>
    /// Decides whether a headline is an urgent local story. The text must first contain one of the
    /// marker stems. It then counts when no region is known, when a region of at least three
    /// characters appears in it, or when a general regional phrase appears. Example: "Пожар в
    /// школе" with region "Казань" has markers but neither "казань" nor any of the phrases, so the
    /// result is false; with an empty region it is true.
    /// </summary>
    private static bool IsLoudRegionalNews(string title, string summary, string regionOrCity)
    {
        // Joining with a space means two empty strings give " ", which the whitespace check below
        // rejects.
        var text = (title + " " + summary).ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(text)) return false;

        var hasUrgentMarker = false;
        foreach (var marker in _highImpactRegionalMarkers)
        {
            if (text.Contains(marker, StringComparison.OrdinalIgnoreCase))
            {
                hasUrgentMarker = true;
                break;
            }
        }
        if (!hasUrgentMarker) return false;

        if (string.IsNullOrWhiteSpace(regionOrCity))
            return true;

        // Regions shorter than three characters skip the name check and fall through to the phrase
        // test.
        var loc = regionOrCity.Trim().ToLowerInvariant();
        if (loc.Length >= 3 && text.Contains(loc, StringComparison.OrdinalIgnoreCase))
            return true;

        return text.Contains("в стране", StringComparison.OrdinalIgnoreCase)
            || text.Contains("city", StringComparison.OrdinalIgnoreCase)
            || text.Contains("в регионе", StringComparison.OrdinalIgnoreCase)
            || text.Contains("губернатор", StringComparison.OrdinalIgnoreCase)
            || text.Contains("мэр", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A two-letter upper-case country code plus a city, which is either the configured fixed city
    /// or the IP-lookup city and may be empty.
    /// </summary>
    sealed record GeoLocationInfo(string CountryCode, string City);
    /// <summary>
    /// One headline as shown. Tag is the short label in the row's left column, SourceName is the
    /// feed's own channel title or the configured source name, and Url opens on click.
    /// </summary>
    sealed record NewsEntry(FeedCategory Category, string Tag, string SourceName, string Title, string Summary, string Url);
    /// <summary>
    /// Cached feed response, written after each successful non-blank download and trimmed when the
    /// cache grows past 32 entries.
    /// </summary>
    private sealed class NewsFeedCacheItem
    {
        public DateTime ExpiresUtc;
        public string Xml = string.Empty;
    }
    /// <summary>
    /// Selects the row colour: Local is green, National blue, Tech purple, and World takes the
    /// orange default arm.
    /// </summary>
    enum FeedCategory { Local, National, World, Tech }

    /// <summary>
    /// Builds both views and wires the city panel toggle, the timer and the event subscriptions. It
    /// starts a first refresh without awaiting it, so headlines appear later on the dispatcher
    /// thread.
    /// </summary>
    public NewsModule(OverlayWindow overlay)
    {
        _overlay = overlay;
        _http = HttpCache.ApiClient();
        // A User-Agent is added only when the client has none, so a header already set on the
        // client is left alone.
        if (_http.DefaultRequestHeaders.UserAgent.Count == 0)
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");

        _marqueeTransform = new TranslateTransform(0, 0);
        _compactText = new TextBlock
        {
            Text = LocalizationService.T("загрузка лент…"),
            Foreground = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            RenderTransform = _marqueeTransform
        };
        // Offsets the text vertically inside the 24-pixel-high canvas; its horizontal position
        // comes only from _marqueeTransform.
        Canvas.SetTop(_compactText, 4);

        // ClipToBounds hides the text outside the 212-pixel window while the transform slides it
        // across.
        _marqueeCanvas = new System.Windows.Controls.Canvas
        {
            Width = 212,
            Height = 24,
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _marqueeCanvas.Children.Add(_compactText);
        // Restarts the scroll when the canvas is resized, because the animation's start point is
        // the canvas width.
        _marqueeCanvas.SizeChanged += (_, _) => { StartMarqueeAnimation(); };
        CompactView = _marqueeCanvas;

        // Six rows match the most headlines a refresh keeps; RenderNewsList resets Rows to the
        // actual count.
        _newsListGrid = new UniformGrid
        {
            Columns = 1,
            Rows = 6,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(0)
        };

        // Despite its refresh glyph and tooltip, the click handler below toggles the city settings
        // panel instead of fetching.
        var refreshBtn = new Button
        {
            Content = "⟳",
            FontSize = 10.5,
            Padding = new Thickness(5, 1, 5, 1),
            Margin = new Thickness(4, 0, 0, 2),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Background = new SolidColorBrush(Color.FromArgb(24, 226, 232, 240)),
            Foreground = new SolidColorBrush(Color.FromRgb(147, 197, 253)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(48, 148, 163, 184)),
            Cursor = Cursors.Hand
        };
        refreshBtn.ToolTip = new ToolTip { Content = LocalizationService.T("Обновить ленты") };

        var newsRoot = new Grid();
        newsRoot.Children.Add(_newsListGrid);
        newsRoot.Children.Add(refreshBtn);

        // cityPanel is declared before the lambda, so closeCityPanel captures the variable and
        // sees the panel assigned a few statements later.
        Border? cityPanel = null;
        Action closeCityPanel = () =>
        {
            if (cityPanel != null) cityPanel.Visibility = Visibility.Collapsed;
            _overlay.SetKeepExpanded(false);
        };
        _closeCitySettingsAction = closeCityPanel;
        // Saving a city or choosing geolocation calls ForceRefreshByGeoAsync, which drops the
        // cached location before refetching.
        cityPanel = BuildCitySettingsPanel(
            onSaved: () => _ = ForceRefreshByGeoAsync(),
            onClosed: closeCityPanel
        ) as Border;
        if (cityPanel != null)
        {
            cityPanel.Visibility = Visibility.Collapsed;
            newsRoot.Children.Add(cityPanel);
        }

        // Opening the panel keeps the overlay expanded; the next click closes the panel and
        // releases that hold.
        refreshBtn.Click += (_, _) =>
        {
            if (cityPanel == null) return;
            if (cityPanel.Visibility != Visibility.Visible)
            {
                _overlay.SetKeepExpanded(true);
                cityPanel.Visibility = Visibility.Visible;
            }
            else closeCityPanel();
        };

        ExpandedView = newsRoot;

        _fetchTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
        // Each tick awaits a full refresh, and the timer keeps ticking while it runs.
        _fetchTimer.Tick += async (_, _) => await RefreshNewsAsync();

        LocalizationService.LanguageChanged += OnLanguageChanged;
        
        StartMarqueeAnimation();
        _ = RefreshNewsAsync();

        // Pauses fetching while fullscreen hides the overlay. When the overlay returns, the timer
        // restarts only if one of the views is visible.
        _fullscreenHandler = hidden =>
        {
            if (hidden)
                _fetchTimer.Stop();
            else if ((this.CompactView?.IsVisible ?? false) || (this.ExpandedView?.IsVisible ?? false))
                _fetchTimer.Start();
        };
        OverlayWindow.FullscreenStateChanged += _fullscreenHandler;
    }

    /// <summary>
    /// Marshals itself to the dispatcher synchronously and redraws the existing items so localized
    /// labels update. It then refetches, because the UI language feeds into the news locale and the
    /// fallback country.
    /// </summary>
    private void OnLanguageChanged()
    {
        if (!_overlay.Dispatcher.CheckAccess())
        {
            _overlay.Dispatcher.Invoke(OnLanguageChanged);
            return;
        }
        if (_items.Count == 0)
        {
            _compactText.Text = LocalizationService.T("загрузка лент…");
            StartMarqueeAnimation();
        }
        else
        {
            RenderNewsList();
            UpdateMarqueeText();
        }
        _ = RefreshNewsAsync();
    }

    /// <summary>
    /// Resolves the country and city used for feed selection, trying in this order. First, a cached
    /// result under six hours old when no city is fixed. Then the IP lookup with a 4-second
    /// timeout, accepted only with status "success" and a two-letter country code. Then the OS
    /// region, and finally a country guessed from the UI language, defaulting to US. A configured
    /// city always replaces the looked-up one, and every path stores the result and its time.
    /// </summary>
    private async Task<GeoLocationInfo> ResolveGeoAsync()
    {
        var fixedCity = ConfigService.Current.NewsCity?.Trim() ?? "";
        if (_cachedGeo != null && DateTime.UtcNow - _geoFetchedAtUtc < TimeSpan.FromHours(6) && string.IsNullOrWhiteSpace(fixedCity))
            return _cachedGeo;

        try
        {
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(4));
            // The fields query limits the JSON reply to status, countryCode and city.
            var body = await _http.GetStringAsync("http://ip-api.com/json/?fields=status,countryCode,city", cts.Token);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.TryGetProperty("status", out var statusProp) && statusProp.GetString() == "success")
            {
                var cc = root.TryGetProperty("countryCode", out var ccProp) ? (ccProp.GetString() ?? "").Trim().ToUpperInvariant() : "";
                var city = root.TryGetProperty("city", out var cityProp) ? (cityProp.GetString() ?? "").Trim() : "";
                if (cc.Length == 2)
                {
                    var effectiveCity = !string.IsNullOrWhiteSpace(ConfigService.Current.NewsCity)
                        ? ConfigService.Current.NewsCity.Trim() : city;
                    _cachedGeo = new GeoLocationInfo(cc, effectiveCity);
                    _geoFetchedAtUtc = DateTime.UtcNow;
                    return _cachedGeo;
                }
            }
        }
        catch { /* fallback */ }

        // Any lookup failure, timeout or unusable reply ends here; the city is then only the
        // configured one, or empty when none is set.
        string fallbackCc = "";
        // A throwing region lookup leaves the code empty, and the length check below then falls
        // back to the UI language.
        try { fallbackCc = RegionInfo.CurrentRegion.TwoLetterISORegionName.ToUpperInvariant(); } catch { }
        if (fallbackCc.Length != 2)
        {
            fallbackCc = LocalizationService.CurrentLanguage switch
            {
                "ru" => "RU",
                "he" => "IL",
                "de" => "DE",
                "es" => "ES",
                "fr" => "FR",
                "zh" => "CN",
                "ja" => "JP",
                "ko" => "KR",
                "tr" => "TR",
                _ => "US"
            };
        }
        var finalCity = !string.IsNullOrWhiteSpace(ConfigService.Current.NewsCity) ? ConfigService.Current.NewsCity.Trim() : "";
        _cachedGeo = new GeoLocationInfo(fallbackCc, finalCity);
        _geoFetchedAtUtc = DateTime.UtcNow;
        return _cachedGeo;
    }

    /// <summary>
    /// Maps a country code to the news-search parameters: interface language, geography and edition
    /// id. Canada depends on the UI language: "fr" picks the French edition and anything else the
    /// English one. HK and SG share the simplified-Chinese CN edition, and unlisted codes get the
    /// US English one.
    /// </summary>
    private static (string Hl, string Gl, string CeId) GetGoogleNewsLocale(string cc, string uiLang)
    { 
        return cc switch
        {
            "RU" => ("ru", "RU", "RU:ru"),
            "BY" => ("ru", "BY", "BY:ru"),
            "KZ" => ("ru", "KZ", "KZ:ru"),
            "UA" => ("uk", "UA", "UA:uk"),
            "IL" => ("he", "IL", "IL:he"),
            "DE" => ("de", "DE", "DE:de"),
            "AT" => ("de", "AT", "AT:de"),
            "CH" => ("de", "CH", "CH:de"),
            "ES" => ("es", "ES", "ES:es"),
            "MX" => ("es-419", "MX", "MX:es-419"),
            "AR" => ("es-419", "AR", "AR:es-419"),
            "FR" => ("fr", "FR", "FR:fr"),
            "CA" => uiLang == "fr" ? ("fr", "CA", "CA:fr") : ("en-CA", "CA", "CA:en"),
            "CN" or "HK" or "SG" => ("zh-CN", "CN", "CN:zh-Hans"),
            "TW" => ("zh-TW", "TW", "TW:zh-Hant"),
            "JP" => ("ja", "JP", "JP:ja"),
            "KR" => ("ko", "KR", "KR:ko"),
            "TR" => ("tr", "TR", "TR:tr"),
            "GB" => ("en-GB", "GB", "GB:en"),
            "AU" => ("en-AU", "AU", "AU:en"),
            _    => ("en-US", "US", "US:en")
        };
    }

    /// <summary>
    /// Makes a row tag from the city's letters only, upper-cased and cut to three:
    /// "Санкт-Петербург" gives "САН" and "Уфа" gives "УФА". With no city, or a city with no
    /// letters, it uses the localized "ЛОК" cut to four characters.
    /// </summary>
    private static string BuildLocalTag(string? city)
    {
        if (!string.IsNullOrWhiteSpace(city))
        {
            var letters = new string(city.Where(char.IsLetter).ToArray()).ToUpperInvariant();
            if (letters.Length >= 3) return letters[..3];
            if (letters.Length > 0) return letters;
        }
        var loc = LocalizationService.T("ЛОК");
        return loc.Length <= 4 ? loc : loc[..4];
    }

    /// <summary>
    /// Guesses a country from keywords found anywhere in the lower-cased city text. It checks the
    /// lists in the order RU, GB, DE, FR, IL, US and takes the first hit; otherwise it keeps
    /// currentCc. Example: "Moscow" contains "moscow" and gives RU even when the IP lookup reported
    /// another country, while an empty city returns currentCc unchanged.
    /// </summary>
    private static string DetectCountryCodeFromCity(string? city, string currentCc)
    {
        if (string.IsNullOrWhiteSpace(city)) return currentCc;
        var c = city.Trim().ToLowerInvariant();

        if (new[] {
            "луганск", "донецк", "горловк", "макеевк", "симферопол", "севастоп",
            "москва", "московск", "питер", "санкт-петербург", "сочи", "краснодар",
            "екатеринбург", "свердловск", "новосибирск", "сибирь",
            "самара", "ростов", "уфа", "челябинск", "омск", "красноярск", "воронеж", "пермь",
            "казань", "татарстан",
            "волгоград", "тюмень", "иркутск", "хабаровск", "ярославль", "саратов",
            "нижний новгород", "нижегородск", "nizhny novgorod", "nizhniy novgorod",
            "владивосток", "приморь", "калининград", "kaliningrad",
            "moscow", "saint petersburg", "st. petersburg", "novosibirsk", "yekaterinburg", "kazan"
        }.Any(k => c.Contains(k))) return "RU";
        
        if (new[] {
            "manchester", "birmingham", "liverpool", "edinburgh", "glasgow",
            "london", "лондон", "манчестер", "ливерпуль", "эдинбург"
        }.Any(k => c.Contains(k))) return "GB";

        if (new[] {
            "berlin", "берлин", "munich", "muenchen", "мюнхен", "hamburg", "гамбург",
            "frankfurt", "франкфурт", "cologne", "кёльн"
        }.Any(k => c.Contains(k))) return "DE";

        if (new[] {
            "paris", "париж", "marseille", "марсель", "lyon", "лион", "toulouse", "тулуза"
        }.Any(k => c.Contains(k))) return "FR";

        if (new[] {
            "tel aviv", "тель-авив", "jerusalem", "иерусалим", "haifa", "хайфа", "eilat", "эйлат", "israel"
        }.Any(k => c.Contains(k))) return "IL";

        if (new[] {
            "new york", "нью-йорк", "los angeles", "лос-анджелес", "chicago", "чикаго",
            "washington", "вашингтон", "san francisco", "сан-франциско", "boston"
        }.Any(k => c.Contains(k))) return "US";

        return currentCc;
    }

    /// <summary>
    /// Turns a location into four ordered source lists for local, national, world and tech
    /// headlines. The country is the city-derived code from DetectCountryCodeFromCity, and the
    /// news-search locale follows from it. FetchRssTopAsync reads each list front to back and stops
    /// once it has enough items, so earlier entries take priority.
    /// </summary>
    private static (
        (string Name, string Url)[] CitySources,
        (string Name, string Url)[] NatSources,
        (string Name, string Url)[] WorldSources,
        (string Name, string Url)[] TechSources
    ) BuildFeedsForGeo(GeoLocationInfo geo)
    {
        var cityInput = (geo.City ?? "").Trim();
        var effectiveCc = DetectCountryCodeFromCity(cityInput, geo.CountryCode);
        var locale = GetGoogleNewsLocale(effectiveCc, LocalizationService.CurrentLanguage);
        var cityList = new List<(string Name, string Url)>();
        var c = cityInput.ToLowerInvariant();

        // RU returns early with its own national, world and tech lists. Its local list holds the
        // feeds of the first matching regional branch, then a search feed for the city name, then
        // a national wire feed last.
        if (effectiveCc == "RU")
        {
            if (c.Contains("донецк") || c.Contains("луганск") || c.Contains("горловк") || c.Contains("макеевк"))
            {
                cityList.Add(("ДАН·СМИ", "https://dan-news.info/rss"));
                cityList.Add(("ДОНЕЦКАЯ РЕСПУБЛИКА", "https://dnr-news.live/rss"));
                cityList.Add(("АО ЛУГАНСК", "https://lug-info.com/rss"));
            }
            else if (c.Contains("севастоп") || c.Contains("симферопол"))
            {
                cityList.Add(("РИА Крым", "https://crimea.ria.ru/export/rss2/archive/index.xml"));
                cityList.Add(("Корреспондент Крым", "https://korrespondent.net/cities/crimea/feed/"));
            }
            else if (c.Contains("москва") || c.Contains("московск"))
            {
                cityList.Add(("Москва 24", "https://www.m24.ru/rss.xml"));
                cityList.Add(("МК", "https://www.mk.ru/rss/index.xml"));
            }
            else if (c.Contains("питер") || c.Contains("санкт-петербург"))
            {
                cityList.Add(("Фонтанка", "https://www.fontanka.ru/fontanka.rss"));
                cityList.Add(("Мойка78", "https://moika78.ru/feed/"));
            }
            else if (c.Contains("сочи") || c.Contains("краснодар"))
            {
                cityList.Add(("Сочинская газета", "https://www.sochirealno.ru/feed/"));
                cityList.Add(("Кубань 24", "https://kuban24.tv/feed"));
            }
            else if (c.Contains("екатеринбург") || c.Contains("свердловск"))
            {
                cityList.Add(("URA.ru", "https://ura.news/feed"));
            }
            else if (c.Contains("новосибирск") || c.Contains("сибирь"))
            {
                cityList.Add(("NSK.ru", "https://www.nsk.ru/rss.xml"));
            }
            else if (c.Contains("казань") || c.Contains("татарстан"))
            {
                cityList.Add(("Бизнес Online", "https://www.business-gazeta.ru/rss.xml"));
            }
            else if (c.Contains("владивосток") || c.Contains("приморь"))
            {
                cityList.Add(("PrimaMedia", "https://primamedia.ru/rss/"));
            }
            else if (c.Contains("калининград") || c.Contains("kaliningrad"))
            {
                cityList.Add(("Клопс", "https://klops.ru/rss"));
            }
            else if (c.Contains("нижний новгород") || c.Contains("нижегородск") || c.Contains("nizhny novgorod") || c.Contains("nizhniy novgorod"))
            {
                cityList.Add(("NN.ru", "https://www.nn.ru/rss.xml"));
            }
            if (!string.IsNullOrWhiteSpace(cityInput))
            {
                // The city text is URL-escaped so spaces and Cyrillic letters survive inside the
                // query string.
                var escaped = Uri.EscapeDataString(cityInput);
                cityList.Add((cityInput, $"https://news.google.com/rss/search?q={escaped}+news&hl={locale.Hl}&gl={locale.Gl}&ceid={locale.CeId}"));
            }
            cityList.Add(("ТАСС", "https://tass.ru/rss/v2.xml"));

            return (
                cityList.ToArray(),
                new (string Name, string Url)[]
                {
                    ("ТАСС", "https://tass.ru/rss/v2.xml"),
                    ("РБК", "https://rssexport.rbc.ru/rbcnews/news/30/full.rss"),
                    ("Первый канал", "https://www.1tvnews.ru/feed"),
                    ("Инфоинвестиголос", "https://ii-info.ru/rss.php"),
                    ("Взгляд", "https://vz.ru/rss.xml")
                },
                new (string Name, string Url)[]
                {
                    ("Euronews RU", "https://ru.euronews.com/rss"),
                    ("BBC News RU", "http://feeds.bbci.co.uk/russian/rss.xml"),
                    ("DW RU", "https://rss.dw.com/rdf/rss-ru-all")
                },
                new (string Name, string Url)[]
                {
                    ("3DNews", "https://3dnews.ru/rss/news"),
                    ("Hi-Tech Mail", "https://hi-tech.mail.ru/rss/all/"),
                    ("Habr", "https://habr.com/ru/rss/all/all/")
                });
        }

        // For the listed non-RU countries, national feeds go into the local list first and
        // city-specific feeds are inserted at index 0 ahead of them. AT and CH share the DE
        // branch. Example: DE with "Berlin" gives the Berlin feed, then the two national feeds,
        // then the city search feed.
        if (effectiveCc == "GB")
        {
            cityList.Add(("BBC UK", "https://feeds.bbci.co.uk/news/rss.xml"));
            cityList.Add(("The Guardian", "https://www.theguardian.com/uk/rss"));
            if (c.Contains("westminster") || c.Contains("london") || c.Contains("лондон"))
                cityList.Insert(0, ("Evening Standard", "https://www.standard.co.uk/rss"));
            if (c.Contains("wales") || c.Contains("уэльс"))
                cityList.Insert(0, ("BBC Wales", "https://feeds.bbci.co.uk/news/wales/rss.xml"));
        }
        else if (effectiveCc == "DE" || effectiveCc == "AT" || effectiveCc == "CH")
        {
            cityList.Add(("Tagesschau", "https://www.tagesschau.de/xml/rss2/"));
            cityList.Add(("Deutsche Welle", "https://rss.dw.com/rdf/rss-de-all"));
            if (c.Contains("berlin") || c.Contains("берлин"))
                cityList.Insert(0, ("rbb24", "https://www.rbb24.de/aktuell/index.xml/feed=rss.xml"));
            else if (c.Contains("munich") || c.Contains("muenchen") || c.Contains("мюнхен"))
                cityList.Insert(0, ("BR24", "https://www.br.de/nachrichten/meldungen/rss.xml"));
        }
        else if (effectiveCc == "FR")
        {
            cityList.Add(("Le Monde", "https://www.lemonde.fr/rss/une.xml"));
            cityList.Add(("France 24", "https://www.france24.com/fr/rss"));
        }
        else if (effectiveCc == "US") 
        {
            cityList.Add(("NY Times", "https://rss.nytimes.com/services/xml/rss/nyt/HomePage.xml"));
            cityList.Add(("AP News", "https://apnews.com/rss"));
            if (c.Contains("new york") || c.Contains("нью-йорк"))
                cityList.Insert(0, ("Gothamist", "https://gothamist.com/feed"));
        }
        else if (effectiveCc == "IL") 
        {
            cityList.Add(("Times of Israel", "https://www.timesofisrael.com/feed/"));
            cityList.Add(("Ynet News", "https://www.ynetnews.com/Integration/StoryRss2.xml"));
        }

        string gCityNatUrl;
        string gWorldUrl;
        string gTechUrl;

        // Every non-RU city gets a search feed appended after the country feeds.
        if (!string.IsNullOrWhiteSpace(cityInput))
        {
            var escaped = Uri.EscapeDataString(cityInput);
            cityList.Add((cityInput, $"https://news.google.com/rss/search?q={escaped}+news&hl={locale.Hl}&gl={locale.Gl}&ceid={locale.CeId}"));
        }

        gCityNatUrl = $"https://news.google.com/rss?hl={locale.Hl}&gl={locale.Gl}&ceid={locale.CeId}";
        gWorldUrl = $"https://news.google.com/rss/search?q=world+war+politics+news&hl={locale.Hl}&gl={locale.Gl}&ceid={locale.CeId}";
        gTechUrl = $"https://news.google.com/rss/search?q=technology+gadgets+AI+news&hl={locale.Hl}&gl={locale.Gl}&ceid={locale.CeId}";

        // Countries without a branch and without a city still get the country's top-stories feed,
        // so the local list is never empty.
        if (cityList.Count == 0) cityList.Add(("Google News", gCityNatUrl));

        // The national list depends on the effective country. Every arm includes the top-stories
        // feed, listed first for the Chinese-language codes and last elsewhere.
        var natSources = effectiveCc switch
        {
            "GB" => new (string Name, string Url)[]
            {
                ("The Guardian", "https://www.theguardian.com/uk/rss"),
                ("Sky News", "https://feeds.skynews.com/feeds/rss/home.xml"),
                ("Google News", gCityNatUrl)
            },
            "DE" or "AT" or "CH" => new (string Name, string Url)[]
            {
                ("Tagesschau", "https://www.tagesschau.de/xml/rss2/"),
                ("Deutsche Welle", "https://rss.dw.com/rdf/rss-de-all"),
                ("Google News", gCityNatUrl)
            },
            "FR" => new (string Name, string Url)[]
            {
                ("Le Figaro", "https://www.lefigaro.fr/rss/figaro_actualites.xml"),
                ("franceinfo", "https://www.francetvinfo.fr/titres.rss"),
                ("Google News", gCityNatUrl)
            },
            "AR" or "ES" or "MX" => new (string Name, string Url)[]
            {
                ("El País", "https://feeds.elpais.com/mrss-s/pages/ep/site/elpais.com/portada"),
                ("20minutos", "https://www.20minutos.es/rss/"),
                ("Google News", gCityNatUrl)
            },
            "IL" => new (string Name, string Url)[]
            {
                ("Times of Israel", "https://www.timesofisrael.com/feed/"),
                ("Haaretz", "https://www.haaretz.com/srv/haaretz-latest-headlines"),
                ("Google News", gCityNatUrl)
            },
            "JP" => new (string Name, string Url)[]
            {
                ("NHK", "https://www3.nhk.or.jp/rss/news/cat0.xml"),
                ("Google News", gCityNatUrl)
            },
            "KR" => new (string Name, string Url)[]
            {
                ("연합뉴스", "https://www.yonhapnewstv.co.kr/co/rss/news.xml"),
                ("Google News", gCityNatUrl)
            },
            "TR" => new (string Name, string Url)[]
            {
                ("Hürriyet", "https://www.hurriyet.com.tr/rss/anasayfa"),
                ("Google News", gCityNatUrl)
            },
            "CN" or "TW" or "HK" or "SG" => new (string Name, string Url)[]
            {
                ("Google News", gCityNatUrl),
                ("BBC 中文", "https://feeds.bbci.co.uk/zhongwen/simp/rss.xml")
            },
            _ => new (string Name, string Url)[]
            {
                ("NY Times", "https://rss.nytimes.com/services/xml/rss/nyt/HomePage.xml"),
                ("AP News", "https://apnews.com/rss"),
                ("Google News", gCityNatUrl)
            }
        };

        // World and tech lists are the same for every non-RU country; only their search feeds
        // follow the locale.
        var worldSources = new (string Name, string Url)[] 
        { 
            ("NY Times World", "https://rss.nytimes.com/services/xml/rss/nyt/World.xml"),
            ("Google World", gWorldUrl),
            ("BBC World", "https://feeds.bbci.co.uk/news/world/rss.xml")
        };

        var techSources = new (string Name, string Url)[]
        {
            ("The Verge", "https://www.theverge.com/rss/index.xml"),
            ("Ars Technica", "https://feeds.arstechnica.com/arstechnica/index"),
            ("Google Tech", gTechUrl)
        };

        return (cityList.ToArray(), natSources, worldSources, techSources);
    }

    /// <summary>
    /// Runs one refresh and updates the views. It is started from the dispatcher thread, so after
    /// each await it resumes there and may touch controls. The four groups are fetched in parallel
    /// with quotas 1, 2, 2 and 1. A non-empty result replaces _items. An empty one keeps the old
    /// headlines with the last success time, or shows an unavailable message if nothing has ever
    /// loaded.
    /// </summary>
    private async Task RefreshNewsAsync()
    {
        // Before the first success the marquee shows a loading text. When T returns the key
        // itself, which this code treats as a missing translation, a Russian default is used
        // instead.
        if (_items.Count == 0)
        {
            _compactText.Text = LocalizationService.T("hn_news_loading") != "hn_news_loading" ? LocalizationService.T("hn_news_loading") : "Загрузка лент новостей…";
            UpdateMarqueeText();
        }

        try
        {
            var geo = await ResolveGeoAsync();
            var feeds = BuildFeedsForGeo(geo);

            var localTag = BuildLocalTag(geo.City);
            // The national tag is the effective country code, such as "RU" or "DE", matching the
            // country BuildFeedsForGeo chose.
            var nationalTag = DetectCountryCodeFromCity(geo.City, geo.CountryCode);
            var worldTag = LocalizationService.T("ИНТ");
            // The world tag is cut to four characters to fit the 34-pixel tag column.
            if (worldTag.Length > 4) worldTag = worldTag.Substring(0, 4);

            var localTask = FetchRssTopAsync(feeds.CitySources, 1, FeedCategory.Local, localTag);
            var nationalTask = FetchRssTopAsync(feeds.NatSources, 2, FeedCategory.National, nationalTag);
            var worldTask = FetchRssTopAsync(feeds.WorldSources, 2, FeedCategory.World, worldTag);
            var techTask = FetchRssTopAsync(feeds.TechSources, 1, FeedCategory.Tech, "ТЕХ");

            // Each fetch swallows its own feed errors, so WhenAll only waits, and the Result reads
            // below do not block.
            await Task.WhenAll(localTask, nationalTask, worldTask, techTask);

            var combined = new List<NewsEntry>();
            combined.AddRange(localTask.Result);
            combined.AddRange(nationalTask.Result);
            combined.AddRange(worldTask.Result);
            combined.AddRange(techTask.Result);

            if (combined.Count > 0)
            {
                _items.Clear();
                // Take(6) matches the six grid rows; the quotas already add up to at most six.
                _items.AddRange(combined.Take(6));
                _lastNewsSuccessAt = DateTime.Now;
                RenderNewsList();
                UpdateMarqueeText();
                // Fresh loud headlines for this region go to the overlay, which raises an alert
                // for one that holds a keyword of NewsAlertKeywords.
                _overlay.CheckUrgentNewsTrigger(_items.Where(n => IsLoudRegionalNews(n.Title, n.Summary, geo.City)).Select(n => n.Title));
            }
            else if (_items.Count > 0 && _lastNewsSuccessAt.HasValue)
            {
                // Shows the first stored headline with the time of the last success when this
                // refresh found nothing new.
                _compactText.Text = $"Обн. {_lastNewsSuccessAt.Value:dd.MM HH:mm}: {_items[0].Title}";
                StartMarqueeAnimation();
            }
            else if (_items.Count == 0)
            {
                // Reached only when nothing has ever loaded; the same missing-translation fallback
                // as the loading text applies.
                _compactText.Text = LocalizationService.T("hn_feeds_unavailable") != "hn_feeds_unavailable" ? LocalizationService.T("hn_feeds_unavailable") : "Ленты новостей недоступны";
                StartMarqueeAnimation();
            }
        }
        catch
        {
            // Exceptions from geolocation or feed building end here, and the old headlines stay in
            // _items.
            if (_items.Count > 0 && _lastNewsSuccessAt.HasValue)
            {
                _compactText.Text = $"Обн. {_lastNewsSuccessAt.Value:dd.MM HH:mm}: {_items[0].Title}";
                StartMarqueeAnimation();
            }
            else if (_items.Count == 0)
            {
                _compactText.Text = LocalizationService.T("hn_feeds_unavailable") != "hn_feeds_unavailable" ? LocalizationService.T("hn_feeds_unavailable") : "Ленты новостей недоступны";
            }
        }
    }

    /// <summary>
    /// Collects up to count unique headlines from the feeds in order. Each feed is downloaded,
    /// cached, parsed, and its first count + 3 items read. Blank titles and titles already taken
    /// (case-insensitive) are skipped, and the method returns as soon as count is reached. A
    /// failing download or parse only skips that feed. Example: with count 2 and feed A items "X",
    /// "x", "Y", the result is X and Y, and feed B is never requested.
    /// </summary>
    private async Task<List<NewsEntry>> FetchRssTopAsync((string Name, string Url)[] feeds, int count, FeedCategory category, string tag)
    {
        var result = new List<NewsEntry>();
        foreach (var (sourceName, url) in feeds)
        {
            try
            {
                string xml = await _http.GetStringAsync(url);
                // Responses that are blank or contain "CAPTCHA" are not cached, but they still go
                // on to parsing below.
                if (!string.IsNullOrWhiteSpace(xml) && !xml.Contains("CAPTCHA", StringComparison.OrdinalIgnoreCase))
                {
                    _newsFeedCache[url] = new NewsFeedCacheItem
                    {
                        Xml = xml,
                        ExpiresUtc = DateTime.UtcNow + _newsFeedCacheTtl
                    };
                }

                // Past 32 entries, the first 16 keys in the dictionary's enumeration order are
                // removed, which does not follow age or expiry.
                if (_newsFeedCache.Count > 32)
                {
                    foreach (var stale in _newsFeedCache.Keys.Take(16).ToList())
                        _newsFeedCache.TryRemove(stale, out _);
                }

                var doc = XDocument.Parse(xml);
                // Prefers the channel's own title; titles longer than 28 characters fall back to
                // the configured source name.
                var feedTitle = doc.Root?.Element("channel")?.Element("title")?.Value ?? sourceName;
                feedTitle = feedTitle.Trim();
                if (feedTitle.Length > 28) feedTitle = sourceName;

                // Three extra items are read so that duplicates and blank titles can be skipped
                // while still filling the quota from one feed.
                var items = doc.Descendants("item").Take(count + 3);
                foreach (var item in items)
                {
                    var title = CleanHtml(item.Element("title")?.Value ?? "").Trim();
                    var summary = CleanHtml(item.Element("description")?.Value ?? "").Trim();
                    var link = (item.Element("link")?.Value ?? "").Trim();
                    
                    if (!string.IsNullOrWhiteSpace(title))
                    {
                        // A summary equal to the title is dropped; a longer one is cut to 217
                        // characters plus "...", 220 in all.
                        if (summary.Equals(title, StringComparison.OrdinalIgnoreCase))
                            summary = "";
                        else if (summary.Length > 220)
                            summary = summary.Substring(0, 217).TrimEnd() + "...";
                        
                        // Дедупликация заголовков
                        if (!result.Any(r => r.Title.Equals(title, StringComparison.OrdinalIgnoreCase)))
                            result.Add(new NewsEntry(category, tag, feedTitle, title, summary, link));
                        
                        if (result.Count >= count)
                            return result;
                    }
                }
            }
            catch 
            {
            }
        }
        return result;
    }

    /// <summary>
    /// Strips tags with a lazy match, decodes HTML entities, and collapses whitespace runs to
    /// single spaces. Example: "&lt;p&gt;A&amp;amp;B&lt;/p&gt;\n" gives "A&amp;B". Entities decoded
    /// after stripping, such as "&amp;lt;b&amp;gt;", stay in the result as literal text.
    /// </summary>
    private static string CleanHtml(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var noTags = Regex.Replace(raw, "<.*?>", " ");
        var decoded = WebUtility.HtmlDecode(noTags);
        return Regex.Replace(decoded, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Rebuilds the whole list from _items; each call discards the previous rows together with
    /// their handlers and tooltips.
    /// </summary>
    private void RenderNewsList()
    {
        _newsListGrid.Children.Clear();
        // Rows follow the item count so each row stretches to fill the height; Max keeps at least
        // one row when the list is empty.
        _newsListGrid.Rows = Math.Max(1, _items.Count);

        for (int i = 0; i < _items.Count; i++)
        {
            var entry = _items[i];
            var isLastRow = i == _items.Count - 1;

            var categoryColor = entry.Category switch
            {
                FeedCategory.Local => Color.FromRgb(110, 231, 183),
                FeedCategory.National => Color.FromRgb(147, 197, 253),
                FeedCategory.Tech => Color.FromRgb(192, 132, 252),
                _ => Color.FromRgb(253, 186, 116)
            };

            // Tooltip content: the source with a category-coloured dot, a localized label, the
            // full title, and the summary if there is one, capped at 340 pixels wide.
            var tooltipStack = new StackPanel { MaxWidth = 340 };
            var tooltipHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            var tooltipSource = new TextBlock
            {
                Text = "● " + entry.SourceName,
                Foreground = new SolidColorBrush(categoryColor),
                FontSize = 10.5,
                FontWeight = FontWeights.Bold
            };
            DockPanel.SetDock(tooltipSource, Dock.Left);
            var tooltipCategory = new TextBlock
            {
                Text = LocalizationService.T("ФИД"),
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                FontSize = 9.5,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            tooltipHeader.Children.Add(tooltipSource);
            tooltipHeader.Children.Add(tooltipCategory);
            tooltipStack.Children.Add(tooltipHeader);
            tooltipStack.Children.Add(new TextBlock
            {
                Text = entry.Title,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            if (!string.IsNullOrWhiteSpace(entry.Summary))
            {
                tooltipStack.Children.Add(new TextBlock
                {
                    Text = entry.Summary,
                    Foreground = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                    FontSize = 10.5,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0)
                });
            }

            // The tooltip is placed 12 pixels below the whole grid rather than the row, with a
            // border tinted by the category colour.
            var styledToolTip = new ToolTip
            {
                Content = tooltipStack,
                Background = new SolidColorBrush(Color.FromRgb(11, 14, 22)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(102, categoryColor.R, categoryColor.G, categoryColor.B)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(11, 8, 11, 8),
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                PlacementTarget = _newsListGrid,
                HorizontalOffset = 0,
                VerticalOffset = 12,
                HasDropShadow = true
            };
            // Once the tooltip's own window exists, its handle goes to
            // IdleDetector.MakeTooltipNoShadow; the handle check skips the call while no window
            // handle is available.
            styledToolTip.Opened += (_, _) =>
            {
                if (System.Windows.PresentationSource.FromVisual(styledToolTip) is System.Windows.Interop.HwndSource hwndSource
                    && hwndSource.Handle != IntPtr.Zero)
                    IdleDetector.MakeTooltipNoShadow(hwndSource.Handle);
            };

            // The last row gets no bottom divider.
            var rowBorder = new Border
            {
                Background = System.Windows.Media.Brushes.Transparent,
                BorderBrush = isLastRow ? System.Windows.Media.Brushes.Transparent : new SolidColorBrush(Color.FromArgb(22, 226, 232, 240)),
                BorderThickness = new Thickness(0, 0, 0, isLastRow ? 0 : 1),
                Padding = new Thickness(4, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Stretch,
                Cursor = Cursors.Hand,
                ToolTip = styledToolTip
            };
            // A click counts only if the button goes down and up on this row without leaving it.
            // Leaving resets the flag, and a press during the overlay's just-expanded guard is
            // never recorded.
            var rowPressed = false;
            rowBorder.MouseEnter += (_, _) => rowBorder.Background = ThemeBrushes.HoverTint;
            rowBorder.MouseLeave += (_, _) =>
            {
                rowPressed = false;
                rowBorder.Background = System.Windows.Media.Brushes.Transparent;
            };
            rowBorder.MouseLeftButtonDown += (_, _) =>
            {
                if (!_overlay.IsJustExpandedGuardActive) rowPressed = true;
            };

            var rowPanel = new DockPanel { VerticalAlignment = VerticalAlignment.Center };
            var tagBlock = new TextBlock
            {
                Text = entry.Tag,
                Foreground = new SolidColorBrush(categoryColor),
                FontSize = 9.5,
                FontWeight = FontWeights.Bold,
                Width = 34,
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(tagBlock, Dock.Left);

            var titleBlock = new TextBlock
            {
                Text = entry.Title,
                Foreground = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };

            rowPanel.Children.Add(tagBlock);
            rowPanel.Children.Add(titleBlock);
            rowBorder.Child = rowPanel;
            
            // Opens the link through the shell only for absolute http or https URLs. Other schemes
            // and malformed links are ignored, although the event is still marked handled.
            rowBorder.MouseLeftButtonUp += (_, e) =>
            {
                if (rowPressed && !_overlay.IsJustExpandedGuardActive)
                {
                    e.Handled = true;
                    if (!string.IsNullOrWhiteSpace(entry.Url)
                        && Uri.TryCreate(entry.Url, UriKind.Absolute, out var linkUri)
                        && (linkUri.Scheme == Uri.UriSchemeHttp || linkUri.Scheme == Uri.UriSchemeHttps))
                        Process.Start(new ProcessStartInfo(linkUri.AbsoluteUri) { UseShellExecute = true });
                }
                rowPressed = false;
            };

            _newsListGrid.Children.Add(rowBorder);
        }
    }

    /// <summary>
    /// Joins all headlines as "[TAG] Source: Title" with a separator, adding one more at the end so
    /// the loop shows a gap before the text repeats.
    /// </summary>
    private void UpdateMarqueeText()
    {
        if (_items.Count == 0) return;
        var itemsText = _items.Select(i => $"[{i.Tag}] {i.SourceName}: {i.Title}");
        _compactText.Text = string.Join("    +++    ", itemsText) + "    +++    ";
        StartMarqueeAnimation();
    }

    /// <summary>
    /// Scrolls the compact text from the right edge until it has fully left on the left, forever.
    /// Unless force is set, it does nothing when the text is unchanged and the width moved by less
    /// than 4 pixels. This keeps repeated SizeChanged or refresh calls from restarting the loop.
    /// </summary>
    private void StartMarqueeAnimation(bool force = false)
    {
        // Before layout ActualWidth is 0, so the canvas's declared 212-pixel width is used
        // instead.
        var containerWidth = _marqueeCanvas.ActualWidth > 0 ? _marqueeCanvas.ActualWidth : 212;
        var currentText = _compactText.Text ?? string.Empty;
        if (!force && currentText == _lastNewsMarqueeText && Math.Abs(containerWidth - _lastNewsMarqueeWidth) < 4.0)
            return;
        _lastNewsMarqueeText = currentText;
        _lastNewsMarqueeWidth = containerWidth;

        // Measuring with an unbounded size gives the full single-line width of the text.
        _compactText.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        var textWidth = _compactText.DesiredSize.Width;
        
        // Any running animation is cleared first, so a zero-width text stays still.
        _marqueeTransform.BeginAnimation(TranslateTransform.XProperty, null);
        if (textWidth <= 0) return;

        var travelDistance = containerWidth + textWidth;
        // Speed is 26 pixels per second, with at least 10 seconds per pass. Example: a 212-pixel
        // canvas and 1000-pixel text travel 1212 pixels in about 46.6 s. A 30-pixel text would
        // take about 9.3 s and is raised to 10 s.
        var duration = Math.Max(10.0, travelDistance / 26.0);
        var anim = new DoubleAnimation
        {
            From = containerWidth,
            To = -textWidth,
            Duration = TimeSpan.FromSeconds(duration),
            RepeatBehavior = RepeatBehavior.Forever
        };
        _marqueeTransform.BeginAnimation(TranslateTransform.XProperty, anim);
    }

    /// <summary>
    /// Starts the timer and fetches at once if nothing is loaded. Otherwise it forces the marquee
    /// to restart, since OnDeactivate stopped it.
    /// </summary>
    public void OnActivate()
    {
        _fetchTimer.Start();
        if (_items.Count == 0)
            _ = RefreshNewsAsync();
        else
            StartMarqueeAnimation(force: true);
    }

    /// <summary>
    /// Closes the city panel, releases the expanded hold and stops the marquee. Setting the width
    /// to -1 makes the next StartMarqueeAnimation run even for the same text.
    /// </summary>
    public void OnDeactivate()
    {
        _closeCitySettingsAction?.Invoke();
        _overlay.SetKeepExpanded(false);
        _lastNewsMarqueeWidth = -1;
        _marqueeTransform.BeginAnimation(TranslateTransform.XProperty, null);
    }

    /// <summary>
    /// Drops the cached location so ResolveGeoAsync performs a fresh lookup, then refreshes.
    /// </summary>
    public async Task ForceRefreshByGeoAsync()
    {
        _cachedGeo = null;
        _geoFetchedAtUtc = DateTime.MinValue;
        await RefreshNewsAsync();
    }

    /// <summary>
    /// Builds the city settings panel as a static, self-contained Border: a text box with save and
    /// geolocate buttons, up to four city hint chips, and a status line. It writes
    /// ConfigService.Current.NewsCity directly, and an empty value means automatic detection.
    /// onSaved runs after a save or a successful geolocation, and onClosed after every close.
    /// </summary>
    public static UIElement BuildCitySettingsPanel(Action? onSaved = null, Action? onClosed = null)
    {
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(20, 25, 35)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(68, 147, 197, 253)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10)
        };

        var root = new StackPanel();
        root.Children.Add(new TextBlock
        {
            Text = LocalizationService.T("ЛОКАЛИЗАЦИЯ ЛЕНТ"),
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
            Foreground = System.Windows.Media.Brushes.White,
            Margin = new Thickness(0, 0, 0, 6)
        });

        var grid = new Grid
        {
            Margin = new Thickness(0, 0, 0, 4)
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var cityBox = new TextBox
        {
            Text = ConfigService.Current.NewsCity ?? "",
            Padding = new Thickness(6, 4, 6, 4),
            Background = new SolidColorBrush(Color.FromRgb(13, 16, 23)),
            Foreground = System.Windows.Media.Brushes.White,
            CaretBrush = System.Windows.Media.Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromArgb(56, 148, 163, 184)),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(cityBox, 0);

        var saveBtn = new Button
        {
            Content = LocalizationService.T("ОК"),
            Padding = new Thickness(9, 4, 9, 4),
            Margin = new Thickness(5, 0, 0, 0),
            Cursor = Cursors.Hand
        };
        Grid.SetColumn(saveBtn, 1);

        var geoBtn = new Button
        {
            Content = "📍",
            ToolTip = LocalizationService.T("Определить по геолокации"),
            Padding = new Thickness(7, 4, 7, 4),
            Margin = new Thickness(4, 0, 0, 0),
            Cursor = Cursors.Hand
        };
        Grid.SetColumn(geoBtn, 2);

        grid.Children.Add(cityBox);
        grid.Children.Add(saveBtn);
        grid.Children.Add(geoBtn);
        root.Children.Add(grid);

        // Hints are clipped to one 26-pixel line, so only the chips that fit are visible.
        var chipsWrap = new WrapPanel
        {
            Margin = new Thickness(0, 2, 0, 2),
            MaxHeight = 26,
            ClipToBounds = true
        };
        var knownCities = new[] {
            "Москва", "Санкт-Петербург", "Новосибирск", "Екатеринбург", "Нижний Новгород", "Казань", "Самара",
            "Челябинск", "Омск", "Ростов-на-Дону", "Уфа", "Красноярск", "Воронеж", "Пермь", "Волгоград", "Крым",
            "Киев", "Минск", "Алматы", "Токио", "Осака", "Сеул", "Пекин", "Ереван", "Стамбул", "Тифлис",
            "Париж", "Берлин", "Нью-Йорк", "Лондон", "Бишкек", "Ташкент", "Хабаровск", "Владивосток", "Нижний Тагил",
            // Украина / Казахстан / Беларусь
            "Одесса", "Львов", "Харьков", "Днепр", "Запорожье", "Симферополь", "Севастополь", "Гомель",
            "Шымкент", "Караганда", "Астана", "Нур-Султан", "Могилев", "Витебск", "Гродно",
            // Европа глубже
            "Рим", "Милан", "Барселона", "Мадрид", "Варшава", "Краков"
        };
        // Shows at most four hints. With an empty query it shows the first four cities; otherwise
        // cities starting with the query come before cities that merely contain it. Example: "ка"
        // gives Казань and Караганда, then Екатеринбург and Осака.
        Action<string> renderCityHints = query =>
        {
            chipsWrap.Children.Clear();
            var q = (query ?? "").Trim();
            foreach (var c in string.IsNullOrEmpty(q) ? knownCities.Take(4) : knownCities.Where(c => c.StartsWith(q, StringComparison.OrdinalIgnoreCase)).Concat(knownCities.Where(c => !c.StartsWith(q, StringComparison.OrdinalIgnoreCase) && c.Contains(q, StringComparison.OrdinalIgnoreCase))).Take(4))
            {
                var cityVal = c;
                var chipBtn = new Button
                {
                    Content = cityVal,
                    FontSize = 10,
                    Padding = new Thickness(6, 2, 6, 2),
                    Margin = new Thickness(0, 0, 4, 2),
                    Background = new SolidColorBrush(Color.FromArgb(40, 147, 197, 253)),
                    Foreground = System.Windows.Media.Brushes.White,
                    BorderThickness = new Thickness(0),
                    Cursor = Cursors.Hand
                };
                chipBtn.Click += (_, _) =>
                {
                    cityBox.Text = cityVal;
                    // Puts the caret at the end of the picked city; the chip only fills the box
                    // and does not save.
                    cityBox.CaretIndex = cityVal.Length;
                };
                chipsWrap.Children.Add(chipBtn);
            }
        };
        // Hints are rebuilt on every keystroke, including when a chip sets the text.
        cityBox.TextChanged += (_, _) => renderCityHints(cityBox.Text);
        renderCityHints(cityBox.Text);
        root.Children.Add(chipsWrap);

        var statusLabel = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(ConfigService.Current.NewsCity)
                ? LocalizationService.T("ГОРОД ОПРЕДЕЛЯЕТСЯ АВТОМАТИЧЕСКИ")
                : string.Format(LocalizationService.T("ФИКСИРОВАННЫЙ ГОРОД: {0}"), ConfigService.Current.NewsCity),
            FontSize = 10.5,
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            Margin = new Thickness(0, 2, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        root.Children.Add(statusLabel);
        border.Child = root;

        // Освободить фокус и закрыть панель
        Action releaseFocusAndClose = () =>
        {
            // Clears focus and turns off the host window's keep-activate setting that the
            // mouse-down handler turned on, then hides the panel.
            Keyboard.ClearFocus();
            var win = Window.GetWindow(cityBox);
            if (win != null) IdleDetector.SetWindowKeepActivateWhenClicked(new System.Windows.Interop.WindowInteropHelper(win).Handle, false);
            border.Visibility = Visibility.Collapsed;
            onClosed?.Invoke();
        };

        // Сохранить город и закрыть
        Action commitCity = () =>
        {
            // Saving blank text clears the fixed city, which switches back to automatic detection.
            ConfigService.Current.NewsCity = (cityBox.Text ?? "").Trim();
            ConfigService.Save();
            statusLabel.Text = string.IsNullOrWhiteSpace(ConfigService.Current.NewsCity)
                ? LocalizationService.T("ГОРОД ОПРЕДЕЛЯЕТСЯ АВТОМАТИЧЕСКИ")
                : string.Format(LocalizationService.T("ГОРОД СОХРАНЁН: {0}"), ConfigService.Current.NewsCity);
            // The panel closes before onSaved starts the refresh.
            releaseFocusAndClose();
            onSaved?.Invoke();
        };

        // Before the click reaches the box, the host window is set to activate when clicked, and
        // focus is pushed to the box so it can receive typing.
        cityBox.PreviewMouseLeftButtonDown += (_, _) =>
        {
            var win = Window.GetWindow(cityBox);
            if (win != null) IdleDetector.SetWindowKeepActivateWhenClicked(new System.Windows.Interop.WindowInteropHelper(win).Handle, true);
            cityBox.Focus();
            Keyboard.Focus(cityBox);
        };

        // Клавиатура: Enter = сохранить и скрыть клавиатуру; Escape = закрыть панель
        cityBox.KeyDown += (_, ke) =>
        {
            if (ke.Key == Key.Enter)
            {
                ke.Handled = true;
                commitCity();
            }
            else if (ke.Key == Key.Escape)
            {
                ke.Handled = true;
                releaseFocusAndClose();
            }
        };

        // Leaving the box by any means turns the keep-activate setting off again.
        cityBox.LostKeyboardFocus += (_, _) =>
        {
            var win = Window.GetWindow(cityBox);
            if (win != null) IdleDetector.SetWindowKeepActivateWhenClicked(new System.Windows.Interop.WindowInteropHelper(win).Handle, false);
        };

        saveBtn.Click += (_, _) => commitCity();

        // Runs its own IP lookup with a 4-second timeout, with the button disabled while the
        // request runs. On success it clears the fixed city, saves, shows the found city in the
        // box without saving it as fixed, closes, and calls onSaved. On any failure the panel
        // stays open with an error status.
        geoBtn.Click += async (_, _) =>
        {
            geoBtn.IsEnabled = false;
            statusLabel.Text = LocalizationService.T("news_geo_detecting");
            try
            {
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(4));
                var http = HttpCache.ApiClient();
                var body = await http.GetStringAsync("http://ip-api.com/json/?fields=status,countryCode,city", cts.Token);
                using var doc = System.Text.Json.JsonDocument.Parse(body);
                var json = doc.RootElement;
                var city = json.TryGetProperty("city", out var c) ? (c.GetString() ?? "").Trim() : "";
                ConfigService.Current.NewsCity = "";
                ConfigService.Save();
                cityBox.Text = city;
                statusLabel.Text = string.IsNullOrWhiteSpace(city)
                    ? LocalizationService.T("news_geo_autodetect")
                    : string.Format(LocalizationService.T("news_geo_detected"), city);
                releaseFocusAndClose();
                onSaved?.Invoke();
            }
            catch
            {
                statusLabel.Text = LocalizationService.T("news_geo_unavailable");
            }
            finally
            {
                geoBtn.IsEnabled = true;
            }
        };

        return border;
    }

    /// <summary>
    /// Closes the panel, releases the expanded hold, and stops the timer and marquee. It removes
    /// both static event handlers so the static events no longer reference this instance.
    /// </summary>
    public void Dispose()
    {
        _closeCitySettingsAction?.Invoke();
        _overlay.SetKeepExpanded(false);
        LocalizationService.LanguageChanged -= OnLanguageChanged;
        OverlayWindow.FullscreenStateChanged -= _fullscreenHandler;
        _fetchTimer.Stop();
        _marqueeTransform.BeginAnimation(TranslateTransform.XProperty, null);
    }
}
