using DalteRix.Core;
using DalteRix.Mail;

namespace DalteRix.UI;

// SKELETON (issue 3): to be written.
public sealed partial class MainForm
{
    private void BuildTree() => throw new NotImplementedException();
    private List<FolderInfo> Ordered(AccountState st) => throw new NotImplementedException();
    private string AccountText(AccountState st) => throw new NotImplementedException();
    private string FolderText(AccountState st, FolderInfo f) => throw new NotImplementedException();
    private static string MessageNodeText(AccountState st, FolderInfo f, MessageInfo m) => throw new NotImplementedException();
    private string ThreadNodeText(AccountState st, FolderInfo f, List<MessageInfo> messages) => throw new NotImplementedException();
    private static bool ShowsRecipient(FolderInfo f) => throw new NotImplementedException();
    private void PopulateFolderNode(TreeNode folderNode, string? selectKey = null) => throw new NotImplementedException();
    private string Signature(FolderInfo f) => throw new NotImplementedException();
    private static string KeyOf(MessageInfo m) => throw new NotImplementedException();
    private static uint U(string name) => throw new NotImplementedException();
    private static bool LooksMessage(TreeNode n) => throw new NotImplementedException();
    private static string FolderKey(AccountState st, FolderInfo f) => throw new NotImplementedException();
    private static TreeNode Info(string text) => throw new NotImplementedException();
    private void SetStatus(string text) => throw new NotImplementedException();
    private Task<int> RefreshAccountCoreAsync(AccountState st) => throw new NotImplementedException();
    private void SetupTimer() => throw new NotImplementedException();
    protected override bool HandleHotkey(string action) => throw new NotImplementedException();
    private void FillContextMenu() => throw new NotImplementedException();
    private void OpenSearch() => throw new NotImplementedException();
    private void SaySummary() => throw new NotImplementedException();
    private static string WhatsNewText => throw new NotImplementedException();
}
