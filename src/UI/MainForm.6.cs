using DalteRix.Core;

namespace DalteRix.UI;

// SKELETON (issue 5): to be written.
public sealed partial class MainForm
{
    internal void RebuildRss(string? selectKey = null) => throw new NotImplementedException();
    internal void RefreshRssTexts() => throw new NotImplementedException();
    private Task<int> UpdateFeedsAsync(IEnumerable<RssFeed> feeds, bool manual) => throw new NotImplementedException();
    internal Task<bool> AddFeedAsync(IWin32Window owner) => throw new NotImplementedException();
    internal void RenameFeed(RssFeed feed, IWin32Window owner) => throw new NotImplementedException();
    internal void RemoveFeed(RssFeed feed, IWin32Window owner) => throw new NotImplementedException();
    internal void DissolveRssGroup(string group) => throw new NotImplementedException();
    private void OpenRssItem(RssFeed feed, RssItem item, bool inTrash) => throw new NotImplementedException();
    /// <summary>RSS rows of the context menu; FillContextMenu calls it for a node whose Tag is an Rss*Tag.</summary>
    private void FillRssMenu(TreeNode node, Func<string, string?, Action, ToolStripMenuItem> add) => throw new NotImplementedException();
}
