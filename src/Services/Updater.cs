using System;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

namespace NorviLia.Services
{
    public static class Updater
    {
        public const string FeedUrl = "https://updates.example/downloads/windows";

        public static async Task CheckAsync()
        {
            try
            {
                var mgr = new UpdateManager(new SimpleWebSource(FeedUrl));
                // Running from an unpackaged build has no install to update, so the check is
                // skipped.
                if (!mgr.IsInstalled) return; // running from source / archive
                var info = await mgr.CheckForUpdatesAsync();
                // Null means the feed offers nothing newer than the installed build.
                if (info == null) return;
                await mgr.DownloadUpdatesAsync(info);
                // Apply without relaunching — the next manual launch picks up the new build.
                mgr.WaitExitThenApplyUpdates(info, silent: true, restart: false);
            }
            catch
            {
                // Offline, server down, not packaged, etc. It'll catch us next launch.
            }
        }

    }
}
