using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using BrinoRio.Core.Models;

namespace BrinoRio.Core.Services
{
    /// <summary>
    /// Finds a picture for the running game through the Steam store search, the same search that
    /// confirms titles elsewhere in the program.
    /// </summary>
    public class DraneDexGameArt
    {
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        /// <summary>
        /// "DESKTOP" (no game) gives NONE. No hit, an error or a timeout gives NOT_FOUND.
        /// </summary>
        public async Task<GameArtwork> GetArtworkAsync(string gameName)
        {
            if (string.IsNullOrWhiteSpace(gameName) || string.Equals(gameName, "DESKTOP", StringComparison.OrdinalIgnoreCase))
            {
                return new GameArtwork { State = "NONE" };
            }

            try
            {
                string requestUrl = "https://store.steampowered.com/api/storesearch/?term=" + Uri.EscapeDataString(gameName) + "&l=english&cc=US";
                using JsonDocument doc = JsonDocument.Parse(await _httpClient.GetStringAsync(requestUrl).ConfigureAwait(false));
                if (doc.RootElement.TryGetProperty("items", out JsonElement items) && items.GetArrayLength() > 0 &&
                    items[0].TryGetProperty("tiny_image", out JsonElement image))
                {
                    return new GameArtwork { State = "READY", ImageUrl = image.GetString() };
                }
            }
            catch { }

            return new GameArtwork { State = "NOT_FOUND" };
        }
    }
}
