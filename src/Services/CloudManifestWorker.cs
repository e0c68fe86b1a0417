/*
 * Polls two remote sources for announcements and configuration, merges the results into the
 * locally cached manifest, publishes it and raises toasts for announcements not yet shown. Each
 * check starts from the cache, queries the broadcast endpoint with the UI language and then reads
 * the Firestore document. The cache is rewritten only when at least one source answers usefully.
 * Broadcast announcements come first and win on duplicate Ids. After every check, whether it
 * succeeded or failed, a one-shot timer arms the next check ten minutes later, until Stop sets a
 * flag under a shared lock.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;

namespace BrinoRio.Services
{
    /// <summary>
    /// Shape of the broadcast endpoint's body. It is deserialized case-insensitively, so an
    /// "announcements" key fills this list.
    /// </summary>
    public class CloudflareBroadcastWrapper
    {
        public List<Announcement> Announcements { get; set; }
    }

    public class CloudManifestWorker
    {
        private readonly CloudManifestCache _cache;
        private readonly CloudManifestNotifier _notifier;
        private readonly CloudManifestManager _manager;

        /// <summary>
        /// One-shot timer that is replaced on each scheduling instead of repeating, so the next
        /// timed check is armed only after the current one finishes.
        /// </summary>
        private Timer _timer;
        // Guards _timer and _stopped, so a check that ends after Stop, or two checks that end
        // together, leave at most one timer armed.
        private readonly object _timerLock = new object();
        private bool _stopped;
        
        // Firestore manifest URL
        private const string MANIFEST_URL = "https://firestore.googleapis.com/v1/projects/YOUR_PROJECT_ID/databases/(default)/documents/config/manifest";
        // Cloudflare D1 Broadcast Endpoint
        private const string D1_BROADCAST_URL = "https://broadcast-backend.example/api/v1/broadcast";

        public CloudManifestWorker(CloudManifestManager manager, CloudManifestCache cache, CloudManifestNotifier notifier)
        {
            _manager = manager;
            _cache = cache;
            _notifier = notifier;
        }

        /// <summary>
        /// The first check runs off the caller's thread. Every check schedules the next one in its
        /// finally block, so polling continues after failures until Stop.
        /// </summary>
        public void Start()
        {
            // Clearing the flag under the lock lets Start resume polling after a Stop.
            lock (_timerLock) _stopped = false;
            Task.Run(() => PerformCheck(force: true));
        }

        public void Stop()
        {
            lock (_timerLock)
            {
                _stopped = true;
                // Disposing cancels a pending tick. A check that is already running still reaches
                // ScheduleNext, which sees _stopped and arms nothing.
                _timer?.Dispose();
            }
        }

        public async Task PerformCheck(bool force = false)
        {
            try
            {
                // 1. Initial Load: Get local cached configuration or fallback to an empty manifest
                var cachedManifest = _cache.LoadCachedManifest();
                // With no cache, the check starts from an empty version-1 manifest, so the later
                // steps always have an object to update.
                var newManifest = cachedManifest ?? new CloudManifest
                {
                    ManifestVersion = 1,
                    Content = new ManifestContent { Announcements = new List<Announcement>() }
                };

                using (var client = new HttpClient())
                {
                    // Eight seconds bounds each request. A timeout throws inside that source's own
                    // try block, so it counts only as that source failing.
                    client.Timeout = TimeSpan.FromSeconds(8);

                    bool d1Success = false;
                    List<Announcement> d1Announcements = new List<Announcement>();

                    bool fsSuccess = false;
                    List<Announcement> fsAnnouncements = new List<Announcement>();

                    // Language prefix for Cloudflare D1 filtering
                    string currentLang = "all";
                    // Two-letter ISO code of the UI culture, e.g. "pt" for pt-BR. It stays "all"
                    // if reading the culture throws.
                    try { currentLang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName?.ToLowerInvariant() ?? "all"; } catch { }

                    // 2. Fetch from Cloudflare D1 with language targeting
                    try
                    {
                        var d1Url = $"{D1_BROADCAST_URL}?lang={Uri.EscapeDataString(currentLang)}";
                        var d1Response = await client.GetAsync(d1Url);
                        if (d1Response.IsSuccessStatusCode)
                        {
                            string d1Json = await d1Response.Content.ReadAsStringAsync();
                            // A missing or null list does not count as success, so an empty JSON
                            // object leaves d1Success false. An empty list does count, and it can
                            // leave the merged announcement list empty.
                            var broadcastWrapper = JsonSerializer.Deserialize<CloudflareBroadcastWrapper>(d1Json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                            if (broadcastWrapper?.Announcements != null)
                            {
                                d1Announcements = broadcastWrapper.Announcements;
                                d1Success = true;
                            }
                        }
                    }
                    catch (Exception) { }

                    // 3. Fetch announcements, configuration and links from Firestore
                    try
                    {
                        var fsResponse = await client.GetAsync(MANIFEST_URL);
                        if (fsResponse.IsSuccessStatusCode)
                        {
                            string fsJson = await fsResponse.Content.ReadAsStringAsync();
                            // The Firestore response carries the real manifest as a JSON string
                            // inside a field. That string is read from
                            // Fields.JsonContent.StringValue and parsed a second time below.
                            var firestoreDoc = JsonSerializer.Deserialize<FirestoreDocumentWrapper>(fsJson);
                            string manifestJsonStr = firestoreDoc?.Fields?.JsonContent?.StringValue;

                            if (!string.IsNullOrEmpty(manifestJsonStr))
                            {
                                var manifestDoc = JsonSerializer.Deserialize<CloudManifest>(manifestJsonStr);
                                if (manifestDoc != null)
                                {
                                    // Filter announcements by target language
                                    if (manifestDoc.Content?.Announcements != null)
                                    {
                                        // Keeps items with no target, the target "all", or the
                                        // current language. With currentLang "pt", TargetLang "PT"
                                        // passes and "en" is dropped.
                                        fsAnnouncements = manifestDoc.Content.Announcements.Where(a => 
                                            string.IsNullOrEmpty(a.TargetLang) || 
                                            a.TargetLang == "all" || 
                                            a.TargetLang.Equals(currentLang, StringComparison.OrdinalIgnoreCase)
                                        ).ToList();
                                    }

                                    // Override configurations
                                    if (manifestDoc.Configuration != null)
                                    {
                                        // Configuration and links are replaced wholesale, and only
                                        // when the document provides them; otherwise the cached
                                        // values stay.
                                        newManifest.Configuration = manifestDoc.Configuration;
                                    }

                                    // Override links
                                    if (manifestDoc.Content?.Links != null)
                                    {
                                        if (newManifest.Content == null) newManifest.Content = new ManifestContent();
                                        newManifest.Content.Links = manifestDoc.Content.Links;
                                    }

                                    // A parsed document counts as success even when it has no
                                    // announcements, so Firestore alone can also empty the list.
                                    fsSuccess = true;
                                }
                            }
                        }
                    }
                    catch (Exception) { }

                    // When both sources fail, the cached manifest is not rewritten, but it is
                    // still published and checked for toasts below.
                    if (d1Success || fsSuccess)
                    {
                        // Broadcast items go first and Firestore items are added only for new Ids.
                        // For example, broadcast Ids [a, b] and Firestore Ids [b, c] give [a, b,
                        // c], with b taken from the broadcast copy.
                        var combined = new List<Announcement>();
                        
                        if (d1Announcements.Count > 0)
                        {
                            combined.AddRange(d1Announcements);
                        }
                        
                        if (fsAnnouncements.Count > 0)
                        {
                            foreach (var fsAnn in fsAnnouncements)
                            {
                                if (!combined.Any(a => a.Id == fsAnn.Id))
                                {
                                    combined.Add(fsAnn);
                                }
                            }
                        }

                        if (newManifest.Content == null) newManifest.Content = new ManifestContent();
                        newManifest.Content.Announcements = combined;

                        // Only announcements, configuration and links change; the rest of the
                        // cached manifest, such as ManifestVersion, is serialized back unchanged.
                        _cache.SaveCachedManifest(JsonSerializer.Serialize(newManifest));
                    }
                }

                if (newManifest != null)
                {
                    // Consumers receive the manifest before any toasts are raised, including when
                    // the manifest came only from the cache.
                    _manager.UpdateCurrentManifest(newManifest);

                    // Show local Windows Toast notifiers for newly published broadcast updates
                    var state = _cache.LoadState();
                    if (newManifest.Content?.Announcements != null)
                    {
                        foreach (var ann in newManifest.Content.Announcements)
                        {
                            // A toast is raised only when the announcement asks for one, is not
                            // already marked seen and has no "<Id>_toast" mark, so once that mark
                            // is saved the announcement is not toasted again.
                            if (ann.Display != null && ann.Display.Toast && !state.SeenAnnouncements.Contains(ann.Id) && !state.SeenNews.Contains(ann.Id + "_toast"))
                            {
                                _notifier.ShowToast(ann);
                                // Reloaded so that marks saved meanwhile, such as a seen
                                // announcement, are not overwritten by this copy.
                                state = _cache.LoadState();
                                state.SeenNews.Add(ann.Id + "_toast");
                                _cache.SaveState(state);
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                // Runs after both a completed check and a swallowed exception, so one failing
                // check does not stop polling.
                ScheduleNext(TimeSpan.FromMinutes(10));
            }
        }

        private void ScheduleNext(TimeSpan delay)
        {
            lock (_timerLock)
            {
                if (_stopped) return;
                _timer?.Dispose();
                // A due time of delay with an infinite period makes the timer fire once. The check
                // it starts creates the following timer.
                _timer = new Timer(async _ => await PerformCheck(), null, delay, Timeout.InfiniteTimeSpan);
            }
        }
    }
}
