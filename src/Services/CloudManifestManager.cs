/*
 * One process-wide instance keeps the latest manifest in memory and answers UI queries about it,
 * while a CloudManifestWorker built with this instance, the cache and a notifier does the
 * checking. UpdateCurrentManifest is the only setter of the in-memory manifest; until it is
 * called, queries return null or empty lists. Seen-announcement state is read from disk through
 * CloudManifestCache on each query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Net.Http;

namespace BrinoRio.Services
{
    public class CloudManifestManager
    {
        /// <summary>
        /// The static initializer builds the cache, and so creates its folder, the first time the
        /// type is used.
        /// </summary>
        private static readonly CloudManifestManager _instance = new CloudManifestManager();
        public static CloudManifestManager Instance => _instance;

        private readonly CloudManifestCache _cache;
        private readonly CloudManifestWorker _worker;
        private readonly CloudManifestNotifier _notifier;

        private CloudManifest? _currentManifest = null;

        private CloudManifestManager()
        {
            _cache = new CloudManifestCache();
            _notifier = new CloudManifestNotifier();
            _worker = new CloudManifestWorker(this, _cache, _notifier);
        }

        public void StartService()
        {
            _worker.Start();
        }

        public void StopService()
        {
            _worker.Stop();
        }

        public void UpdateCurrentManifest(CloudManifest manifest)
        {
            _currentManifest = manifest;
        }

        /// <summary>
        /// Returns whatever manifest is current once the forced check completes, which can still be
        /// null or the previous manifest if that check set nothing.
        /// </summary>
        public async System.Threading.Tasks.Task<CloudManifest?> ForceGetManifestAsync()
        {
            await _worker.PerformCheck(force: true);
            return _currentManifest;
        }

        public void MarkAnnouncementAsSeen(string id)
        {
            if (_currentManifest == null || _currentManifest.Content?.Announcements == null) return;

            var ann = _currentManifest.Content.Announcements.FirstOrDefault(a => a.Id == id);
            if (ann != null)
            {
                // Only "info" and "success" announcements are stored as seen; others, "critical"
                // among them, stay active, though the analytics event below is still sent for
                // them.
                if (ann.Type == "info" || ann.Type == "success")
                {
                    var state = _cache.LoadState();
                    // The Contains check keeps an id from being stored twice.
                    if (!state.SeenAnnouncements.Contains(id))
                    {
                        state.SeenAnnouncements.Add(id);
                        _cache.SaveState(state);
                    }
                }
            }
            // Not awaited; the event is sent for any id passed in, even one not found in the
            // manifest.
            Core.Analytics.GlobalAnalytics.SendEventAsync("announcement_seen", new { id });
        }

        public void TrackBannerClicked(string id)
        {
            Core.Analytics.GlobalAnalytics.SendEventAsync("banner_clicked", new { id });
        }

        public List<Announcement> GetActiveBanners()
        {
            if (_currentManifest == null || _currentManifest.Content?.Announcements == null)
                return new List<Announcement>();

            var state = _cache.LoadState();
            // Keeps announcements with no display block or with Banner true, then drops those
            // already seen unless their Type is "critical"; for example, an "info" item whose id
            // was marked seen is left out, while a "critical" one always stays.
            return _currentManifest.Content.Announcements
                .Where(a => a.Display == null || a.Display.Banner)
                .Where(a => a.Type == "critical" || !state.SeenAnnouncements.Contains(a.Id))
                .ToList();
        }

        public CloudManifest? GetCurrentManifest()
        {
            return _currentManifest;
        }
    }
}
