/*
 * Persists manifest data across runs as whole-file JSON: the seen-announcement state, the raw
 * manifest text and fetch metadata. Loads fall back to a new state or to null when a file is
 * missing or unreadable, and saves replace the whole file.
 */
using System;
using System.IO;
using System.Text.Json;
using BrinoRio.Core.Diagnostics;

namespace BrinoRio.Services
{
    /// <summary>
    /// Three JSON files under LocalApplicationData\BrinoRio. Every read and write swallows
    /// errors, so callers never see I/O failures.
    /// </summary>
    public class CloudManifestCache
    {
        private readonly string _stateFilePath;
        private readonly string _cacheFilePath;
        private readonly string _metadataFilePath;

        public CloudManifestCache()
        {
            string basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrinoRio");
            // CreateDirectory does nothing when the folder exists; this runs outside any try, so a
            // failure here reaches the constructor's caller.
            Directory.CreateDirectory(basePath);

            _stateFilePath = Path.Combine(basePath, "manifest_state.json");
            _cacheFilePath = Path.Combine(basePath, "manifest_cache.json");
            _metadataFilePath = Path.Combine(basePath, "manifest.metadata.json");
        }

        public CloudManifestState LoadState()
        {
            try
            {
                if (File.Exists(_stateFilePath))
                {
                    string json = File.ReadAllText(_stateFilePath);
                    // A file holding JSON null deserializes to null, and a corrupt file lands in
                    // the catch; both give an empty state, so earlier seen ids are lost instead of
                    // raising an error.
                    return JsonSerializer.Deserialize<CloudManifestState>(json) ?? new CloudManifestState();
                }
            }
            catch { }

            return new CloudManifestState();
        }

        public void SaveState(CloudManifestState state)
        {
            try
            {
                string json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_stateFilePath, json);
            }
            catch { }
        }

        public CloudManifest? LoadCachedManifest()
        {
            try
            {
                if (File.Exists(_cacheFilePath))
                {
                    string json = File.ReadAllText(_cacheFilePath);
                    // Returns null for JSON null; a malformed cache file also ends as null through
                    // the catch.
                    return JsonSerializer.Deserialize<CloudManifest>(json);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Stores the text exactly as given, without checking it; bad JSON only shows up later as
        /// null from LoadCachedManifest.
        /// </summary>
        public void SaveCachedManifest(string json)
        {
            try
            {
                File.WriteAllText(_cacheFilePath, json);
            }
            catch { }
        }

        public CloudManifestMetadata? LoadMetadata()
        {
            try
            {
                if (File.Exists(_metadataFilePath))
                {
                    string data = File.ReadAllText(_metadataFilePath);
                    // Same contract as LoadCachedManifest: null on a missing, null or unreadable
                    // file.
                    return JsonSerializer.Deserialize<CloudManifestMetadata>(data);
                }
            }
            catch { }
            return null;
        }

        public void SaveMetadata(CloudManifestMetadata meta)
        {
            try
            {
                string json = JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_metadataFilePath, json);
            }
            catch { }
        }
    }
}
