// Stand-in for Facepunch Steamworks: there is no Steam here. A Workshop item is what its maker
// set on it; copies of one item share that state, and Download installs an item that has a
// folder at once.
using System.Collections.Generic;

namespace Steamworks
{
    public enum Result { None = 0, OK = 1, Fail = 2 }

    public struct PublishedFileId
    {
        public ulong Value;

        public static implicit operator PublishedFileId(ulong value) => new PublishedFileId { Value = value };

        public override string ToString() => Value.ToString();
    }
}

namespace Steamworks.Ugc
{
    public struct Item
    {
        private sealed class State
        {
            internal PublishedFileId Id;
            internal string Title;
            internal string Directory;
            internal Result Result = Result.OK;
            internal bool IsSubscribed = true;
            internal bool IsBanned;
            internal bool IsInstalled;
            internal bool NeedsUpdate;
            internal bool IsDownloading;
            internal bool IsDownloadPending;
            internal readonly HashSet<string> Tags = new HashSet<string>();
        }

        private readonly State state;

        public Item(PublishedFileId id)
        {
            state = new State { Id = id };
        }

        public PublishedFileId Id => state.Id;

        public string Title { get => state.Title; set => state.Title = value; }

        public string Directory { get => state.Directory; set => state.Directory = value; }

        public Result Result => state.Result;

        public bool IsSubscribed { get => state.IsSubscribed; set => state.IsSubscribed = value; }

        public bool IsBanned { get => state.IsBanned; set => state.IsBanned = value; }

        public bool IsInstalled { get => state.IsInstalled; set => state.IsInstalled = value; }

        public bool NeedsUpdate { get => state.NeedsUpdate; set => state.NeedsUpdate = value; }

        public bool IsDownloading => state.IsDownloading;

        public bool IsDownloadPending => state.IsDownloadPending;

        public string[] Tags { set => state.Tags.UnionWith(value); }

        public bool HasTag(string tag) => state.Tags.Contains(tag);

        /// <summary>
        /// highPriority is ignored here, while Facepunch Steamworks passes it to Steam, and that
        /// call only asks Steam to start a download that completes later.
        /// </summary>
        public bool Download(bool highPriority = false)
        {
            if (state.Directory == null)
                return false;
            state.IsInstalled = true;
            state.NeedsUpdate = false;
            state.IsDownloading = state.IsDownloadPending = false;
            return true;
        }
    }
}
