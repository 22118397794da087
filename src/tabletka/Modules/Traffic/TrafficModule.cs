/*
 * Shows a driving route and city traffic summary inside an overlay island: a one-line compact view
 * and an expanded view with origin and destination boxes. Each update trims and saves both
 * addresses, geocodes them in parallel with a traffic-score request, then asks a routing server
 * for distance and time. If no route comes back it shows the city score alone, and otherwise a
 * no-data message. Updates run on construction, on the refresh and swap buttons, on each timer
 * tick, and on activation when saved config differs from the boxes. The timer follows activation,
 * deactivation and fullscreen changes, and Dispose detaches the static fullscreen event.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using App.Services;
using tabletka.Core;
using tabletka.Models;
using tabletka.Services;

namespace tabletka.Modules.Traffic
{
    public class TrafficModule : IIslandModule, IDisposable
    {
        private readonly OverlayWindow _overlay;
        private readonly HttpClient _http;
        /// <summary>
        /// Ticks every ten minutes to rerun UpdateTrafficAsync. It runs between OnActivate and
        /// OnDeactivate, and fullscreen changes also stop it and may restart it.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer;
        /// <summary>
        /// Kept in a field so Dispose can remove the same delegate instance from the static
        /// FullscreenStateChanged event; a fresh lambda there would not match, and the static event
        /// would keep this module alive.
        /// </summary>
        private readonly Action<bool> _fullscreenHandler;

        private readonly TextBlock _compactText;
        private readonly TextBlock _summaryText;
        private readonly TextBlock _detailsText;
        private readonly TextBox    _fromBox;
        private readonly TextBox    _toBox;

        public string Name => LocalizationService.T("traffic");
        public UIElement CompactView { get; }
        public UIElement ExpandedView { get; }

        public TrafficModule(OverlayWindow overlay)
        {
            _overlay = overlay;
            _http = SystemHelpers.SharedHttpClient();
            // The client is shared, so the User-Agent is added only when none is set yet; this
            // keeps repeated module construction from stacking duplicate values on the same
            // headers.
            if (_http.DefaultRequestHeaders.UserAgent.Count == 0)
            {
                _http.DefaultRequestHeaders.UserAgent.ParseAdd("Tabletka/1.0");
            }

            _compactText = new TextBlock
            {
                Text = LocalizationService.T("loading"),
                Foreground = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The compact view is the bare text block, so every branch of UpdateTrafficAsync
            // writes the one-line result straight into it.
            CompactView = _compactText;

            var panel = new Grid();
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Row 0 holds the button bar, row 1 the origin box, and row 2 (star-sized) the
            // destination box.
            panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var topRow = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };

            var openMapsBtn = new Button
            {
                Content        = LocalizationService.T("open_maps"),
                ToolTip        = LocalizationService.T("open_maps_tooltip"),
                Background     = new SolidColorBrush(Color.FromArgb(28, 226, 232, 240)),
                Foreground     = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                Padding        = new Thickness(8, 3, 8, 3),
                FontSize       = 10.5,
                FontWeight     = FontWeights.SemiBold,
                Cursor         = Cursors.Hand
            };
            openMapsBtn.Click += (_, _) => OpenInYandexMaps();
            // A DockPanel places right-docked children from the right edge in add order, so the
            // maps button ends up rightmost, then refresh, then swap.
            DockPanel.SetDock(openMapsBtn, Dock.Right);

            var refreshBtn = new Button
            {
                Content        = "↻",
                ToolTip        = LocalizationService.T("refresh"),
                Background     = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                Foreground     = new SolidColorBrush(Color.FromRgb(9, 10, 14)),
                Padding        = new Thickness(8, 3, 8, 3),
                Margin         = new Thickness(0, 0, 5, 0),
                FontSize       = 11,
                FontWeight     = FontWeights.Bold,
                Cursor         = Cursors.Hand
            };
            // The async handler relies on UpdateTrafficAsync catching its own errors after the
            // empty-address check, so no exception escapes into the dispatcher here.
            refreshBtn.Click += async (_, _) => await UpdateTrafficAsync();
            DockPanel.SetDock(refreshBtn, Dock.Right);

            var stackInfo = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            _summaryText = new TextBlock
            {
                Text = LocalizationService.T("fetching_traffic"),
                Foreground = Brushes.White,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            _detailsText = new TextBlock
            {
                Text = LocalizationService.T("enter_addresses_details"),
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                FontSize = 10,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            stackInfo.Children.Add(_summaryText);
            stackInfo.Children.Add(_detailsText);

            // The ⇄ button swaps origin and destination and fetches the reversed route.
            var reverseBtn = CreateReverseRouteButton(() =>
            {
                (_fromBox.Text, _toBox.Text) = (_toBox.Text, _fromBox.Text);
                // The discarded task runs on the swapped texts, and UpdateTrafficAsync also saves
                // them as the new origin and destination. The lambda reads _fromBox and _toBox,
                // which are assigned further down, but it runs only on a click after construction.
                _ = UpdateTrafficAsync();
            });
            DockPanel.SetDock(reverseBtn, Dock.Right);

            topRow.Children.Add(openMapsBtn);
            topRow.Children.Add(refreshBtn);
            topRow.Children.Add(reverseBtn);
            // Added last and left undocked, stackInfo fills whatever width the three right-docked
            // buttons leave, because DockPanel fills with its last child by default.
            topRow.Children.Add(stackInfo);
            Grid.SetRow(topRow, 0);

            _fromBox = new TextBox
            {
                Text = ConfigService.Current.TrafficOrigin,
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromArgb(40, 226, 232, 240)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 3, 8, 3),
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 5)
            };
            // The overlay takes keyboard input only while one of the address boxes has focus;
            // leaving a box turns it off again.
            _fromBox.GotKeyboardFocus += (_, _) => _overlay.EnableKeyboardInput(true);
            _fromBox.LostKeyboardFocus += (_, _) => _overlay.EnableKeyboardInput(false);
            Grid.SetRow(_fromBox, 1);

            _toBox = new TextBox
            {
                Text = ConfigService.Current.TrafficDestination,
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromArgb(40, 226, 232, 240)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 3, 8, 3),
                FontSize = 11
            };
            _toBox.GotKeyboardFocus += (_, _) => _overlay.EnableKeyboardInput(true);
            _toBox.LostKeyboardFocus += (_, _) => _overlay.EnableKeyboardInput(false);
            Grid.SetRow(_toBox, 2);

            panel.Children.Add(topRow);
            panel.Children.Add(_fromBox);
            panel.Children.Add(_toBox);

            ExpandedView = panel;

            _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
            _refreshTimer.Tick += async (_, _) => await UpdateTrafficAsync();

            _fullscreenHandler = hidden => OnFullscreenStateChanged(hidden);
            // Subscribes to a static event, so the module stays referenced until Dispose removes
            // this handler.
            OverlayWindow.FullscreenStateChanged += _fullscreenHandler;

            // Runs the first update right away; the timer itself does not start until OnActivate.
            _ = UpdateTrafficAsync();
        }

        // ── Core update logic ──────────────────────────────────────────────────

        private async Task UpdateTrafficAsync()
        {
            // Both addresses are trimmed first. If either is empty, the method returns before
            // saving config or touching any text, so the views keep their previous content.
            string fromText = _fromBox.Text.Trim();
            string toText   = _toBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(fromText) || string.IsNullOrWhiteSpace(toText)) return;

            // The trimmed addresses are saved before any network call, so the input persists even
            // when every lookup fails.
            ConfigService.Current.TrafficOrigin      = fromText;
            ConfigService.Current.TrafficDestination = toText;
            ConfigService.Save();

            try
            {
                _summaryText.Text = LocalizationService.T("updating_route");

                // Параллельно геокодируем оба адреса и получаем скор пробок
                var fromGeoTask = GeocodeOpenDataAsync(fromText);
                var toGeoTask   = GeocodeOpenDataAsync(toText);
                // The traffic score is keyed only on the origin text; the destination has no
                // effect on which region is queried.
                var yandexScoreTask = FetchYandexTrafficScoreAsync(fromText);

                // All three helpers catch their own exceptions and return null, so WhenAll waits
                // for the slowest one and the Result reads below do not block.
                await Task.WhenAll(fromGeoTask, toGeoTask, yandexScoreTask);

                var fromCoord  = fromGeoTask.Result;
                var toCoord    = toGeoTask.Result;
                var yandexInfo = yandexScoreTask.Result;

                // The level picks the emoji: for example, score 5 gives the yellow one and the
                // badge is built from the localized score_badge format.
                string scoreBadge = yandexInfo.HasValue
                    ? string.Format(LocalizationService.T("score_badge"), GetTrafficEmoji(yandexInfo.Value.level), yandexInfo.Value.level)
                    : LocalizationService.T("score_unknown");

                if (fromCoord.HasValue && toCoord.HasValue)
                {
                    // Есть маршрут (координаты обоих адресов) — пробуем OSRM
                    var route = await QueryOsrmRouteAsync(fromCoord.Value.lat, fromCoord.Value.lon, toCoord.Value.lat, toCoord.Value.lon);
                    if (route.HasValue)
                    {
                        // Minutes are rounded and held at one or more: 12.6 becomes 13, and 0.4
                        // rounds to 0 and is lifted to 1. Math.Round rounds halves to even by
                        // default, so 2.5 becomes 2.
                        int minutes = Math.Max(1, (int)Math.Round(route.Value.durationMinutes));
                        double dist = route.Value.distanceKm;

                        _compactText.Text = string.Format(LocalizationService.T("compact_traffic_full"), scoreBadge, minutes, dist);
                        _summaryText.Text = string.Format(LocalizationService.T("route_summary_full"), scoreBadge, minutes, dist);
                        _detailsText.Text = yandexInfo.HasValue && !string.IsNullOrWhiteSpace(yandexInfo.Value.description)
                            ? string.Format(LocalizationService.T("estimated_time_advice"), yandexInfo.Value.description)
                            : LocalizationService.T("social_data_advice");
                        // Returning here skips the score-only fallback below.
                        return;
                    }
                }

                // Нет маршрута (или unknown adress) — выводим исключительно официальный скоринг с Яндекса
                if (yandexInfo.HasValue)
                {
                    // Reached when either address failed to geocode or routing returned null, as
                    // long as a traffic score exists.
                    _compactText.Text = scoreBadge + " " + yandexInfo.Value.description;
                    _summaryText.Text = string.Format(LocalizationService.T("city_traffic_instead_route"), yandexInfo.Value.level);
                    _detailsText.Text = yandexInfo.Value.description;
                    return;
                }

                // Reached when no route could be built and the score request also returned null.
                _compactText.Text = LocalizationService.T("no_route_data");
                _summaryText.Text = LocalizationService.T("no_route_not_found");
                _detailsText.Text = LocalizationService.T("no_route_hint");
            }
            catch
            {
                // The helpers swallow their own errors, so this catch mainly handles failures in
                // this method itself, such as a FormatException from a localized format string
                // whose placeholders do not match.
                _compactText.Text = LocalizationService.T("network_route_error");
                _summaryText.Text = LocalizationService.T("route_fetch_failed");
                _detailsText.Text = LocalizationService.T("route_fetch_hint");
            }
        }

        private static string GetTrafficEmoji(int level)
        {
            // Scores up to 3 are green, 4 to 6 yellow, and 7 or more red; zero or negative values
            // also count as green.
            if (level <= 3) return "🟢";
            if (level <= 6) return "🟡";
            return "🔴"; // Для баллов 7 и выше - глубокие пробки
        }

        // ── Geocoding via Photon / OpenStreetMap Nominatim ────────────────────

        private async Task<(double lat, double lon)?> GeocodeOpenDataAsync(string query)
        {
            // 1) Пробуем Photon (Komoot)
            try
            {
                // Photon is tried first. Any exception, including a missing property from
                // GetProperty, or an empty feature list falls through to Nominatim.
                string photonUrl = "https://photon.komoot.de/api/?q=" + Uri.EscapeDataString(query);
                string photonJson = await _http.GetStringAsync(photonUrl);
                using var pDoc = JsonDocument.Parse(photonJson);
                var pRoot = pDoc.RootElement;
                if (pRoot.GetProperty("features").GetArrayLength() > 0)
                {
                    var feature = pRoot.GetProperty("features")[0];
                    var coords  = feature.GetProperty("geometry").GetProperty("coordinates");
                    double lon  = coords[0].GetDouble(); // Для geojson координаты идут [lon, lat]
                    double lat  = coords[1].GetDouble();
                    return (lat, lon);
                }
            }
            catch { }

            // 2) Пробуем Nominatim (резервный вариант)
            try
            {
                // Nominatim returns a bare JSON array with lat and lon as strings, so they are
                // parsed with the invariant culture; "55.75" then parses the same under cultures
                // that use a decimal comma.
                string nomUrl = "https://nominatim.openstreetmap.org/search?format=json&q=" + Uri.EscapeDataString(query);
                string nomJson = await _http.GetStringAsync(nomUrl);
                using var nDoc = JsonDocument.Parse(nomJson);
                var nRoot = nDoc.RootElement;
                if (nRoot.GetArrayLength() > 0)
                {
                    var first = nRoot[0];
                    if (double.TryParse(first.GetProperty("lat").GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) &&
                        double.TryParse(first.GetProperty("lon").GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double lon))
                    {
                        return (lat, lon);
                    }
                }
            }
            catch { }

            // Null when neither service yields a point; UpdateTrafficAsync then skips routing.
            return null;
        }

        // ── Traffic time via OSRM public demo server ──────────────────────────

        private async Task<(double distanceKm, double durationMinutes)?> QueryOsrmRouteAsync(double lat1, double lon1, double lat2, double lon2)
        {
            // Invariant formatting keeps the decimal point: under a decimal-comma culture 37.6
            // would print as "37,6" and break the comma-separated coordinate pair.
            try
            {
                // OSRM требует формат lon,lat
                string url = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "https://router.project-osrm.org/route/v1/driving/{0},{1};{2},{3}?overview=false",
                    lon1, lat1, lon2, lat2);

                string json = await _http.GetStringAsync(url);
                using var doc = JsonDocument.Parse(json);
                var routes = doc.RootElement.GetProperty("routes");
                // An empty route list gives null, and a response without "routes" throws and is
                // caught below, which also gives null.
                if (routes.GetArrayLength() == 0) return null;

                var first    = routes[0];
                double distM = first.GetProperty("distance").GetDouble(); // метры
                double durS  = first.GetProperty("duration").GetDouble(); // секунды

                // The response gives meters and seconds, so 15400 m and 1230 s become 15.4 km and
                // 20.5 minutes.
                return (distM / 1000.0, durS / 60.0);
            }
            catch
            {
                return null;
            }
        }

        // ── Яндекс Карты traffic score ─────────────────────────────────────────

        private async Task<(int level, string description)?> FetchYandexTrafficScoreAsync(string originText)
        {
            try
            {
                // Яндекс XML API требует числовой regionId (213 = Москва, 2 = Санкт-Петербург)
                // Преобразуем переданный город в корректный регионный код
                int regionId = originText.Contains("Моск", StringComparison.OrdinalIgnoreCase) ? 213 : 2;
                // The region is chosen only by a case-insensitive substring match on the origin
                // text; any origin without that substring gets region 2.
                string url = $"https://export.yandex.ru/bar/!/traffic/level.xml?regionId={regionId}";
                string xml = await _http.GetStringAsync(url);
                var doc = System.Xml.Linq.XDocument.Parse(xml);
                var levelEl = doc.Root?.Element("level");
                if (levelEl == null) return null;

                // The score and description are read either from a nested value element or
                // directly from level when value is absent.
                var valueEl   = levelEl.Element("value") ?? levelEl;
                string? lvlStr = valueEl.Element("score")?.Value;
                string  desc   = valueEl.Element("description")?.Value ?? "";
                // A missing or non-numeric score gives null even if a description exists; a
                // missing description becomes an empty string.
                if (int.TryParse(lvlStr, out int lvl)) return (lvl, desc);
            }
            catch { }
            return null;
        }

        // ── "Открыть в Яндекс.Картах" button ──────────────────────────────────

        private void OpenInYandexMaps()
        {
            // Uses the current box text rather than the saved config, so unsaved edits are opened
            // as they stand.
            string fromEnc = Uri.EscapeDataString(_fromBox.Text.Trim());
            string toEnc   = Uri.EscapeDataString(_toBox.Text.Trim());
            // rtext joins origin and destination with "~", and rtt=auto asks for a car route.
            string url = $"https://yandex.ru/maps/?rtext={fromEnc}~{toEnc}&rtt=auto";
            // UseShellExecute must be true for a URL to open in the default browser; on .NET Core
            // it defaults to false.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        // ── IIslandModule ──────────────────────────────────────────────────────

        public void OnActivate()
        {
            // The boxes are then resynced from config, which may have changed elsewhere while the
            // module was inactive; a fetch runs only if either box actually changed.
            _refreshTimer.Start();
            bool configChanged = false;
            if (_fromBox.Text != ConfigService.Current.TrafficOrigin)
            {
                _fromBox.Text = ConfigService.Current.TrafficOrigin;
                configChanged = true;
            }
            if (_toBox.Text != ConfigService.Current.TrafficDestination)
            {
                _toBox.Text = ConfigService.Current.TrafficDestination;
                configChanged = true;
            }
            if (configChanged)
            {
                _ = UpdateTrafficAsync();
            }
        }

        /// <summary>
        /// Only stops the timer; a fetch already in flight still finishes and writes its result.
        /// </summary>
        public void OnDeactivate() => _refreshTimer.Stop();

        public void Dispose()
        {
            _refreshTimer.Stop();
            // Removes the same delegate that the constructor added, so the static event no longer
            // holds this module.
            OverlayWindow.FullscreenStateChanged -= _fullscreenHandler;
        }

        private Button CreateReverseRouteButton(Action onSwapAndRefresh)
        {
            // Маленькая кнопка для мгновенного переключения с А на Б
            var btn = new Button
            {
                Content    = "⇄",
                ToolTip    = LocalizationService.T("swap_route"),
                Background = new SolidColorBrush(Color.FromArgb(38, 56, 189, 248)),
                Foreground = new SolidColorBrush(Color.FromRgb(125, 211, 252)),
                BorderThickness = new Thickness(0),
                Padding    = new Thickness(7, 2, 7, 2),
                Margin     = new Thickness(6, 0, 0, 0),
                FontSize   = 12,
                FontWeight = FontWeights.Bold,
                Cursor     = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center
            };
            btn.Click += (_, e) =>
            {
                // Marking the routed Click event handled stops it from bubbling to parent
                // elements.
                e.Handled = true; // Предотвращаем всплытие клика до родителя
                onSwapAndRefresh?.Invoke();
            };
            return btn;
        }

        private void OnFullscreenStateChanged(bool hidden)
        {
            if (hidden)
            {
                _refreshTimer.Stop();
                return;
            }

            // When fullscreen ends, the timer restarts only if one of the views is visible, so a
            // hidden module does not begin polling.
            if (CompactView?.Visibility == Visibility.Visible || ExpandedView?.Visibility == Visibility.Visible)
                _refreshTimer.Start();
        }
    }
}
