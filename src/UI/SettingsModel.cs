/*
 * Builds the program's settings screen as a tree of SettingsNode items and carries out what each
 * item does when it is activated. Build assembles the whole tree from scratch out of the current
 * AppSettings, the account, feed, template and hotkey stores, and small helper builders. Every
 * item's Text and Checked are closures, so they show live values when read rather than values
 * frozen at build time. The view calls Run for an activated item: Run takes a settings snapshot,
 * runs the item's action, saves AppSettings and hands the snapshot to MainForm so it can react to
 * the difference. Actions that add, remove or reorder items call structureChanged, passing a key
 * of the form "acc:", "rss:" or "tpl:" so the view can rebuild the tree and reselect that item, or
 * null when no item should be reselected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DalteRix.Core;
using DalteRix.Mail;
using HotkeyScope = DalteRix.Core.HotkeyScope;

namespace DalteRix.UI;

/// <summary>
/// Настройки программы в виде дерева пунктов: подпункты лежат в Children.
/// Checked — состояние флажка, Activate — действие пункта.
/// </summary>
public sealed class SettingsModel
{
    /// <summary>
    /// Every read and write goes through the shared AppSettings.Current instance, so Run's Clone
    /// and Save operate on the same object the item actions change.
    /// </summary>
    private static AppSettings S => AppSettings.Current;

    private readonly MainForm main;
    /// <summary>
    /// Resolved on every use, so each dialog gets the window that is current at that moment as its
    /// parent.
    /// </summary>
    private readonly Func<IWin32Window> owner;
    /// <summary>
    /// Called after an action changes the shape of the tree. The argument is the key of the item to
    /// select after the rebuild, or null for none.
    /// </summary>
    private readonly Action<string?> structureChanged;

    public SettingsModel(MainForm main, Func<IWin32Window> owner, Action<string?> structureChanged)
    {
        this.main = main;
        this.owner = owner;
        this.structureChanged = structureChanged;
    }

    private IWin32Window Owner => owner();
    private void Say(string text) => Announcer.Say(text);

    /// <summary>
    /// Выполняет действие пункта. Настройки сохраняются сразу,
    /// а главный код обновляет то, что от них зависит, по сравнению до и после.
    /// </summary>
    public string? Run(SettingsNode node)
    {
        // Headings and info lines have no action, so there is nothing to save and nothing to
        // announce.
        if (node.Activate is null) return null;
        // The copy is taken before the action so that MainForm.OnSettingsChanged can compare old
        // and new values and apply only what changed.
        var before = S.Clone();
        try
        {
            node.Activate();
            // Save runs even when the action returned early, for example after a declined
            // confirmation or a cancelled dialog.
            S.Save();
            main.OnSettingsChanged(before);
        }
        catch (Exception ex)
        {
            Log.Error("Настройки", ex);
            Ui.Error(Owner, ex.Message);
            return null;
        }
        // The state is read after the action, so a toggle reports its new value. Any non-toggle
        // item returns null, and the view then says nothing extra.
        return node.Checked is null ? null : node.Checked() ? "включено" : "выключено";
    }

    // ---------------------------------------------------------------- список

    public List<SettingsNode> Build()
    {
        // The tree is rebuilt in full on each call. Lists that depend on stored data, such as
        // accounts, feeds, sender rules and feed groups, only show their current contents after
        // Build runs again, which is what structureChanged triggers.
        var tree = new List<SettingsNode>();

        var accounts = Heading(tree, "Почтовые ящики", SettingsSection.Accounts);
        BuildAccounts(accounts);

        BuildSmartFolder(Heading(tree, "Умная папка", SettingsSection.SmartFolder));

        var ui = Heading(tree, "Настройки интерфейса", SettingsSection.Interface);
        var colors = Heading(ui.Children, "Цвета");
        Choice(colors, "Тема оформления", () => S.Theme, ChooseTheme);
        // The colour items show a readable name when the stored value matches one of the named
        // colours, and the raw value otherwise; ChooseColor writes the result back through the
        // setter passed here.
        Choice(colors, "Цвет фона окон", () => ColorName(S.WindowBack), () =>
            ChooseColor("Цвет фона окон", v => S.WindowBack = v, S.WindowBack));
        Choice(colors, "Цвет текста окон", () => ColorName(S.WindowFore), () =>
            ChooseColor("Цвет текста окон", v => S.WindowFore = v, S.WindowFore));
        Choice(colors, "Цвет фона списков и полей ввода", () => ColorName(S.InputBack), () =>
            ChooseColor("Цвет фона списков и полей", v => S.InputBack = v, S.InputBack));
        Choice(colors, "Цвет текста списков и полей ввода", () => ColorName(S.InputFore), () =>
            ChooseColor("Цвет текста списков и полей", v => S.InputFore = v, S.InputFore));

        var font = Heading(ui.Children, "Шрифт");
        Choice(font, "Шрифт", () => S.FontName, ChooseFont);
        Choice(font, "Размер шрифта", () => S.FontSize.ToString("0"), ChooseFontSize);

        var mail = Heading(ui.Children, "Список писем");
        Toggle(mail, "Сначала имя отправителя, затем тема", () => S.SenderFirst, v => S.SenderFirst = v);
        Toggle(mail, "Новые письма в начале списка", () => S.NewestFirst, v => S.NewestFirst = v);
        Toggle(mail, "Показывать дату в списке писем", () => S.ShowDateInList, v => S.ShowDateInList = v);

        var ux = Heading(ui.Children, "Прочие настройки интерфейса");
        Toggle(ux, "Сворачивать в трей при сворачивании окна", () => S.MinimizeToTray, v => S.MinimizeToTray = v);
        Toggle(ux, "Закрывать окно письма клавишей Escape", () => S.CloseMessageOnEscape, v => S.CloseMessageOnEscape = v);
        Toggle(ux, "Писать ответ над цитатой", () => S.ReplyAboveQuote, v => S.ReplyAboveQuote = v);

        var viewing = Heading(tree, "Просмотр писем");
        Choice(viewing, "Простой текстовый просмотр",
            () => S.ViewerSmileys ? "со смайликами" : "быстрый, без смайликов", ChooseViewerSmileys);
        Choice(viewing, "Показывать в письме",
            () => S.ViewPart == ViewParts.TextOnly ? "только простой текст" : "текст и HTML", ChooseViewPart);
        Toggle(viewing, "Отвечать на HTML-письма в формате простого текста",
            () => S.ReplyHtmlAsText, v => S.ReplyHtmlAsText = v);

        var sounds = Heading(tree, "Звуки", SettingsSection.Sounds);
        Toggle(sounds, "Воспроизводить звуки", () => S.SoundsEnabled, v => S.SoundsEnabled = v);
        Choice(sounds, "Громкость звуков", () => S.SoundVolume + "%", ChooseVolume);
        // One item per sound event. The third tuple value is not used when building the menu.
        foreach (var (ev, title, _) in SoundEvents.All)
        {
            // The event is copied into a local so that each item's closures keep their own event.
            var soundEvent = ev;
            Choice(sounds, title, () => SoundName(soundEvent), () => ChooseSound(soundEvent, title));
        }

        var perAccount = Heading(sounds.Children, "Свой звук для каждого ящика");
        // A placeholder info line stands in for the empty list, so the heading is never empty.
        if (AccountStore.Accounts.Count == 0)
            Info(perAccount, "Почтовые ящики пока не добавлены");
        foreach (var sndAcc in AccountStore.Accounts)
        {
            // In each account's own sound value, an empty string means use the common new-mail
            // sound, "-" means silence, and anything else is a file name. OwnSoundName and
            // ChooseOwnSound both depend on this encoding.
            Choice(perAccount, sndAcc.ToString(),
                () => OwnSoundName(Sounds.AccountSound(sndAcc), "общий звук нового письма"),
                () => ChooseOwnSound("Звук ящика " + sndAcc, Sounds.AccountSound(sndAcc), SoundEvent.NewMail,
                    "Общий звук нового письма", v => S.AccountSounds[Sounds.AccountKey(sndAcc)] = v));
        }
        var perFeed = Heading(sounds.Children, "Свой звук для каждой RSS-ленты");
        if (RssStore.Feeds.Count == 0)
            Info(perFeed, "RSS-ленты пока не добавлены");
        foreach (var feed in RssStore.Feeds)
        {
            Choice(perFeed, feed.Name, () => OwnSoundName(Sounds.FeedSound(feed), "общий звук новой записи"),
                () => ChooseOwnSound("Звук ленты " + feed.Name, Sounds.FeedSound(feed), SoundEvent.RssNew,
                    "Общий звук новой записи", v => S.RssSounds[feed.Id] = v));
        }
        Command(sounds, "Открыть папку со звуками", () => OpenFolder(AppPaths.Sounds));

        var attachments = Heading(tree, "Загрузка вложений", SettingsSection.Attachments);
        Toggle(attachments, "Автоматически скачивать текстовые документы", () => S.AutoDocuments, v => S.AutoDocuments = v);
        Toggle(attachments, "Автоматически скачивать изображения", () => S.AutoImages, v => S.AutoImages = v);
        Toggle(attachments, "Автоматически скачивать аудио", () => S.AutoAudio, v => S.AutoAudio = v);
        Toggle(attachments, "Автоматически скачивать видео", () => S.AutoVideo, v => S.AutoVideo = v);
        Toggle(attachments, "Автоматически скачивать архивы", () => S.AutoArchives, v => S.AutoArchives = v);
        Toggle(attachments, "Автоматически скачивать прочие файлы", () => S.AutoOther, v => S.AutoOther = v);
        Choice(attachments, "Наибольший размер для автоматической загрузки",
            () => S.AutoMaxSizeMb + " МБ", ChooseMaxSize);

        var system = Heading(tree, "Системные настройки", SettingsSection.System);
        Toggle(system, "Краткое озвучивание списка писем и папок", () => S.BriefSpeech, v => S.BriefSpeech = v);
        Toggle(system, "Включить цепочки писем", () => S.ThreadsEnabled, v => S.ThreadsEnabled = v);
        Choice(system, "Собирать в цепочку",
            () => S.ThreadsBySender ? "письма одного отправителя" : "письма одной переписки", ChooseThreadMode);
        Toggle(system, "Проверять почту при запуске", () => S.CheckOnStartup, v => S.CheckOnStartup = v);
        Choice(system, "Автоматическая проверка почты", () => IntervalText(S.CheckIntervalMinutes), ChooseInterval);

        var storage = Heading(system.Children, "Хранение писем");
        Choice(storage, "Сколько писем хранить офлайн в папке «Входящие»",
            () => S.OfflineLimit > 0 ? S.OfflineLimit.ToString() : "все", ChooseOfflineLimit);
        Info(storage, "При накоплении писем более заданного количества будет выполнено удаление старых");
        Toggle(storage, "Также удалять письма из «Входящих» на сервере", () => S.DeleteOldOnServer, v =>
        {
            // Confirmation is asked only when the option is being switched on. If it is declined,
            // the setting stays off, and Run still saves and reports "выключено".
            if (v && !Ui.Confirm(Owner,
                    "Письма из папки «Входящие», которые не помещаются в " +
                    (S.OfflineLimit <= 0 ? "выбранного числа" : S.OfflineLimit.ToString()) +
                    " последних, будут переноситься на сервере в корзину. Остальные папки не затрагиваются. Включить?"))
                return;
            S.DeleteOldOnServer = v;
        });
        Choice(storage, "Писем на странице", () => S.MessagesPerFolder.ToString(), ChooseLimit);
        Command(storage, "Удалить письма, сохранённые на компьютере", ClearStored);

        var manual = Heading(system.Children, "Ручное сохранение писем в файл");
        Choice(manual, "Формат", () => S.SaveFormat == "txt" ? "текст (.txt)" : "письмо целиком (.eml)", ChooseSaveFormat);
        Choice(manual, "Папка для сохранения писем", () => AppPaths.SavedMessages, ChooseSaveFolder);
        Command(manual, "Открыть папку с сохранёнными письмами", () => OpenFolder(AppPaths.SavedMessages));

        Toggle(system, "Отмечать письмо прочитанным при открытии", () => S.MarkReadOnOpen, v => S.MarkReadOnOpen = v);
        Toggle(system, "Спрашивать подтверждение при удалении", () => S.ConfirmDelete, v => S.ConfirmDelete = v);
        Toggle(system, "Сообщать о новых письмах голосом", () => S.AnnounceNewMail, v => S.AnnounceNewMail = v);
        Info(system, "Сообщение невозможно удалить, пока оно помечено");
        Toggle(system, "Запрещать удалять помеченные письма", () => S.ProtectFlagged, v => S.ProtectFlagged = v);
        Toggle(system, "Добавлять адресатов в адресную книгу", () => S.CollectAddresses, v => S.CollectAddresses = v);

        var senderFolders = Heading(system.Children, "Папки для отправителей");
        Info(senderFolders, "Если флажок включён, при перемещении письма в папку туда же переносятся все письма этого отправителя из той же папки, а новые письма от него сразу попадают в эту папку. Если флажок выключен, перемещается только выбранное письмо. Перемещение письма обратно во «Входящие» отменяет запомненную папку");
        Toggle(senderFolders, "При перемещении сообщения в папку, запоминать путь для сохранения от данного отправителя",
            () => S.RememberSenderFolder, v => S.RememberSenderFolder = v);
        if (SenderFolders.All.Count == 0)
            Info(senderFolders, "Запомненных папок пока нет");
        // The rules are copied into a list first, so the Forget call made from an item's action
        // does not change the collection this loop is reading.
        foreach (var rule in SenderFolders.All.ToList())
        {
            // У правила есть ящик: та же папка с таким названием может быть в нескольких ящиках.
            var ruleAccount = AccountStore.Accounts.FirstOrDefault(x => x.Id == rule.AccountId);
            var title = rule.Sender + " — папка " + rule.FolderName +
                        (ruleAccount != null && AccountStore.Accounts.Count > 1 ? ", ящик " + ruleAccount : "");
            Command(senderFolders, "Забыть: " + title, () =>
            {
                SenderFolders.Forget(rule.AccountId, rule.Sender);
                // SenderFolders keeps its own storage, separate from AppSettings, so it has to be
                // saved here; Run only saves AppSettings.
                SenderFolders.Save();
                structureChanged(null);
                Say("Папка для отправителя забыта");
            });
        }

        Toggle(system, "Сворачивать в трей при нажатии Alt+F4", () => S.TrayOnClose, v => S.TrayOnClose = v);
        Toggle(system, "Запускать вместе с Windows", () => S.RunAtStartup, v => S.RunAtStartup = v);
        Command(system, "Открыть папку с сертификатами", () =>
        {
            // Certificates are reloaded before the folder opens, so files added since the last
            // load are picked up.
            CertificateValidator.Reload();
            OpenFolder(AppPaths.Certificates);
        });
        Command(system, "Сделать почтовой программой по умолчанию", () =>
        {
            try
            {
                // Registering and opening the system settings are two separate steps. The user
                // still has to pick the program in the window that opens, which is why an
                // explanation follows.
                DefaultMail.Register();
                DefaultMail.OpenSystemSettings();
                Ui.Info(Owner, "Программа зарегистрирована как почтовый клиент. В открывшемся окне " +
                               "«Приложения по умолчанию» выберите «Почта alvemex» для почты (ссылок MAILTO). " +
                               "Windows не разрешает программам делать это самим, поэтому выбор нужно подтвердить вручную.");
            }
            catch (Exception ex)
            {
                Log.Error("Почтовая программа по умолчанию", ex);
                Ui.Error(Owner, "Не удалось зарегистрировать программу: " + ex.Message);
            }
        });
        Command(system, "Отменить регистрацию почтовой программы", () =>
        {
            DefaultMail.Unregister();
            Say("Регистрация отменена");
        });

        var rss = Heading(tree, "RSS-ленты");
        // Ui.Run hosts the async add flow. After a successful add, the feed at the end of the
        // store is selected in the rebuilt tree.
        Command(rss, "Добавить ленту", () => Ui.Run(Owner, async () =>
        {
            if (await main.AddFeedAsync(Owner))
                structureChanged("rss:" + RssStore.Feeds.Last().Id);
        }));
        Toggle(rss, "Убрать RSS-ленты с главного экрана",
            () => S.HideRssFromMain, v => S.HideRssFromMain = v);
        Toggle(rss, "Обновлять ленты вместе с проверкой почты", () => S.RssWithMail, v => S.RssWithMail = v);
        Toggle(rss, "Очищать корзину RSS-лент при закрытии программы", () => S.RssEmptyTrashOnExit, v => S.RssEmptyTrashOnExit = v);
        Toggle(rss, "Объединять ленты одного сайта в одну папку", () => S.RssGroupBySite, v => S.RssGroupBySite = v);
        Command(rss, "Объединить ленты в папку…", () =>
        {
            // A single feed is not worth grouping, so fewer than two feeds stops here with an
            // explanation.
            if (RssStore.Feeds.Count < 2)
            {
                Ui.Info(Owner, "Нужно хотя бы две ленты.");
                return;
            }
            var keys = SectionsDialog.Choose(Owner, "Какие ленты объединить",
                RssStore.Feeds.Select(f => (f.Id, f.Name)), false);
            if (keys is null) return;
            var selected = RssStore.Feeds.Where(f => keys.Contains(f.Id)).ToList();
            var answer = InputDialog.Ask(Owner, "Новая папка лент",
                ("Название папки (&N)", RssStore.Site(selected[0]), false));
            var name = answer?[0].Trim() ?? "";
            // An empty name cancels the merge. "-" is refused as a name because it is the value
            // that marks a feed as being in no folder (see the group chooser below).
            if (name.Length == 0 || name == "-") return;
            foreach (var feed in selected) feed.Group = name;
            RssStore.Save();
            // Group membership changes how feeds are laid out on the main screen, so the RSS part
            // of the main window is rebuilt before the tree itself.
            main.RebuildRss();
            structureChanged(null);
            Say("Лент объединено в папку " + name + ": " + selected.Count);
        });
        // One dissolve command is created per existing group. Dissolving is left to MainForm, and
        // the tree is rebuilt afterwards so the command for that group disappears.
        foreach (var group in RssStore.Groups())
        {
            var folder = group;
            Command(rss, "Расформировать папку лент " + folder, () =>
            {
                main.DissolveRssGroup(folder);
                structureChanged(null);
            });
        }
        foreach (var feed in RssStore.Feeds)
        {
            // Each feed gets its own sub-node keyed "rss:" plus its Id; this is the key the
            // add-feed action passes to reselect a newly added feed.
            var sub = new SettingsNode { Title = feed.Url, Text = () => feed.Name, Children = [], Key = "rss:" + feed.Id };
            rss.Children.Add(sub);
            Info(sub, "Адрес: " + feed.Url);
            Command(sub, "Переименовать ленту", () => main.RenameFeed(feed, Owner));
            Choice(sub, "Папка лент",
                () => RssStore.GroupOf(feed) is { Length: > 0 } g ? g : "без папки", () =>
                {
                    var groups = RssStore.Groups();
                    // The list is laid out as "Без папки", then each existing group in order, then
                    // "Новая папка…" last, so a pick of 1 to n maps to groups[pick - 1].
                    var items = new List<string> { "Без папки" };
                    items.AddRange(groups);
                    items.Add("Новая папка…");
                    var current = RssStore.GroupOf(feed);
                    var pick = ChoiceDialog.Choose(Owner, "Папка для ленты " + feed.Name, "Папка", items,
                        current.Length == 0 ? 0 : groups.IndexOf(current) + 1);
                    if (pick is null) return;
                    if (pick.Value == 0)
                    {
                        // "-" is written rather than an empty string, which suggests that for this
                        // code an empty Group means no explicit choice, while "-" means the user
                        // chose no folder.
                        feed.Group = "-";
                    }
                    else if (pick.Value == items.Count - 1)
                    {
                        var answer = InputDialog.Ask(Owner, "Новая папка лент",
                            ("Название папки (&N)", RssStore.Site(feed), false));
                        // A blank name, or the reserved "-", leaves the feed's group unchanged.
                        if (string.IsNullOrWhiteSpace(answer?[0]) || answer[0].Trim() == "-") return;
                        feed.Group = answer[0].Trim();
                    }
                    else feed.Group = groups[pick.Value - 1];
                    RssStore.Save();
                    main.RebuildRss();
                });
            Command(sub, "Удалить ленту", () =>
            {
                // RemoveFeed may ask the user first. Comparing the feed count before and after
                // shows whether a feed was actually removed, and the tree is rebuilt only in that
                // case.
                var before = RssStore.Feeds.Count;
                main.RemoveFeed(feed, Owner);
                if (RssStore.Feeds.Count != before) structureChanged(null);
            });
        }

        var tpl = Heading(tree, "Шаблоны");
        for (var i = 0; i < Templates.Count; i++)
        {
            // A 'for' loop shares a single counter across iterations, so without this
            // per-iteration copy every template's closures would see the final value of i.
            var idx = i;
            // Title is built once, at build time. Text is a closure that reads the template's
            // current title, so it changes after the title is edited.
            var item = new SettingsNode { Title = "Шаблон " + (i + 1), Text = () =>
                string.IsNullOrWhiteSpace(Templates.All[idx].Title)
                    ? "Шаблон " + (idx + 1) + ": без заголовка"
                    : "Шаблон " + (idx + 1) + ": " + Templates.All[idx].Title.Trim(), Children = [], Key = "tpl:" + idx};
            tpl.Children.Add(item);
            Choice(item, "Заголовок", () => string.IsNullOrWhiteSpace(Templates.All[idx].Title) ? "не задан" : Templates.All[idx].Title.Trim(),
                () =>
                {
                    var t = InputDialog.Ask(Owner, "Заголовок шаблона " + (idx + 1), ("Заголовок (&N)", Templates.All[idx].Title, false));
                    // Cancelling the dialog returns null and leaves the title unchanged. A
                    // confirmed value is trimmed before it is stored.
                    if (t is not null) Templates.All[idx].Title = t[0].Trim();
                });
            Choice(item, "Текст шаблона", () => Templates.Summary(Templates.All[idx]), () =>
            {
                // The body is passed through Format.WindowsText before editing, and the edited
                // text is stored exactly as the dialog returns it.
                var t = InputDialog.Ask(Owner, "Текст шаблона: " + Templates.Name(idx), ("Текст шаблона (&T)", Format.WindowsText(Templates.All[idx].Body), true));
                if (t is not null) Templates.All[idx].Body = t[0];
            });
            // Template hotkeys are stored as plain ints and cast to Keys only for display and
            // capture.
            Choice(item, "Горячие клавиши", () => Hotkeys.ToText((Keys)Templates.All[idx].Key), () => ChooseTemplateHotkey(idx));
            Choice(item, "Куда вставлять", () => Templates.All[idx].AtStart ? "в начало письма" : "в конец письма", () =>
            {
                var pick = ChoiceDialog.Choose(Owner, "Куда вставлять шаблон", "Место",
                    new List<string> { "В начало письма", "В конец письма" }, Templates.All[idx].AtStart ? 0 : 1);
                if (pick is not null) Templates.All[idx].AtStart = pick.Value == 0;
            });
            Command(item, "Очистить шаблон", () =>
            {
                if (!Ui.Confirm(Owner, "Очистить шаблон «" + Templates.Name(idx) + "»?")) return;
                // Clearing swaps in a new default TemplateDef, which resets the template's title,
                // body, hotkey and insert position together.
                Templates.All[idx] = new TemplateDef();
                Say("Шаблон очищен");
            });
        }

        var hotkeyRoot = Heading(tree, "Горячие клавиши", SettingsSection.Hotkeys);
        // Hotkey definitions are grouped under a heading for each of the three scopes, in this
        // fixed order. Any definition whose scope is not one of these three does not appear here.
        foreach (var scope in new[] { HotkeyScope.Main, HotkeyScope.Message, HotkeyScope.Compose })
        {
            var heading = Heading(hotkeyRoot.Children, Hotkeys.ScopeTitle(scope));
            foreach (var def in Hotkeys.All.Where(h => h.Scope == scope))
            {
                Choice(heading, def.Title, () => Hotkeys.ToText(Hotkeys.Get(def.Id)), () => ChooseHotkey(def));
            }
        }
        // Jump-to-account hotkeys are listed only when accounts exist, so no empty heading is
        // shown.
        if (AccountStore.Accounts.Count > 0)
        {
            var jump = Heading(hotkeyRoot.Children, "Переход к ящикам");
            foreach (var account in AccountStore.Accounts)
            {
                Choice(jump, account.ToString(),
                    () => Hotkeys.ToText(AccountHotkeys.Get(account)),
                    () => ChooseAccountHotkey(account));
            }
        }
        Command(hotkeyRoot, "Восстановить сочетания клавиш по умолчанию", () =>
        {
            if (!Ui.Confirm(Owner, "Вернуть все сочетания клавиш к исходным?")) return;
            // Emptying the override dictionary lets every action fall back to its default. Setting
            // JumpKey to null does the same for accounts, as opposed to 0, which the conflict
            // handlers use to strip a key.
            S.Hotkeys.Clear();
            foreach (var account in AccountStore.Accounts)
                account.JumpKey = null;
            // Account data is stored apart from AppSettings, so the reset of jump keys needs its
            // own save.
            AccountStore.Save();
            Say("Сочетания клавиш восстановлены");
        });

        var transfer = Heading(tree, "Перенос настроек между компьютером и телефоном");
        Info(transfer, "Файл переноса подходит и для Почты beldalin на телефоне");
        Command(transfer, "Сохранить настройки для переноса в файл", ExportTransfer);
        Command(transfer, "Загрузить настройки из файла переноса", ImportTransfer);

        var updates = Heading(tree, "Обновления", SettingsSection.Updates);
        Command(updates, "Проверить обновление", () => main.CheckUpdates(manual: true, Owner));
        Toggle(updates, "Автоматически проверять обновления при запуске программы",
            () => S.AutoCheckUpdates, v => S.AutoCheckUpdates = v);

        // The log item sits at the root of the tree with no heading and no children. Activating it
        // goes through Run like any other item.
        tree.Add(new SettingsNode { Title = "Создать лог", Text = () => "Создать лог", Activate = CreateLog });
        return tree;
    }

    private void BuildAccounts(SettingsNode parent)
    {
        Command(parent, "Добавить почтовый ящик", () =>
        {
            // Edit returns false on cancel. When it succeeds, the last account in the store is
            // selected, on the assumption that a new account is appended at the end.
            if (!AccountForm.Edit(Owner, null)) return;
            main.OnAccountsChanged();
            structureChanged("acc:" + AccountStore.Accounts.Last().Id);
        });
        foreach (var account in AccountStore.Accounts)
        {
            // Text is bound to the account's ToString method, so the label follows renames and the
            // name-only option.
            var sub = new SettingsNode { Title = account.Email, Text = account.ToString, Children = [], Key = "acc:" + account.Id };
            parent.Children.Add(sub);
            Command(sub, "Изменить настройки ящика", () =>
            {
                if (!AccountForm.Edit(Owner, account)) return;
                main.OnAccountsChanged();
                structureChanged("acc:" + account.Id);
            });
            Toggle(sub, "Отображать только имя ящика", () => account.ShowNameOnly,
                v => { account.ShowNameOnly = v; AccountStore.Save(); main.RefreshAccountTexts(); });
            Toggle(sub, "Проверять этот ящик", () => account.Enabled, v =>
            {
                account.Enabled = v;
                AccountStore.Save();
                main.RefreshAccountTexts();
            });
            Toggle(sub, "Очищать корзину этого ящика при выходе из программы", () => account.EmptyTrashOnExit, v =>
            {
                // Turning this option on asks for confirmation first, and the warning mentions
                // that flagged messages are kept when ProtectFlagged is on. Switching it off needs
                // no confirmation.
                if (v && !Ui.Confirm(Owner,
                        "При каждом выходе из программы письма из корзины ящика " + account.Email +
                        " будут удаляться с сервера безвозвратно" +
                        (S.ProtectFlagged ? " (кроме помеченных)" : "") + ". Включить?"))
                    return;
                account.EmptyTrashOnExit = v;
                AccountStore.Save();
            });
            // A null NoSyncFolders is treated as an empty list, in which case no heading is added.
            var excluded = account.NoSyncFolders ?? [];
            if (excluded.Count > 0)
            {
                var excludedRoot = Heading(sub.Children, "Папки с отключённой синхронизацией");
                // The names are copied into a list first because the action below can remove items
                // from NoSyncFolders.
                foreach (var fullName in excluded.ToList())
                {
                    // The account's loaded state and folder are used to show a readable folder
                    // name. When they are not found, the stored full name is shown instead.
                    var st = main.States.FirstOrDefault(x => x.Account.Id == account.Id);
                    var fi = st?.Folders.FirstOrDefault(x => x.FullName == fullName);
                    Command(excludedRoot, "Включить синхронизацию: " + (fi?.DisplayName ?? fullName), () =>
                    {
                        // When the folder is loaded, MainForm switches its sync back on. Otherwise
                        // the name is simply dropped from the exclusion list and the store is
                        // saved.
                        if (st is not null && fi is not null) main.ToggleFolderSync(st, fi);
                        else { account.NoSyncFolders.Remove(fullName); AccountStore.Save(); }
                        structureChanged("acc:" + account.Id);
                    });
                }
            }
            Choice(sub, "Сочетание клавиш для перехода к ящику", () => Hotkeys.ToText(AccountHotkeys.Get(account)),
                () => ChooseAccountHotkey(account));
            Command(sub, "Переместить ящик выше", () => MoveAccount(account, -1));
            Command(sub, "Переместить ящик ниже", () => MoveAccount(account, 1));
            Command(sub, "Удалить ящик", () =>
            {
                if (!Ui.Confirm(Owner, "Удалить ящик " + account.Email + " из программы? Письма на сервере останутся.")) return;
                // The steps run in this order: drop the account and save, clear its cached mail,
                // forget its sender-folder rules and save those, then let MainForm and the tree
                // catch up with the smaller account list.
                AccountStore.Accounts.Remove(account);
                AccountStore.Save();
                MessageCache.DeleteAccount(account.Id);
                SenderFolders.ForgetAccount(account.Id);
                SenderFolders.Save();
                main.OnAccountsChanged();
                structureChanged(null);
                Say("Ящик удалён");
            });
        }
    }

    // ----------------------------------------------------- умная папка

    private static SmartFolderSettings SmartSettings => S.SmartFolder;

    /// <summary>
    /// Раздел настроек умной папки: какие письма, из каких папок и ящиков она собирает.
    /// </summary>
    private void BuildSmartFolder(SettingsNode smart)
    {
        Info(smart, "Умная папка собирает в одном списке письма из выбранных папок всех ящиков, " +
                    "например новые письма из «Входящих» и «Спама». Её контекстное меню позволяет быстро менять эти настройки");
        Toggle(smart, "Показывать умную папку", () => SmartSettings.Enabled, v => SmartSettings.Enabled = v);
        Choice(smart, "Название", () => string.IsNullOrWhiteSpace(SmartSettings.Title) ? "Умная папка" : SmartSettings.Title, () =>
        {
            var t = InputDialog.Ask(Owner, "Название умной папки", ("Название (&N)", SmartSettings.Title, false));
            // A blank name falls back to the default title instead of being stored as empty.
            if (t is not null) SmartSettings.Title = t[0].Trim().Length > 0 ? t[0].Trim() : "Умная папка";
        });
        Choice(smart, "Место в списке ящиков", SmartPositionText, () =>
        {
            // Position is an index into this list: 0 places the folder before all accounts, and n
            // places it after the n-th account.
            var items = new List<string> { "Первой, перед всеми ящиками" };
            items.AddRange(AccountStore.Accounts.Select(a => "После ящика " + a));
            // A stored position past the end, left over after accounts are deleted, is clamped to
            // the last item for preselection. Example: with two accounts, a position of 5 becomes
            // 2, which means after the second account.
            var pick = ChoiceDialog.Choose(Owner, "Место умной папки", "Место", items, Math.Min(SmartSettings.Position, items.Count - 1));
            if (pick is not null) SmartSettings.Position = pick.Value;
        });
        Choice(smart, "Какие письма показывать", () => SmartSettings.ModeTitle.ToLowerInvariant(), () =>
        {
            var modes = SmartFolderSettings.Modes;
            var pick = ChoiceDialog.Choose(Owner, "Какие письма показывать", "Письма",
                modes.Select(m => m.Title).ToList(), Math.Max(0, Array.FindIndex(modes, m => m.Id == SmartSettings.Mode)));
            if (pick is not null) SmartSettings.Mode = modes[pick.Value].Id;
        });
        Choice(smart, "За какой срок", () => SmartSettings.PeriodTitle.ToLowerInvariant(), () =>
        {
            var periods = SmartFolderSettings.Periods;
            var pick = ChoiceDialog.Choose(Owner, "За какой срок", "Срок",
                periods.Select(p => p.Title).ToList(), Math.Max(0, Array.FindIndex(periods, p => p.Days == SmartSettings.Days)));
            if (pick is not null) SmartSettings.Days = periods[pick.Value].Days;
        });

        var folders = Heading(smart.Children, "Из каких папок");
        foreach (var (kind, title) in SmartFolderSettings.FolderKinds)
        {
            // The kind is copied into a local so that each toggle's closures refer to their own
            // folder kind.
            var k = kind;
            Toggle(folders, title, () => SmartSettings.Includes(k), v => SmartSettings.SetKind(k, v));
        }
        var accounts = Heading(smart.Children, "Из каких ящиков");
        if (AccountStore.Accounts.Count == 0)
            Info(accounts, "Почтовые ящики пока не добавлены");
        foreach (var account in AccountStore.Accounts)
        {
            var a = account;
            // The smart folder stores the accounts it leaves out. A checked box therefore means
            // the account's Id is absent from ExcludedAccounts.
            Toggle(accounts, a.ToString(), () => !SmartSettings.ExcludedAccounts.Contains(a.Id), v =>
            {
                // The Id is removed first and added back only when unchecking, so repeated
                // toggling never leaves the same Id in the set twice.
                SmartSettings.ExcludedAccounts.Remove(a.Id);
                if (!v) SmartSettings.ExcludedAccounts.Add(a.Id);
            });
        }

        Toggle(smart, "Только письма с вложениями", () => SmartSettings.AttachmentsOnly, v => SmartSettings.AttachmentsOnly = v);
        Toggle(smart, "Только письма от отправителей из адресной книги", () => SmartSettings.FromAddressBookOnly, v => SmartSettings.FromAddressBookOnly = v);
        Toggle(smart, "Называть ящик и папку письма", () => SmartSettings.ShowLocation, v => SmartSettings.ShowLocation = v);
    }

    private static string SmartPositionText()
    {
        // The position is clamped the same way as in the chooser. Example: three accounts and a
        // position of 5 give pos 3, which reads as after the third account,
        // AccountStore.Accounts[2].
        var pos = Math.Min(SmartSettings.Position, AccountStore.Accounts.Count);
        return pos == 0 ? "первой, перед всеми ящиками" : "после ящика " + AccountStore.Accounts[pos - 1];
    }

    /// <summary>
    /// delta is -1 to move up or +1 to move down. Other values are not used by any caller.
    /// </summary>
    private void MoveAccount(Account account, int delta)
    {
        var list = AccountStore.Accounts;
        var index = list.IndexOf(account);
        var target = index + delta;
        // An account that is not found, or a move past either end, is only announced and changes
        // nothing. Example: index 0 with delta -1 gives target -1, so the message "Ящик уже
        // первый" is spoken.
        if (index < 0 || target < 0 || target >= list.Count)
        {
            Say(delta < 0 ? "Ящик уже первый" : "Ящик уже последний");
            return;
        }
        // The account is removed and then inserted at the target index. For adjacent moves this is
        // the same as swapping it with its neighbour.
        list.RemoveAt(index);
        list.Insert(target, account);
        AccountStore.Save();
        main.OnAccountsChanged();
        structureChanged("acc:" + account.Id);
        Say(delta < 0 ? "Перемещён выше" : "Перемещён ниже");
    }

    // ------------------------------------------------------------ пункты

    private static SettingsNode Heading(List<SettingsNode> parent, string title, SettingsSection? section = null)
    {
        // A heading has children but no action, so Run returns null for it. The optional section
        // lets the view find top-level sections by SettingsSection.
        var node = new SettingsNode { Title = title, Text = () => title, Children = [], Section = section };
        parent.Add(node);
        return node;
    }

    /// <summary>
    /// A toggle inverts whatever get returns at the moment it runs. Setting Checked is what makes
    /// Run report the new on or off state.
    /// </summary>
    private static void Toggle(SettingsNode parent, string title, Func<bool> get, Action<bool> set) =>
        parent.Children.Add(new SettingsNode
        {
            Title = title,
            Text = () => title + ": " + (get() ? "включено" : "выключено"),
            Checked = get,
            Activate = () => set(!get())
        });

    /// <summary>
    /// The choice is shown as "title: value", with the value recomputed every time the text is
    /// read. Its action normally opens a dialog.
    /// </summary>
    private static void Choice(SettingsNode parent, string title, Func<string> value, Action activate) =>
        parent.Children.Add(new SettingsNode { Title = title, Text = () => title + ": " + value(), Activate = activate });

    /// <summary>
    /// An info item has no action. Its key is derived from its text, so two identical info lines
    /// would share a key.
    /// </summary>
    private static void Info(SettingsNode parent, string text) =>
        parent.Children.Add(new SettingsNode { Title = text, Text = () => text, Key = "info:" + text });

    /// <summary>Действие без значения: открыть папку, проверить обновление.</summary>
    private static void Command(SettingsNode parent, string title, Action activate) =>
        parent.Children.Add(new SettingsNode { Title = title, Text = () => title, Activate = activate });

    // ------------------------------------------------------- встроенные выборы

    private void ChooseTheme()
    {
        var pick = ChoiceDialog.Choose(Owner, "Тема оформления", "Тема",
            ThemePresets.All, Array.IndexOf(ThemePresets.All, S.Theme));
        if (pick is null) return;
        var theme = ThemePresets.All[pick.Value];
        // A preset that ApplyPreset does not apply still has its name recorded as the current
        // theme.
        if (!ThemePresets.ApplyPreset(S, theme)) S.Theme = theme;
    }

    private static readonly (string Name, string Hex)[] NamedColors =
    [
        ("Белый", "#FFFFFF"), ("Чёрный", "#000000"), ("Жёлтый", "#FFFF00"),
        ("Светло-серый", "#E0E0E0"), ("Серый", "#808080"), ("Тёмно-серый", "#2B2B2B"),
        ("Тёмно-синий", "#000080"), ("Синий", "#0050C8"), ("Голубой", "#CFE8FF"),
        ("Зелёный", "#006400"), ("Светло-зелёный", "#C8F0C8"), ("Красный", "#C00000"),
        ("Бежевый", "#F5F0DC"), ("Кремовый", "#FFFDE8"), ("Оранжевый", "#FF8C00"),
        ("Бирюзовый", "#00FFFF")
    ];

    /// <summary>
    /// Values are compared without regard to case, so upper- and lower-case hex spellings both map
    /// to the same name. A colour that is not in the table is shown as its raw value.
    /// </summary>
    private static string ColorName(string hex)
    {
        foreach (var (name, value) in NamedColors)
            if (value.Equals(hex, StringComparison.OrdinalIgnoreCase)) return name;
        return hex;
    }

    private void ChooseColor(string title, Action<string> set, string current)
    {
        var items = NamedColors.Select(c => c.Name).ToList();
        items.Add("Другой цвет…");
        // A current colour that is not in the table gives -1, so the "Другой цвет…" item is
        // preselected instead.
        var index = Array.FindIndex(NamedColors, c => c.Hex.Equals(current, StringComparison.OrdinalIgnoreCase));
        var pick = ChoiceDialog.Choose(Owner, title, "Цвет", items, index < 0 ? items.Count - 1 : index);
        if (pick is null) return;
        string hex;
        // Picks below NamedColors.Length are named colours. The only pick beyond them is "Другой
        // цвет…", which opens the system colour dialog.
        if (pick.Value < NamedColors.Length) hex = NamedColors[pick.Value].Hex;
        else
        {
            // Theme.Parse falls back to white when the stored value cannot be read, so the dialog
            // always opens with a valid colour.
            using var dialog = new ColorDialog { FullOpen = true, Color = Theme.Parse(current, Color.White) };
            if (dialog.ShowDialog(Owner) != DialogResult.OK) return;
            hex = Theme.ToHex(dialog.Color);
        }
        set(hex);
        // Any manual colour change switches the theme to Custom, so the chosen preset no longer
        // claims to describe the colours.
        S.Theme = ThemePresets.Custom;
    }

    private void ChooseFont()
    {
        using var dialog = new FontDialog { ShowEffects = false, AllowVerticalFonts = false };
        // A stored font that cannot be created just leaves the dialog at its own default font, and
        // the exception is swallowed.
        try { dialog.Font = new Font(S.FontName, S.FontSize); } catch { }
        if (dialog.ShowDialog(Owner) != DialogResult.OK) return;
        S.FontName = dialog.Font.Name;
        // The size is rounded to a whole number, which matches how the size item shows it and how
        // ChooseFontSize matches it.
        S.FontSize = (float)Math.Round(dialog.Font.Size);
    }

    private void ChooseFontSize()
    {
        // The fixed list of sizes offered. A stored size not in this list makes IndexOf return -1
        // as the preselected index.
        var sizes = new[] { 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 32 };
        var pick = ChoiceDialog.Choose(Owner, "Размер шрифта", "Размер",
            sizes.Select(x => x.ToString()).ToList(), Array.IndexOf(sizes, (int)Math.Round(S.FontSize)));
        if (pick is not null) S.FontSize = sizes[pick.Value];
    }

    private void ChooseVolume()
    {
        // The ten volume steps, from 10% to 100% in steps of 10.
        var values = Enumerable.Range(1, 10).Select(x => x * 10).ToArray();
        // Каждое выбранное значение сразу проигрывается: громкость проверяют на звуке, а не на числе.
        var pick = ChoiceDialog.Choose(Owner, "Громкость звуков", "Громкость",
            values.Select(v => v + "%").ToList(), Array.IndexOf(values, S.SoundVolume),
            i => PreviewSound(SoundEvent.NewMail, values[i]));
        if (pick is not null) S.SoundVolume = values[pick.Value];
    }

    /// <summary>Имя звука события или «без звука».</summary>
    private static string SoundName(SoundEvent ev)
    {
        var file = Sounds.FileFor(ev);
        // Both null and an empty file name mean the event is silent.
        return string.IsNullOrEmpty(file) ? "без звука" : Path.GetFileNameWithoutExtension(file);
    }

    private static void PreviewSound(SoundEvent ev, int volume)
    {
        var file = Sounds.FileFor(ev);
        // An event with no sound plays nothing, and stored file names are resolved inside
        // AppPaths.Sounds.
        if (!string.IsNullOrEmpty(file)) Sounds.PlayFile(Path.Combine(AppPaths.Sounds, file), volume);
    }

    /// <summary>Выбор звука события; «Без звука» отключает его.</summary>
    private void ChooseSound(SoundEvent ev, string title)
    {
        // With no sound files there is nothing to choose, so the dialog is not opened at all.
        var files = Sounds.AvailableFiles().ToList();
        if (files.Count == 0)
        {
            Ui.Info(Owner, "В папке sound пока нет звуковых файлов.");
            return;
        }
        var items = new List<string> { "Без звука" };
        items.AddRange(files.Select(Path.GetFileNameWithoutExtension).OfType<string>());
        var current = Sounds.FileFor(ev);
        // Items are shifted by one because "Без звука" comes first. A current file that is not
        // found gives -1 + 1 = 0, which preselects silence.
        var index = files.FindIndex(f => f.Equals(current, StringComparison.OrdinalIgnoreCase)) + 1;
        var pick = ChoiceDialog.Choose(Owner, "Звук: " + title, "Звук", items, index,
            i => { if (i > 0) Sounds.PlayFile(Path.Combine(AppPaths.Sounds, files[i - 1]), S.SoundVolume); }, true);
        if (pick is null) return;
        // Sounds are stored by the event's name, and an empty string marks the event as silent.
        S.Sounds[ev.ToString()] = pick.Value == 0 ? "" : files[pick.Value - 1];
    }

    /// <summary>Свой звук словами: общий звук, без звука или имя файла.</summary>
    private static string OwnSoundName(string own, string common) => own switch
    {
        "-" => "без звука",
        { Length: 0 } => common,
        _ => Path.GetFileNameWithoutExtension(own)
    };

    /// <summary>Свой звук ящика или ленты: первый пункт — общий звук события, «Без звука»
    /// отключает именно этот вид писем.</summary>
    private void ChooseOwnSound(string title, string current, SoundEvent common, string commonTitle, Action<string> apply)
    {
        var files = Sounds.AvailableFiles().ToList();
        // The first two items are fixed, the common sound and silence, so file i sits at item i +
        // 2.
        var items = new List<string> { commonTitle, "Без звука" };
        items.AddRange(files.Select(Path.GetFileNameWithoutExtension).OfType<string>());
        // Example: "-" gives item 1 and "" gives item 0. A file name that is no longer in the
        // folder gives FindIndex -1 + 2 = 1, so "Без звука" is preselected.
        var index = current == "-" ? 1
            : current.Length == 0 ? 0
            : Math.Max(0, files.FindIndex(f => f.Equals(current, StringComparison.OrdinalIgnoreCase)) + 2);
        var pick = ChoiceDialog.Choose(Owner, title, "Звук", items, index, i =>
        {
            // Item 0 previews the event's common sound, items 2 and above play their file, and
            // item 1 (silence) plays nothing.
            if (i == 0) PreviewSound(common, S.SoundVolume);
            else if (i >= 2) Sounds.PlayFile(Path.Combine(AppPaths.Sounds, files[i - 2]), S.SoundVolume);
        }, true);
        if (pick is null) return;
        // The pick is turned back into the stored encoding: "" for the common sound, "-" for
        // silence, or the file name.
        apply(pick.Value switch { 0 => "", 1 => "-", _ => files[pick.Value - 2] });
    }

    private void ChooseThreadMode()
    {
        var items = new List<string> { "Письма одного отправителя", "Письма одной переписки" };
        var pick = ChoiceDialog.Choose(Owner, "Цепочки писем", "Собирать в цепочку", items,
            S.ThreadsBySender ? 0 : 1);
        if (pick is not null) S.ThreadsBySender = pick.Value == 0;
    }

    private void ExportTransfer()
    {
        // The sections the user ticks become the keys that Transfer.Export writes. Cancelling
        // returns null and nothing is saved.
        var keys = SectionsDialog.Choose(Owner, "Что сохранить", Transfer.Sections, checkAll: true);
        if (keys is null) return;
        using var dialog = new SaveFileDialog
        {
            Title = "Сохранить настройки для переноса",
            Filter = "Файл переноса (*.json)|*.json",
            FileName = "dalterix-perenos.json"
        };
        if (dialog.ShowDialog(Owner) != DialogResult.OK) return;
        try
        {
            // The file is written as UTF-8 without a byte-order mark.
            File.WriteAllText(dialog.FileName, Transfer.Export(keys), new UTF8Encoding(false));
            Say("Файл переноса сохранён");
            Ui.Info(Owner, "Файл переноса сохранён. Перенесите его на телефон и загрузите в Почте beldalin: " +
                           "«Настройки» → «Резервная копия и перенос настроек» → " +
                           "«Загрузить настройки из файла переноса».");
        }
        catch (Exception ex)
        {
            Log.Error("Перенос настроек", ex);
            Ui.Error(Owner, "Не удалось сохранить файл: " + ex.Message);
        }
    }

    private void ImportTransfer()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Загрузить настройки из файла переноса",
            Filter = "Файл переноса (*.json)|*.json|Все файлы|*.*"
        };
        if (dialog.ShowDialog(Owner) != DialogResult.OK) return;
        System.Text.Json.Nodes.JsonObject payload;
        // Read failures raised as InvalidOperationException carry a message meant for the user and
        // are shown as they are. Any other failure gets a general message.
        try { payload = Transfer.Read(dialog.FileName); }
        catch (Exception ex)
        {
            Ui.Error(Owner, ex is InvalidOperationException ? ex.Message : "Не удалось прочитать файл переноса.");
            return;
        }
        // Only sections actually found in the file are offered. When there are none, the user is
        // told and nothing is imported.
        var sections = Transfer.Present(payload);
        if (sections.Count == 0)
        {
            Ui.Info(Owner, "В файле нет данных для загрузки.");
            return;
        }
        var keys = SectionsDialog.Choose(Owner, "Что загрузить", sections, checkAll: true);
        if (keys is null) return;
        // Import returns a text report, which is shown once the dependent views have been
        // refreshed.
        var report = Transfer.Import(payload, keys);
        // Importing accounts changes the account list, so both the main window and this tree have
        // to be rebuilt. Importing feeds needs only the RSS part of the main window to be rebuilt.
        if (keys.Contains("accounts"))
        {
            main.OnAccountsChanged();
            structureChanged(null);
        }
        if (keys.Contains("rss"))
            main.RebuildRss();
        Ui.Info(Owner, report);
    }

    private void ChooseMaxSize()
    {
        // The maximum download sizes offered, in megabytes.
        var sizes = new[] { 1, 2, 5, 10, 25, 50, 100, 500 };
        var pick = ChoiceDialog.Choose(Owner, "Размер вложений", "Наибольший размер",
            sizes.Select(v => v + " МБ").ToList(), Array.IndexOf(sizes, S.AutoMaxSizeMb));
        if (pick is not null) S.AutoMaxSizeMb = sizes[pick.Value];
    }

    private static string IntervalText(int minutes) =>
        minutes > 0 ? "каждые " + minutes + " " + Format.Plural(minutes, "минуту", "минуты", "минут") : "выключена";

    private void ChooseInterval()
    {
        // The 0 here is the "off" entry, and IntervalText turns it into "выключена" in the list.
        var values = new[] { 0, 1, 2, 5, 10, 15, 30, 60 };
        var pick = ChoiceDialog.Choose(Owner, "Автоматическая проверка", "Интервал",
            values.Select(IntervalText).ToList(), Array.IndexOf(values, S.CheckIntervalMinutes));
        if (pick is not null) S.CheckIntervalMinutes = values[pick.Value];
    }

    private void ChooseLimit()
    {
        // The page sizes offered. A stored value outside this list leaves IndexOf at -1.
        var values = new[] { 50, 100, 200, 500, 1000, 2000 };
        var pick = ChoiceDialog.Choose(Owner, "Количество писем", "Писем в папке",
            values.Select(v => v.ToString()).ToList(), Array.IndexOf(values, S.MessagesPerFolder));
        if (pick is not null) S.MessagesPerFolder = values[pick.Value];
    }

    private void ChooseViewerSmileys()
    {
        var items = new List<string> { "Быстрый, без смайликов", "Со смайликами" };
        // Item 1 means smileys are on, so the preselected index comes straight from the flag.
        var pick = ChoiceDialog.Choose(Owner, "Простой текстовый просмотр", "Просмотр", items, S.ViewerSmileys ? 1 : 0);
        if (pick is not null) S.ViewerSmileys = pick.Value == 1;
    }

    private void ChooseViewPart()
    {
        var items = new List<string> { "Текст и HTML", "Только простой текст" };
        var pick = ChoiceDialog.Choose(Owner, "Показывать в письме", "Показывать", items,
            S.ViewPart == ViewParts.TextOnly ? 1 : 0);
        // Any pick other than 1 maps to TextAndHtml.
        if (pick is not null) S.ViewPart = pick.Value == 1 ? ViewParts.TextOnly : ViewParts.TextAndHtml;
    }

    private void ChooseOfflineLimit()
    {
        // Here 0 stands for keeping every message. A stored limit not in the list is clamped to 0
        // for preselection.
        var values = new[] { 0, 50, 100, 200, 500, 1000 };
        var pick = ChoiceDialog.Choose(Owner, "Сколько писем хранить офлайн", "Писем в папке «Входящие»",
            values.Select(v => v == 0 ? "Все" : v.ToString()).ToList(), Math.Max(0, Array.IndexOf(values, S.OfflineLimit)));
        if (pick is not null) S.OfflineLimit = values[pick.Value];
    }

    private void ClearStored()
    {
        if (!Ui.Confirm(Owner, "Удалить письма и вложения, сохранённые на компьютере? Письма на сервере " +
                               "останутся, при открытии они загрузятся заново."))
            return;
        // Only copies kept on this computer are removed. As the prompt says, they are downloaded
        // again when opened.
        MessageCache.ClearStoredMessages();
        Say("Письма на компьютере удалены");
    }

    private void ChooseSaveFormat()
    {
        var items = new List<string> { "Письмо целиком (.eml)", "Текст (.txt): от кого, кому и текст письма" };
        var pick = ChoiceDialog.Choose(Owner, "Формат сохранения писем", "Формат", items,
            S.SaveFormat == "txt" ? 1 : 0);
        // Only "txt" and "eml" are written. The format item treats any value other than "txt" as
        // .eml.
        if (pick is not null) S.SaveFormat = pick.Value == 1 ? "txt" : "eml";
    }

    private void ChooseSaveFolder()
    {
        var items = new List<string> { "Папка «Сохранённые письма» рядом с программой", "Выбрать другую папку…" };
        var pick = ChoiceDialog.Choose(Owner, "Папка для сохранения писем", "Папка", items,
            string.IsNullOrWhiteSpace(S.SaveFolder) ? 0 : 1);
        if (pick is null) return;
        if (pick.Value == 0)
        {
            // An empty SaveFolder means the default folder next to the program. Item 1 is
            // preselected whenever a custom path is stored.
            S.SaveFolder = "";
            return;
        }
        using var dialog = new FolderBrowserDialog
        {
            Description = "Папка для сохранения писем",
            SelectedPath = AppPaths.SavedMessages
        };
        // Cancelling the folder browser keeps the previous folder, even though "another folder"
        // was picked in the list.
        if (dialog.ShowDialog(Owner) == DialogResult.OK) S.SaveFolder = dialog.SelectedPath;
    }

    /// <summary>
    /// Назначение сочетания клавиш. Если сочетание уже занято, об этом говорят и
    /// спрашивают, переназначать ли его.
    /// </summary>
    private void ChooseHotkey(HotkeyDef def)
    {
        // A null result means the dialog was cancelled. Keys.None means the user cleared the
        // shortcut, and that path skips the action-conflict check.
        var captured = HotkeyCaptureDialog.Ask(Owner, def.Title, Hotkeys.Get(def.Id));
        if (captured is null) return;
        HotkeyDef? holder = null;
        if (captured != Keys.None)
        {
            // A conflict is looked for only among actions in the same scope, so the same keys can
            // serve different actions in the main window, the message window and the compose
            // window.
            holder = Hotkeys.All.FirstOrDefault(h =>
                h.Scope == def.Scope && h.Id != def.Id && Hotkeys.Get(h.Id) == captured);
            if (holder is not null &&
                !Ui.Confirm(Owner, "Сочетание " + Hotkeys.ToText(captured.Value) + " уже назначено действию «" +
                                   holder.Title + "». Переназначить?"))
                return;
        }
        // Переходы к ящикам живут в собственной таблице, и без проверки здесь
        // сочетание могло дважды что-то исполнять.
        if (def.Scope == HotkeyScope.Main)
        {
            var jump = AccountHotkeys.Find(captured.Value);
            if (jump is not null)
            {
                if (!Ui.Confirm(Owner, "Сочетание " + Hotkeys.ToText(captured.Value) + " уже назначено для перехода к ящику " +
                                       jump + ". Переназначить?")) return;
                // The account loses its jump key straight away and the account store is saved,
                // before the action's own override below is written.
                jump.JumpKey = 0;
                AccountStore.Save();
            }
        }
        // Прежнее действие теряет сочетание, только когда согласие дано на оба вопроса.
        if (holder is not null) S.Hotkeys[holder.Id] = (int)Keys.None;
        // Overrides are stored as ints keyed by the action Id, and Hotkeys.Get reads them back.
        S.Hotkeys[def.Id] = (int)captured;
    }

    private void ChooseTemplateHotkey(int i)
    {
        // The capture dialog is preloaded with the template's current key, cast from its stored
        // int.
        var captured = HotkeyCaptureDialog.Ask(Owner, "шаблон «" + Templates.Name(i) + "»",
            (Keys)Templates.All[i].Key);
        if (captured is null) return;
        if (captured != Keys.None)
        {
            // Шаблоны вставляются в окне письма, поэтому сочетание сверяется с его действиями.
            var compose = Hotkeys.All.FirstOrDefault(h =>
                h.Scope == HotkeyScope.Compose && Hotkeys.Get(h.Id) == captured);
            if (compose is not null)
            {
                if (!Ui.Confirm(Owner, "Сочетание " + Hotkeys.ToText(captured.Value) + " уже назначено действию «" +
                                       compose.Title + "» в окне письма. Переназначить?"))
                    return;
                // The compose action's override is set to none as soon as the user agrees, even
                // though later questions may still be asked.
                S.Hotkeys[compose.Id] = (int)Keys.None;
            }
            // Один набор горячих клавиш может быть только у одного шаблона.
            for (var u = 0; u < Templates.Count; u++)
            {
                // Each other template that has the same keys is handled in turn. Declining any of
                // these questions stops the assignment, but keys already taken from earlier
                // templates stay cleared.
                if (u == i || Templates.All[u].Key != (int)captured) continue;
                if (!Ui.Confirm(Owner, "Сочетание " + Hotkeys.ToText(captured.Value) + " уже назначено шаблону «" +
                                       Templates.Name(u) + "». Переназначить?")) return;
                Templates.All[u].Key = 0;
            }
        }
        // Storing Keys.None as 0 clears the template's shortcut.
        Templates.All[i].Key = (int)captured;
    }

    private void ChooseAccountHotkey(Account account)
    {
        var captured = HotkeyCaptureDialog.Ask(Owner, "переход к ящику " + account,
            AccountHotkeys.Get(account));
        if (captured is null) return;
        if (captured != Keys.None)
        {
            var holder = AccountHotkeys.Find(captured.Value);
            // Reassigning the key this account already has is not treated as a conflict.
            if (holder is not null && holder != account)
            {
                if (!Ui.Confirm(Owner, "Сочетание " + Hotkeys.ToText(captured.Value) + " уже назначено для перехода к ящику " +
                                       holder + ". Переназначить?")) return;
            }
            // Jump keys are compared with main-window actions only, since account jumps only take
            // effect in the main window.
            var other = Hotkeys.All.FirstOrDefault(h =>
                h.Scope == HotkeyScope.Main && Hotkeys.Get(h.Id) == captured);
            if (other is not null)
            {
                if (!Ui.Confirm(Owner, "Сочетание " + Hotkeys.ToText(captured.Value) + " уже назначено действию «" +
                                       other.Title + "». Переназначить?")) return;
                S.Hotkeys[other.Id] = (int)Keys.None;
            }
            // The other account loses its key only after both questions have been answered yes.
            if (holder is not null && holder != account) holder.JumpKey = 0;
        }
        // Ящикам без своего сочетания записывается их текущее сочетание по умолчанию.
        foreach (var held in AccountStore.Accounts)
        {
            // A null JumpKey means the account follows its default. Writing the default in now
            // keeps every other account's key as it is once this one changes. This loop runs
            // before the line below, so it does not affect the current account's final value.
            if (held.JumpKey is null)
                held.JumpKey = (int)AccountHotkeys.Get(held);
        }
        // Storing 0 (Keys.None) clears the account's shortcut, which is different from null, the
        // value that means use the default.
        account.JumpKey = (int)captured;
        AccountStore.Save();
    }

    private static void OpenFolder(string path)
    {
        // The folder is created first so that opening it through the shell works even when it does
        // not exist yet.
        Directory.CreateDirectory(path);
        // UseShellExecute hands the folder path to the Windows shell, which opens it in the user's
        // file manager.
        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
    }

    private void CreateLog()
    {
        // The main window provides the summary text, DiagnosticLog writes the file, and only the
        // file name is shown to the user.
        var path = DiagnosticLog.Create(main.DiagnosticSummary());
        Ui.Info(Owner, "Лог сохранён рядом с программой в файл " + Path.GetFileName(path) + ".");
    }
}
