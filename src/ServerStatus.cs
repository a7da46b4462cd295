using System.Collections.Generic;

namespace ForeverLauncher
{
    /// <summary>
    /// What StatusClient.FetchAsync found for one server: the port probes and the status feed.
    /// Plain public fields like RealmStatus; lists start empty and Root is never null.
    /// </summary>
    public sealed class ServerStatus
    {
        public bool LoginUp;
        /// <summary>Connect time of the login port in ms, or -1 if it's down.</summary>
        public long LoginMs = -1;
        /// <summary>True when any realm port answered.</summary>
        public bool WorldUp;
        public List<RealmStatus> Realms = new List<RealmStatus>();

        public bool FeedOk;
        public bool FeedFresh;
        public bool FeedLoginUp;
        public bool FeedWorldUp;
        public bool Maintenance;
        /// <summary>The feed's root object; an empty record while no feed was read.</summary>
        public FeedEntry Root = new FeedEntry(null);
        public List<FeedEntry> News = new List<FeedEntry>();
        public List<FeedEntry> Links = new List<FeedEntry>();
        public List<string> ClientBuilds = new List<string>();
        public string LatestLauncher;
        public string LauncherUrl;
    }
}
