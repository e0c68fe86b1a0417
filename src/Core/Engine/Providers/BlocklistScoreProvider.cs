/*
 * Scores non-game executables at -100 with a short-circuit, so no later provider can add to their
 * total. The checks run in a fixed order and the first match wins: the user's custom blocklist,
 * then a built-in set of executable names, then keyword tests on the lowercased company, product,
 * description and window title. A miss returns an empty contribution, which the engine ignores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BrinoRio.Core.Engine.Contracts;
using BrinoRio.Core.Engine.Models;
using BrinoRio.Core.Services;

namespace BrinoRio.Core.Engine.Providers
{
    public class BlocklistScoreProvider : IGameScoreProvider
    {
        /// <summary>
        /// A case-insensitive set of executable names, matched against the whole name rather than
        /// by substring. Entries that differ only in case count as one.
        /// </summary>
        private static readonly HashSet<string> StaticBlocklist = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "dwm.exe", "explorer.exe", "chrome.exe", "msedge.exe", "firefox.exe", "opera.exe", "operagx.exe", "brave.exe", "vivaldi.exe", "tor.exe",
            "antigravity.exe", "code.exe", "devenv.exe", "rider64.exe", "idea64.exe", "pycharm64.exe", "brinorio.exe", "cmd.exe", "powershell.exe", "windowsterminal.exe", "taskmgr.exe",
            "discord.exe", "spotify.exe", "slack.exe", "teams.exe", "ms-teams.exe", "telegram.exe", "whatsapp.exe", "zoom.exe", "obs64.exe", "obs.exe", "streamlabs.exe",
            "searchapp.exe", "searchhost.exe", "startmenuexperiencehost.exe", "applicationframehost.exe", "systemsettings.exe", "textinputhost.exe", "widgets.exe", "lockapp.exe", "shellexperiencehost.exe", "igfxcuiservice.exe", "nvcontainer.exe", "radeonsoftware.exe",
            "steam.exe", "steamservice.exe", "steamwebhelper.exe", "epicgameslauncher.exe", "gog_galaxy.exe", "ubisoftconnect.exe", "upc.exe", "eadesktop.exe", "riotclientservices.exe", "battlenet.exe",
            "mspaint.exe", "mspaintapp.exe", "pbrush.exe", "photofiltre.exe", "gimp.exe", "photoshop.exe", "illustrator.exe", "lightroom.exe", "indesign.exe", "paint-dot-net.exe", "PaintDotNet.exe", "krita.exe", "inkscape.exe", "clipstudio.exe", "blender.exe",
            "ms-photos.exe", "photos.exe", "photoviewer.exe",
            "vlc.exe", "wmplayer.exe", "video.ui.exe", "moviesandtv.exe", "mpc-hc.exe", "mpc-hc64.exe", "mpc-be.exe", "mpc-be64.exe", "potplayer.exe", "potplayermini.exe", "potplayermini64.exe", "kmplayer.exe", "mpv.exe", "smplayer.exe", "quicktime.exe", "groove.exe", "music.ui.exe", "foobar2000.exe", "netflix.exe", "primevideo.exe", "stremio.exe", "stremio-shell-ng.exe", "stremio-runtime.exe", "stremio_runtime.exe", "qtwebengineprocess.exe", "plex.exe", "plexmediaplayer.exe", "kodi.exe",
            "rapoo.exe", "rapoogamedev.exe", "rapoogamedev running.exe", "rapoogamedev_running.exe", "rapoo_driver.exe", "logioptionsplus.exe", "logioptions.exe", "lghub.exe", "lghub_agent.exe", "lghub_system_tray.exe", "razersynapse.exe", "razercentral.exe", "icue.exe", "armourycrate.exe", "msicenter.exe", "steelseriesengine.exe",
            "calculator.exe", "calculatorapp.exe", "snippingtool.exe", "screenclipper.exe", "winword.exe", "excel.exe", "powerpnt.exe", "outlook.exe", "onenote.exe", "acrord32.exe", "acrobat.exe", "notion.exe", "wordpad.exe", "notepad.exe", "notepad++.exe"
        };

        public string Name => "BlocklistScoreProvider";
        public int Priority => 2;

        public bool CanShortCircuit => true;

        public Task<ScoreContribution> EvaluateAsync(GameEvaluationContext context, CancellationToken cancellationToken = default)
        {
            // A null context or an empty name gives no opinion rather than a block.
            if (context == null || string.IsNullOrEmpty(context.ExecutableName))
            {
                return Task.FromResult(ScoreContribution.Empty);
            }

            string rawExecutable = context.ExecutableName.Trim();
            // GetFileName keeps only the last path segment, and ".exe" is appended when missing,
            // so "C:\Apps\tool" becomes "tool.exe". Both this form and the trimmed raw form are
            // checked below.
            string normalizedExecutable = Path.GetFileName(rawExecutable);
            if (!normalizedExecutable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                normalizedExecutable += ".exe";
            }

            // 1. Check custom blocklist (fuzzy match)
            if (ConfigListManager.Instance.IsBlocklisted(normalizedExecutable, out string? matchedKeyword) ||
                ConfigListManager.Instance.IsBlocklisted(rawExecutable, out matchedKeyword))
            {
                // If the normalized name misses, the second call sets matchedKeyword, so the
                // reason names the key that actually matched. Because the custom list is checked
                // first, its reason wins over the built-in one.
                return Task.FromResult(ScoreContribution.Hit(-100, "-100 Custom Blocklist (" + matchedKeyword! + ")", true));
            }

            // 2. Check static blocklist exact match
            if (StaticBlocklist.Contains(normalizedExecutable) || StaticBlocklist.Contains(rawExecutable))
            {
                // The reason always shows the normalized name, even when only the raw form
                // matched.
                return Task.FromResult(ScoreContribution.Hit(-100, "-100 Static Blocklist App (" + normalizedExecutable + ")", true));
            }

            // 3. Check metadata
            string company = (context.CompanyName ?? "").ToLowerInvariant().Trim();
            // Null metadata becomes an empty string, which contains none of the keywords.
            // Lowercasing here makes the substring tests below case-insensitive.
            string product = (context.ProductName ?? "").ToLowerInvariant().Trim();
            string description = (context.FileDescription ?? "").ToLowerInvariant().Trim();
            string title = (context.WindowTitle ?? "").ToLowerInvariant().Trim();

            // These are substring tests, so a company name containing a keyword anywhere is
            // blocked. The reason quotes the original value, not the lowercased one.
            if (company.Contains("stremio") || company.Contains("videolan") || company.Contains("qtwebengineprocess") ||
                company.Contains("rapoo") || company.Contains("logitech") || company.Contains("razer") || company.Contains("corsair"))
            {
                return Task.FromResult(ScoreContribution.Hit(-100, "-100 CompanyName Blocked (" + context.CompanyName + ")", true));
            }

            if (product.Contains("stremio") || product.Contains("vlc media player") || product.Contains("kodi") || product.Contains("plex") ||
                product.Contains("rapoo") || product.Contains("logitech") || product.Contains("razer") || product.Contains("corsair"))
            {
                return Task.FromResult(ScoreContribution.Hit(-100, "-100 ProductName Blocked (" + context.ProductName + ")", true));
            }

            // Each metadata field has its own keyword set, and a keyword listed for one field is
            // not checked in the others.
            if (description.Contains("stremio") || description.Contains("vlc media player") || description.Contains("qtwebengine"))
            {
                return Task.FromResult(ScoreContribution.Hit(-100, "-100 FileDescription Blocked (" + context.FileDescription + ")", true));
            }

            // A title matches when it starts with the first keyword, contains that keyword
            // followed by " -", or contains the last phrase anywhere.
            if (title.StartsWith("stremio", StringComparison.OrdinalIgnoreCase) || title.Contains("stremio -") || title.Contains("vlc media player"))
            {
                return Task.FromResult(ScoreContribution.Hit(-100, "-100 WindowTitle Blocked (" + context.WindowTitle + ")", true));
            }

            // When nothing matched, the result is an empty contribution, which the engine neither
            // scores nor lists.
            return Task.FromResult(ScoreContribution.Empty);
        }
    }
}
