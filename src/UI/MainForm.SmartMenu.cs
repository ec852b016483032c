/*
 * Builds the context menu for the smart folder and declares the small tag classes this form uses.
 * FillSmartMenu receives an item factory, normally of the shape of AddContextItem, which appends
 * each item to the shared context menu in call order. Labels and check marks come from a snapshot
 * of SmartSettings taken at build time. Each click handler writes SmartSettings and then calls
 * SmartChanged with a status message.
 */
using DalteRix.Core;

namespace DalteRix.UI;

public sealed partial class MainForm : BaseForm, IMessageNavigator
{
    /// <summary>
    /// The add delegate must append to the same context menu that separators go into, or the
    /// separators end up out of place. It returns the item so that submenus can hang under it.
    /// </summary>
    private void FillSmartMenu(Func<string, string?, Action, ToolStripMenuItem> add)
    {
        // The snapshot only drives labels and check marks. Click handlers read and write
        // SmartSettings directly, so a check mark shows the state as it was when the menu was
        // built.
        var sf = SmartSettings;
        add("Обновить почту", "main.refreshAll", () => _ = RefreshAllAsync(true));
        add("Отметить все письма прочитанными", "main.markFolderRead", SmartMarkAllRead);
        context.Items.Add(new ToolStripSeparator());
        // The no-op action makes this a holder for its submenu only. Choosing it runs nothing.
        var modeItem = add($"Какие письма: {sf.ModeTitle.ToLowerInvariant()}", null, () => { });
        foreach (var (key, title) in SmartFolderSettings.Modes)
        {
            var k = key;
            var t = title;
            modeItem.DropDownItems.Add(new ToolStripMenuItem(t, null, (_, _) =>
            {
                SmartSettings.Mode = k;
                SmartChanged("Показываются: " + t.ToLowerInvariant());
            })
            {
                // Only an entry whose key equals the current Mode gets a check. If Mode matches no
                // key, nothing is checked.
                Checked = sf.Mode == k
            });
        }

        var periodItem = add($"Срок: {sf.PeriodTitle.ToLowerInvariant()}", null, () => { });
        foreach (var (days, title) in SmartFolderSettings.Periods)
        {
            var d = days;
            var t = title;
            periodItem.DropDownItems.Add(new ToolStripMenuItem(t, null, (_, _) =>
            {
                SmartSettings.Days = d;
                SmartChanged(t);
            })
            {
                Checked = sf.Days == d
            });
        }

        var kindsItem = add($"Из каких папок: {sf.KindsTitle}", null, () => { });
        foreach (var (kind, title) in SmartFolderSettings.FolderKinds)
        {
            var k = kind;
            var t = title;
            kindsItem.DropDownItems.Add(new ToolStripMenuItem(t, null, (_, _) =>
            {
                // The new state is the inverse of the current one. For example, a kind that is
                // included now gives on = false, so it is removed and the status says it was
                // switched off.
                var on = !SmartSettings.Includes(k);
                SmartSettings.SetKind(k, on);
                SmartChanged(t + ": " + (on ? "включено" : "выключено"));
            })
            {
                Checked = sf.Includes(k)
            });
        }

        // The account submenu is built only when there are two or more accounts, since with one
        // there is nothing to filter.
        if (states.Count > 1)
        {
            var boxesItem = add("Из каких ящиков", null, () => { });
            foreach (var state in states)
            {
                var account = state.Account;
                boxesItem.DropDownItems.Add(new ToolStripMenuItem(account.ToString(), null, (_, _) =>
                {
                    // The id is removed first in every case and added back only if it was not
                    // there before. So an excluded account becomes included, and an included one
                    // becomes excluded.
                    var wasExcluded = SmartSettings.ExcludedAccounts.Contains(account.Id);
                    SmartSettings.ExcludedAccounts.Remove(account.Id);
                    if (!wasExcluded)
                    {
                        SmartSettings.ExcludedAccounts.Add(account.Id);
                    }

                    SmartChanged("Ящик " + ShortAccountName(account) + ": " + (wasExcluded ? "включён" : "выключен"));
                })
                {
                    // A check means the account is included, which is the reverse of being in
                    // ExcludedAccounts.
                    Checked = !sf.ExcludedAccounts.Contains(account.Id)
                });
            }
        }

        // The label names the action a click will take, so it shows the opposite of the current
        // setting.
        add(sf.AttachmentsOnly ? "Показывать письма без вложений" : "Только письма с вложениями", null, () =>
        {
            SmartSettings.AttachmentsOnly = !SmartSettings.AttachmentsOnly;
            SmartChanged(SmartSettings.AttachmentsOnly
                ? "Только письма с вложениями"
                : "Показываются и письма без вложений");
        });
        add(sf.FromAddressBookOnly ? "Письма от всех отправителей" : "Только от отправителей из адресной книги",
            null, () =>
            {
                SmartSettings.FromAddressBookOnly = !SmartSettings.FromAddressBookOnly;
                SmartChanged(SmartSettings.FromAddressBookOnly
                    ? "Только письма от отправителей из адресной книги"
                    : "Письма от всех отправителей");
            });
        context.Items.Add(new ToolStripSeparator());
        // The argument is the direction of the move: -1 moves up and 1 moves down.
        add("Переместить выше", null, () => MoveSmart(-1));
        add("Переместить ниже", null, () => MoveSmart(1));
        add("Переименовать…", null, () =>
        {
            var values = InputDialog.Ask(this, "Название умной папки",
                [("Название (&N)", SmartTitle, false)]);
            // A null result means the dialog was cancelled, so the title stays as it was.
            if (values == null)
            {
                return;
            }

            // An empty or whitespace-only entry falls back to the default title instead of leaving
            // the folder without a name.
            SmartSettings.Title = values[0].Trim().Length > 0 ? values[0].Trim() : "Умная папка";
            SmartChanged("Умная папка переименована");
        });
        add("Настройки умной папки…", null,
            () => SettingsForm.Open(this, SettingsSection.SmartFolder));
        add("Скрыть умную папку", null, () =>
        {
            // Hiding only clears Enabled, so the folder's other settings are kept for when it is
            // switched back on.
            SmartSettings.Enabled = false;
            SmartChanged("Умная папка скрыта. Включить её снова можно в настройках, раздел «Умная папка»");
        });
    }

    private static string markScope = "";
    private static readonly HashSet<string> marks = new();

    /// <summary>
    /// The semaphore has a single slot, and because it is static one holder at a time is shared
    /// across every MainForm instance.
    /// </summary>
    private static readonly SemaphoreSlim attachmentLock = new(1, 1);
    /// <summary>
    /// The shortcut only sets the display text beside the item. It does not bind the key, and when
    /// Hotkeys.Get returns Keys.None the item shows no shortcut at all.
    /// </summary>
    private ToolStripMenuItem AddContextItem(string text, string? hotkeyId, Action click)
    {
        var item = new ToolStripMenuItem(text, null, (_, _) => click());
        if (hotkeyId != null)
        {
            var keys = Hotkeys.Get(hotkeyId);
            if (keys != Keys.None)
            {
                item.ShortcutKeyDisplayString = Hotkeys.ToText(keys);
            }
        }

        context.Items.Add(item);
        return item;
    }

    /// <summary>
    /// These classes carry account, folder, message, thread, RSS and smart-folder data. The empty
    /// ones carry meaning only through their type.
    /// </summary>
    private sealed class AccountTag { public AccountState State = null!; }
    private sealed class FolderTag
    {
        public AccountState State = null!;
        public FolderInfo Folder = null!;
        public bool Populated;
        public string Signature = "";
    }
    private sealed class MessageTag
    {
        public MessageRef Ref = null!;
        public bool Loading;
    }
    private sealed class ThreadTag
    {
        public AccountState State = null!;
        public FolderInfo Folder = null!;
        public List<MessageInfo> Messages = new();
    }
    private sealed class InfoTag { }
    private sealed class PartTag
    {
        public MessageRef Ref = null!;
    }
    private sealed class RssRootTag { }
    private sealed class RssFeedTag
    {
        public RssFeed Feed = null!;
    }
    private sealed class RssGroupTag
    {
        public string Name = "";
    }
    private sealed class RssItemTag
    {
        public RssFeed Feed = null!;
        public RssItem Item = null!;
        public bool InTrash;
    }
    private sealed class RssTrashTag { }
    private sealed class SmartTag
    {
        public bool Populated;
        public string Signature = "";
    }
}
