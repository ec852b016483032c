/*
 * Keeps one long-lived, authenticated IMAP connection per account, plus a second "|read"
 * connection for reading message content and attachments. Almost every IMAP operation goes through
 * RunAsync, which holds the session's semaphore for the whole call, reconnects when the client is
 * missing, disconnected, unauthenticated or idle too long, and retries connection-type and
 * temporary login failures. Most public methods wrap their work in InFolderAsync, which opens a
 * folder with the requested access, runs the body and closes the folder. Listing and paging fetch
 * UIDs first and then summaries in chunks, each chunk under its own RunAsync call. Sending uses a
 * fresh SMTP connection, then appends a Sent copy in the background unless the server already
 * stored one with the same Message-ID.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using MailKit.Search;
using MimeKit;
using DalteRix.Core;

namespace DalteRix.Mail;

/// <summary>
/// Работа с IMAP/SMTP. По одному постоянному соединению на ящик; при разрыве переподключается,
/// сетевые сбои повторяет. Каждая операция идёт по своему соединению под замком ящика.
/// </summary>
public sealed class MailManager : IDisposable
{
    /// <summary>
    /// Sessions keyed by account id, or by account id plus "|read" for the reader connection.
    /// Entries are created lazily by GetSession and removed only by Reset and Dispose. The
    /// dictionary is touched only under lock(sessions).
    /// </summary>
    private readonly Dictionary<string, Session> sessions = new();

    /// <summary>
    /// Holds the IMAP client, the semaphore that serialises its commands, and the time of its last
    /// successful operation. A null Client means the next RunAsync must connect before doing any
    /// work.
    /// </summary>
    private sealed class Session : IDisposable
    {
        /// <summary>
        /// Null until RunAsync first connects, and reset to null by Drop after any failure or idle
        /// timeout.
        /// </summary>
        public ImapClient? Client;
        /// <summary>Замок: IMAP — одна команда в один момент времени.</summary>
        public readonly SemaphoreSlim Lock = new(1, 1);
        /// <summary>
        /// Set only after an operation succeeds. RunAsync compares it with IdleReconnect before the
        /// next operation, and only when Client is not null.
        /// </summary>
        public DateTime LastUsed;

        /// <summary>
        /// Best-effort teardown: logs out if still connected and disposes the client, swallowing
        /// errors so that a dead socket cannot stop Client from being cleared for the next
        /// reconnect.
        /// </summary>
        public void Drop()
        {
            // The IsConnected check avoids sending a logout over a socket that is already closed.
            try { if (Client?.IsConnected == true) Client.Disconnect(true, CancellationToken.None); } catch { }
            try { Client?.Dispose(); } catch { }
            Client = null;
        }
        public void Dispose() => Drop();
    }

    /// <summary>Читающее соединение для скачивания — отдельное, чтобы выбор отдельной папки не сбивал
    /// параллельную работу и чтобы скачивание участвовало в авто-переподключении.</summary>
    private Session GetSession(Account a, bool reader = false)
    {
        // For account id "a1", the main session key is "a1" and the reader key is "a1|read", so
        // the two never share a client or a lock.
        string key = reader ? a.Id + "|read" : a.Id;
        // Lookup and creation happen under one lock, so concurrent callers for the same key get
        // the same Session and therefore wait on the same semaphore.
        lock (sessions)
        {
            if (!sessions.TryGetValue(key, out var s))
                sessions[key] = s = new Session();
            return s;
        }
    }

    /// <summary>
    /// Detaches both sessions of an account, so the next call creates fresh ones. Reset returns at
    /// once; the old clients are closed later in the background.
    /// </summary>
    public void Reset(string accountId)
    {
        // Sessions are collected under the dictionary lock but disposed outside it, so GetSession
        // for other accounts is not blocked while old work drains.
        var dropped = new List<Session>();
        lock (sessions)
            foreach (string k in new[] { accountId, accountId + "|read" })
                if (sessions.Remove(k, out var s)) dropped.Add(s);
        // Not awaited. Each old session is disposed only after its semaphore is acquired, so an
        // operation already running on it finishes with its old client first.
        if (dropped.Count > 0)
            // Идущая по соединению работа сначала заканчивается: закрывать его можно только под его замком.
            Task.Run(async () => { foreach (var s in dropped) { await s.Lock.WaitAsync(); s.Dispose(); s.Lock.Release(); } });
    }
    /// <summary>
    /// Disposes every session immediately, without waiting on the session semaphores, then empties
    /// the dictionary.
    /// </summary>
    public void Dispose()
    {
        lock (sessions)
        {
            foreach (var s in sessions.Values) s.Dispose();
            sessions.Clear();
        }
    }

    /// <summary>
    /// Timeout in milliseconds applied to each IMAP and SMTP client created here, i.e. 60 seconds
    /// per command.
    /// </summary>
    private const int TimeoutMs = 60000;
    /// <summary>
    /// Number of UIDs per summary fetch. For example, 120 wanted UIDs become three separate
    /// RunAsync calls with 50, 50 and 20 UIDs.
    /// </summary>
    private const int FetchChunk = 50;
    /// <summary>Метаданные для списка писем.</summary>
    private const MessageSummaryItems SummaryItems = MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope |
        MessageSummaryItems.Flags | MessageSummaryItems.InternalDate | MessageSummaryItems.Size |
        MessageSummaryItems.BodyStructure | MessageSummaryItems.References;
    /// <summary>Бездействие дольше этого — повторное подключение «по требованию»: многие серверы
    /// обрывают простаивающие соединения, и проверять работоспособность нужно перед работой, а не после неё.</summary>
    private static readonly TimeSpan IdleReconnect = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Any SecurityMode other than SslTls and StartTls maps to a plain, unencrypted connection.
    /// </summary>
    private static SecureSocketOptions SocketOptions(SecurityMode m) => m switch
    {
        SecurityMode.SslTls => SecureSocketOptions.SslOnConnect,
        SecurityMode.StartTls => SecureSocketOptions.StartTls,
        _ => SecureSocketOptions.None
    };

    /// <summary>Открывает и авторизует соединение IMAP.</summary>
    private static async Task<ImapClient> ConnectImapAsync(Account a)
    {
        // A new client is created for every connect, because a disposed client is not reused.
        var client = new ImapClient { Timeout = TimeoutMs };
        // Server certificates are checked by CertificateValidator.Validate rather than by the
        // default validation.
        client.ServerCertificateValidationCallback = CertificateValidator.Validate;
        // If connect or authentication fails, the half-open client is disposed and the original
        // exception is rethrown, so RunAsync's retry filter and FriendlyError see the real cause.
        try
        {
            await client.ConnectAsync(a.ImapHost, a.ImapPort, SocketOptions(a.ImapSecurity));
            await client.AuthenticateAsync(a.LoginName, a.Password);
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// SMTP counterpart of ConnectImapAsync. SMTP connections are not pooled; SendAsync and
    /// TestAsync each open and close their own.
    /// </summary>
    private static async Task<SmtpClient> ConnectSmtpAsync(Account a)
    {
        var smtp = new SmtpClient { Timeout = TimeoutMs };
        smtp.ServerCertificateValidationCallback = CertificateValidator.Validate;
        try
        {
            await smtp.ConnectAsync(a.SmtpHost, a.SmtpPort, SocketOptions(a.SmtpSecurity));
            await smtp.AuthenticateAsync(a.LoginName, a.Password);
            return smtp;
        }
        catch
        {
            smtp.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Exceptions treated as a lost connection, which RunAsync retries on a new client.
    /// ImapCommandException, a server refusal, is not in this list and so propagates at once.
    /// </summary>
    private static bool IsConnectionError(Exception ex) =>
        ex is ServiceNotConnectedException or IOException or ImapProtocolException or
              System.Net.Sockets.SocketException;

    /// <summary>Yandex во время повторного входа отвечает временной ошибкой авторизации.</summary>
    private static bool IsTemporaryLoginError(Exception ex) =>
        ex is AuthenticationException && (ex.Message.Contains("internal server error", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("temporar", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("try again", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Central executor. It holds the session semaphore across connecting, the operation itself and
    /// every retry delay, so all operations on one session run strictly one after another. The
    /// delegate may be invoked up to three times, on a new client each time, so it must be able to
    /// start over from the beginning.
    /// </summary>
    private async Task<T> RunAsync<T>(Account a, Func<ImapClient, Task<T>> operation, bool reader = false)
    {
        // reader picks the "|read" session, which only GetContentAsync and DownloadAttachmentAsync
        // request.
        Session s = GetSession(a, reader);
        // No timeout and no cancellation: a caller waits for however long the previous operation
        // on this session takes.
        await s.Lock.WaitAsync();
        try
        {
            // Одно основное соединение на ящик: новое открывается только после разрыва или перед
            // работой после долгого молчания, которое почти всегда заканчивается обрывом.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // Example: if the last success was 6 minutes ago, that exceeds the 5-minute
                    // IdleReconnect, so the client is dropped and the next check reconnects.
                    if (s.Client != null && DateTime.Now - s.LastUsed > IdleReconnect)
                        s.Drop();
                    // Drop before connecting is harmless when Client is already null, and it
                    // disposes a client that is connected but no longer authenticated.
                    if (s.Client == null || !s.Client.IsConnected || !s.Client.IsAuthenticated)
                    {
                        s.Drop();
                        s.Client = await ConnectImapAsync(a);
                    }
                    // The operation gets the live client and must not keep it after returning,
                    // because another caller may drop or replace it.
                    T result = await operation(s.Client);
                    s.LastUsed = DateTime.Now;   // время отстоя считается с окончания работы
                    return result;
                }
                catch (Exception ex) when (attempt < 2 && (IsConnectionError(ex) || IsTemporaryLoginError(ex)))
                {
                    // Сервер оборвал соединение: пауза и новая попытка.
                    s.Drop();
                    // Backoff grows linearly: after attempt 0 the wait is 1500 ms, after attempt 1
                    // it is 3000 ms. A failure on attempt 2 fails the filter and leaves the loop
                    // with the original exception.
                    await Task.Delay(1500 * (attempt + 1));
                }
            }
        }
        finally
        {
            // Released in finally, so a thrown exception does not leave the session locked for
            // every later caller.
            s.Lock.Release();
        }
    }

    /// <summary>
    /// Adapter for operations that return no value; the true result is discarded. It always uses
    /// the main session, never the reader.
    /// </summary>
    private Task RunAsync(Account a, Func<ImapClient, Task> operation) =>
        RunAsync(a, async c => { await operation(c); return true; });

    /// <summary>Открывает папку, выполняет действие и закрывает её.</summary>
    private static async Task<T> InFolderAsync<T>(ImapClient c, string folderName, FolderAccess access,
        Func<IMailFolder, Task<T>> body)
    {
        // Resolves the folder by full name on the server before opening it.
        var folder = await c.GetFolderAsync(folderName);
        // Opened outside the try block, so a failed open has nothing to close.
        await folder.OpenAsync(access);
        try
        {
            return await body(folder);
        }
        finally
        {
            // Close errors are swallowed so they cannot replace the body's result or its original
            // exception.
            try { if (folder.IsOpen) await folder.CloseAsync(); } catch { }
        }
    }

    /// <summary>
    /// Lists selectable folders of all personal namespaces, assigns each special role (Sent, Trash
    /// and so on) to at most one folder, builds display names and reads message counts.
    /// </summary>
    public Task<List<FolderInfo>> GetFoldersAsync(Account a) => RunAsync(a, async c =>
    {
        // Папки всех личных пространств имён (у некоторых серверов их несколько).
        var all = new List<IMailFolder>();
        // If the server reports no personal namespaces, the list stays empty apart from the Inbox
        // inserted below.
        foreach (var ns in c.PersonalNamespaces)
            all.AddRange(await c.GetFoldersAsync(ns));
        // Входящие есть всегда — даже если сервер не отдал её в список.
        if (!all.Any(f => f.FullName.Equals(c.Inbox.FullName, StringComparison.OrdinalIgnoreCase)))
            all.Insert(0, c.Inbox);
        // A folder flagged NonExistent or NoSelect is dropped by the filter below, and duplicates
        // with the same FullName keep only their first occurrence.
        var result = new List<FolderInfo>();

        // Распознавание — сначала по атрибутам папки, потом по имени. Каждая роль занимается
        // один раз; лишние папки с той же ролью остаются обычными.
        var taken = new HashSet<FolderKind>();
        // Одна и та же папка может прийти несколько раз — берём один раз.
        var distinct = all.Where(f => (f.Attributes & (FolderAttributes.NonExistent | FolderAttributes.NoSelect)) == 0)
            .GroupBy(f => f.FullName).Select(g => g.First()).ToList();
        // Two passes: special-use attributes claim roles first over all folders, then names fill
        // the remaining roles. Example: "Sent" without attributes and "Отправленные" carrying
        // \Sent — the second gets Sent in pass one, and the first becomes Other because the role
        // is taken.
        var kinds = new Dictionary<IMailFolder, FolderKind>();
        foreach (var f in distinct)
        {
            var byAttr = KindByAttributes(f, c);
            // When the role is already taken, the folder is left out of kinds and falls through to
            // the name pass.
            if (byAttr.HasValue && taken.Add(byAttr.Value)) kinds[f] = byAttr.Value;
        }
        foreach (var f in distinct)
            if (!kinds.ContainsKey(f))
            {
                var byName = KindByName(f);
                // Other is never added to taken, so any number of folders can be Other, while a
                // name-derived role is granted only to the first unclaimed candidate in list
                // order.
                kinds[f] = byName != FolderKind.Other && taken.Add(byName) ? byName : FolderKind.Other;
            }

        foreach (var f in distinct)
        {
            var kind = kinds[f];
            var info = new FolderInfo
            {
                FullName = f.FullName,
                Kind = kind,
                DisplayName = DisplayName(f, kind)
            };
            // Applies only to folders left as Other. Because KindByName maps these names to Other,
            // a server outbox never takes a special role by name.
            if (kind == FolderKind.Other && f.Name.Trim().ToLowerInvariant() is "исходящие" or "outbox")
                info.DisplayName = "Исходящие на сервере";   // не путать с локальной папкой «Исходящие»
            try
            {
                // STATUS refusals leave Total and Unread at their defaults. Connection errors are
                // not caught here and propagate to RunAsync, which reruns the whole listing.
                await f.StatusAsync(StatusItems.Count | StatusItems.Unread);
                info.Total = f.Count;
                info.Unread = f.Unread;
            }
            catch (ImapCommandException) { /* без счётчиков — не критично */ }
            result.Add(info);
        }
        // Если разные папки получили одно отображаемое имя — в скобках показываем полный путь,
        // чтобы было понятно какую выбираешь.
        foreach (var clash in result.GroupBy(r => r.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                                    .Where(g => g.Count() > 1))
            foreach (var r in clash.Where(r => r.Kind != FolderKind.Other || r.FullName != r.DisplayName))
                if (!r.DisplayName.Equals(r.FullName, StringComparison.CurrentCultureIgnoreCase))
                    r.DisplayName += " (" + r.FullName + ")";
        // The returned list already has clashes resolved case-insensitively. Example: a Sent
        // folder with FullName "Sent Items" and a top-level Other folder named "Отправленные"
        // share one display name. The Other one is skipped because its FullName equals its display
        // name, and the Sent one becomes "Отправленные (Sent Items)".
        return result;
    });

    /// <summary>
    /// The match against the client's Inbox full name comes first. After that, the check order
    /// decides the role when a folder has several special-use attributes, e.g. Sent wins over
    /// Drafts. null means there is no special-use attribute.
    /// </summary>
    private static FolderKind? KindByAttributes(IMailFolder f, ImapClient c)
    {
        var attrs = f.Attributes;
        if (f.FullName.Equals(c.Inbox.FullName, StringComparison.OrdinalIgnoreCase) ||
            (attrs & FolderAttributes.Inbox) != 0) return FolderKind.Inbox;
        if ((attrs & FolderAttributes.Sent) != 0) return FolderKind.Sent;
        if ((attrs & FolderAttributes.Drafts) != 0) return FolderKind.Drafts;
        if ((attrs & FolderAttributes.Trash) != 0) return FolderKind.Trash;
        if ((attrs & FolderAttributes.Junk) != 0) return FolderKind.Junk;
        if ((attrs & FolderAttributes.Archive) != 0) return FolderKind.Archive;
        if ((attrs & FolderAttributes.All) != 0) return FolderKind.All;
        if ((attrs & FolderAttributes.Flagged) != 0) return FolderKind.Flagged;
        return null;
    }
    
    /// <summary>
    /// Compares the leaf Name, trimmed and lower-cased, so "INBOX/Sent Items" matches "sent items".
    /// It never yields Inbox, All or Flagged, which come only from attributes.
    /// </summary>
    private static FolderKind KindByName(IMailFolder f) =>
        f.Name.Trim().ToLowerInvariant() switch
        {
            "sent" or "sent items" or "sent messages" or "sent mail" or "отправленные" => FolderKind.Sent,
            "черновики" or "drafts" or "draft" => FolderKind.Drafts,
            "deleted items" or "удаленные" or "удалённые" or "trash" or "deleted" or
            "корзина" or "deleted messages" or "bin" => FolderKind.Trash,
            "spam" or "junk" or "спам" or "junk email" or "bulk mail" or "junk e-mail" or "нежелательная почта" => FolderKind.Junk,
            "архив" or "archive" or "archives" => FolderKind.Archive,
            // Локальную папку «Исходящие» не трогаем; серверную на ней не вычисляем по имени.
            "исходящие" or "outbox" => FolderKind.Other,
            _ => FolderKind.Other
        };

    /// <summary>
    /// Role folders get fixed Russian names. Other folders are shown as their path split on the
    /// folder's separator, or on '/' when the server reports '\0' as separator, with empty segments
    /// removed.
    /// </summary>
    private static string DisplayName(IMailFolder f, FolderKind kind)
    {
        switch (kind)
        {
            case FolderKind.Inbox: return "Входящие";
            case FolderKind.Sent: return "Отправленные";
            case FolderKind.Drafts: return "Черновики";
            case FolderKind.Trash: return "Корзина";
            case FolderKind.Junk: return "Спам";
            case FolderKind.Archive: return "Архив";
            case FolderKind.All: return "Вся почта";
            case FolderKind.Flagged: return "Помеченные";
        }
        // Подпапка показывается с родителем (INBOX.тест.вложенная → Входящие / тест / вложенная).
        // Системный префикс Gmail ([Gmail]/Все письма → Все письма) убираем.
        var parts = f.FullName.Split(f.DirectorySeparator == '\0' ? '/' : f.DirectorySeparator)
                              .Where(p => p.Length > 0).ToList();
        // Only a leading system segment is removed, and only when more segments follow, so a bare
        // "[Gmail]" keeps its name.
        if (parts.Count > 1 && parts[0] is "[Gmail]" or "[Google Mail]") parts.RemoveAt(0);
        // The leading INBOX segment is matched case-insensitively and replaced only when it has
        // subfolders; a lone "INBOX" would be a role folder anyway.
        if (parts.Count > 1 && parts[0].Equals("INBOX", StringComparison.OrdinalIgnoreCase))
            parts[0] = "Входящие";
        // Falls back to the folder's Name when every segment was empty.
        return parts.Count > 0 ? string.Join(" / ", parts) : f.Name;
    }

    /// <summary>Новая папка на сервере — в первом личном пространстве имён (или внутри INBOX,
    /// если сервер их не сообщил). Возвращает полный путь созданной папки.</summary>
    public Task<string> CreateFolderAsync(Account a, string name) => RunAsync(a, async c =>
    {
        // Uses the first personal namespace when the server reports one, otherwise the Inbox as
        // parent.
        var parent = c.PersonalNamespaces.Count > 0 ? c.GetFolder(c.PersonalNamespaces[0]) : c.Inbox;
        // The separator check stops a name such as "a/b" from creating a nested hierarchy. The
        // InvalidOperationException message reaches the user unchanged through FriendlyError.
        if (parent.DirectorySeparator != '\0' && name.Contains(parent.DirectorySeparator))
            throw new InvalidOperationException($"Название папки не должно содержать символ «{parent.DirectorySeparator}».");
        var created = await parent.CreateAsync(name, isMessageFolder: true);
        // A failed subscription does not undo creation; the created path is still returned.
        try { await created.SubscribeAsync(); } catch { }
        return created.FullName;
    });

    /// <summary>Удаляет папку вместе с письмами на сервере.</summary>
    public Task DeleteFolderAsync(Account a, string folderName) => RunAsync(a, async c =>
    {
        // Works without InFolderAsync: the folder is deleted rather than selected, and it is
        // closed first if this client has it open.
        var folder = await c.GetFolderAsync(folderName);
        if (folder.IsOpen) await folder.CloseAsync();
        try { await folder.UnsubscribeAsync(); } catch { }
        await folder.DeleteAsync();
    });

    /// <summary>
    /// Runs in two stages, each under its own RunAsync call: UIDs and counters, then summaries of
    /// the newest `limit` UIDs in chunks. The lock is released between the stages.
    /// </summary>
    public async Task<FolderSyncResult> SyncFolderAsync(Account a, string folderName, int limit,
        bool wantAllUids = false)
    {
        // Сначала список UID и счётчики, затем метаданные последних писем — кусками.
        var status = await RunAsync(a, c => InFolderAsync(c, folderName, FolderAccess.ReadOnly, async folder =>
        {
            // UIDs of every message in the folder, in the order the server returns them; sorting
            // happens below.
            var all = (await folder.SearchAsync(SearchQuery.All)).ToList();
            // Непрочитанных — отдельным поиском; → -1 если сервер его не примет.
            int unreadCount;
            // Any failure of the unseen search yields -1, which the caller below treats as
            // "unknown".
            try { unreadCount = (await folder.SearchAsync(SearchQuery.NotSeen)).Count; }
            catch { unreadCount = -1; }
            // UidValidity is returned so the caller can tell whether stored UIDs still refer to
            // the same messages; count is the folder's message count after opening.
            return (all, validity: folder.UidValidity, count: folder.Count, unreadCount);
        }));
        var uids = status.all;
        uint validity = status.validity;
        int total = status.count;
        int unread = status.unreadCount;
        // Keeps the highest UIDs. Example: 120 UIDs with limit 50 skip the lowest 70 and keep the
        // newest 50. With limit ≥ 120 every UID is kept.
        var wanted = uids.OrderBy(u => u.Id).Skip(Math.Max(0, uids.Count - limit)).ToList();
        var list = await FetchSummariesAsync(a, folderName, wanted);
        // The fallback counts only the downloaded summaries, so when limit is below the folder
        // size it can undercount.
        if (unread < 0)
            unread = list.Count(m => !m.Seen);   // резерв — по числу скачанных
        // Все UID папки — для проверки удалённых на сервере.
        var allUids = wantAllUids ? uids.Select(u => u.Id).ToHashSet() : null;
        // allUids stays null unless wantAllUids was requested, which avoids building a large set
        // when the caller does not need it.
        return new FolderSyncResult(list, validity, total, unread, allUids);
    }

    /// <summary>
    /// Each chunk is a separate RunAsync call that reopens the folder, so other operations on the
    /// account can run between chunks. Results keep chunk order.
    /// </summary>
    private async Task<List<MessageInfo>> FetchSummariesAsync(Account a, string folderName, List<UniqueId> uids)
    {
        var result = new List<MessageInfo>();
        for (int i = 0; i < uids.Count; i += FetchChunk)
        {
            var chunk = uids.Skip(i).Take(FetchChunk).ToList();
            var part = await RunAsync(a, c => InFolderAsync(c, folderName, FolderAccess.ReadOnly,
                async folder => (await folder.FetchAsync(chunk, SummaryItems)).Select(Map).ToList()));
            result.AddRange(part);
        }
        return result;
    }

    /// <summary>Оставляет на сервере только самые свежие <paramref name="keep"/> писем папки, остальные
    /// переносит в корзину (или удаляет окончательно, если корзины нет либо это она сама).
    /// При skipFlagged письма с флагом не трогает. Возвращает число убранных писем.</summary>
    public Task<int> KeepNewestOnServerAsync(Account a, string folderName, int keep, string trashFolder,
        bool skipFlagged = false) => RunAsync(a, c => InFolderAsync(c, folderName, FolderAccess.ReadWrite,
        async folder =>
        {
            // Порядок как в списке — по UID.
            var ordered = (await folder.SearchAsync(SearchQuery.All)).OrderBy(u => u.Id).ToList();
            // Nothing to trim when the folder holds at most `keep` messages.
            if (ordered.Count <= keep) return 0;
            // The oldest UIDs beyond keep. Example: 130 messages with keep 100 give the 30 lowest
            // UIDs.
            var old = ordered.Take(ordered.Count - keep).ToList();
            if (skipFlagged)
            {
                // Flagged messages are removed from the candidates, so the returned count is the
                // number actually removed. Example: 30 old messages, 5 flagged, returns 25.
                var flagged = (await folder.SearchAsync(SearchQuery.Flagged)).Select(u => u.Id).ToHashSet();
                old = old.Where(u => !flagged.Contains(u.Id)).ToList();
                if (old.Count == 0) return 0;
            }
            // Moves to trash only when a trash folder is given and is not the folder being
            // trimmed; otherwise the messages are deleted permanently.
            if (!string.IsNullOrEmpty(trashFolder) && trashFolder != folderName)
            {
                var trash = await c.GetFolderAsync(trashFolder);
                await MoveOrCopyAsync(c, folder, old, trash);
            }
            else
            {
                // The true argument requests a silent flag store. With UIDPLUS the expunge is
                // limited to these UIDs; a plain EXPUNGE removes every message in the folder that
                // carries \Deleted.
                await folder.AddFlagsAsync(old, MessageFlags.Deleted, true);
                if (c.Capabilities.HasFlag(ImapCapabilities.UidPlus))
                    await folder.ExpungeAsync(old);
                else
                    await folder.ExpungeAsync();
            }
            return old.Count;
        }));

    /// <summary>Сохраняет письмо целиком (.eml) в файл.</summary>
    public Task SaveRawAsync(Account a, string folderName, uint uid, string path) =>
        RunAsync(a, c => InFolderAsync(c, folderName, FolderAccess.ReadOnly, async folder =>
        {
            // Downloads the complete message, and creates the target directory before writing the
            // .eml file.
            var message = await folder.GetMessageAsync(new UniqueId(uid));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await message.WriteToAsync(path);
            return true;
        }));

    /// <summary>Скачивает порцию писем старше уже загруженных.</summary>
    public async Task<List<MessageInfo>> FetchOlderAsync(Account a, string folderName, uint beforeUid, int limit)
    {
        // Fetches every UID in the folder, then keeps the newest `limit` UIDs below beforeUid.
        // Example: UIDs 1–200, beforeUid 150, limit 50 gives 149 candidates, skips 99, and returns
        // UIDs 100–149.
        var uids = await RunAsync(a, c => InFolderAsync(c, folderName, FolderAccess.ReadOnly,
            async folder => (await folder.SearchAsync(SearchQuery.All)).ToList()));
        var wanted = uids.Where(u => u.Id < beforeUid).OrderBy(u => u.Id).Skip(Math.Max(0, uids.Where(u => u.Id < beforeUid).Count() - limit)).ToList();
        // An empty selection returns without a second round trip.
        return wanted.Count == 0 ? new List<MessageInfo>() : await FetchSummariesAsync(a, folderName, wanted);
    }

    /// <summary>
    /// Turns a fetched summary into a list row. Missing envelope fields become empty strings,
    /// missing flags become none, and a missing size becomes 0. The date is taken from the envelope
    /// date, then the internal date, then the current time, and is converted to local time.
    /// </summary>
    private static MessageInfo Map(IMessageSummary s)
    {
        var env = s.Envelope;
        var from = env?.From?.Mailboxes.FirstOrDefault();
        var flags = s.Flags ?? 0;
        int attachments = 0;
        // Attachments are counted only when the body structure was fetched; any error while
        // counting leaves 0.
        try { if (s.Body != null) attachments = s.Attachments.Count(); } catch { }
        return new MessageInfo
        {
            Uid = s.UniqueId.Id,
            MessageId = env?.MessageId,
            InReplyTo = env?.InReplyTo,
            References = s.References?.ToList() ?? new List<string>(),
            FromName = from?.Name ?? "",
            FromAddress = from?.Address ?? "",
            To = Names(env?.To),
            Cc = Names(env?.Cc),
            Subject = env?.Subject ?? "",
            Date = (env?.Date ?? s.InternalDate ?? DateTimeOffset.Now).LocalDateTime,
            Seen = flags.HasFlag(MessageFlags.Seen),
            Flagged = flags.HasFlag(MessageFlags.Flagged),
            Answered = flags.HasFlag(MessageFlags.Answered),
            AttachmentCount = attachments,
            Size = s.Size ?? 0
        };
    }

    /// <summary>
    /// Short form for list rows: display name, or the address when the name is blank.
    /// </summary>
    private static string Names(InternetAddressList? list) => list == null ? "" :
        string.Join(", ", list.Mailboxes.Select(m => string.IsNullOrWhiteSpace(m.Name) ? m.Address : m.Name));

    /// <summary>
    /// Full "Name &lt;address&gt;" form, which AddAddresses can parse back, so drafts loaded
    /// through LoadDraftAsync round-trip their recipients.
    /// </summary>
    private static string FullAddresses(InternetAddressList? list) => list == null ? "" :
        string.Join(", ", list.Mailboxes.Select(m =>
            string.IsNullOrWhiteSpace(m.Name) ? m.Address : $"{m.Name} <{m.Address}>"));

    /// <summary>
    /// Runs on the reader session. It fetches the envelope and structure, then only the text and
    /// HTML parts, and falls back to the whole message when neither part yields text. It also lists
    /// attachments and downloads those that autoDownload accepts.
    /// </summary>
    public Task<MessageContent> GetContentAsync(Account a, string folderName, uint uid, Func<AttachmentInfo, bool> autoDownload,
        string attachmentDir) => RunAsync(a, c => InFolderAsync(c, folderName, FolderAccess.ReadOnly, async folder =>
    {
        var id = new UniqueId(uid);
        // A UID that no longer exists produces an InvalidOperationException, whose message
        // FriendlyError shows unchanged.
        var summary = (await folder.FetchAsync(new[] { id }, MessageSummaryItems.Envelope | MessageSummaryItems.BodyStructure |
                MessageSummaryItems.UniqueId | MessageSummaryItems.InternalDate | MessageSummaryItems.References))
            .FirstOrDefault() ?? throw new InvalidOperationException("Письмо не найдено на сервере. Возможно, оно уже удалено или перемещено.");
        var from = summary.Envelope?.From?.Mailboxes.FirstOrDefault();
        var content = new MessageContent
        {
            Uid = uid, From = FullAddresses(summary.Envelope?.From),
            FromAddress = from?.Address ?? "", ReplyTo = FullAddresses(summary.Envelope?.ReplyTo),
            Sender = FullAddresses(summary.Envelope?.Sender),
            To = FullAddresses(summary.Envelope?.To), Cc = FullAddresses(summary.Envelope?.Cc),
            Subject = summary.Envelope?.Subject ?? "",
            Date = (summary.Envelope?.Date ?? summary.InternalDate ?? DateTimeOffset.Now).LocalDateTime,
            MessageId = summary.Envelope?.MessageId,
            References = summary.References?.ToList() ?? new List<string>()
        };
        string? text = null, html = null;
        // Each body part is downloaded separately, so large attachments are not transferred just
        // to read the text.
        if (summary.TextBody != null)
        {
            var part = await folder.GetBodyPartAsync(id, summary.TextBody);
            if (part is TextPart tp) text = tp.Text;
        }
        if (summary.HtmlBody != null)
        {
            var part = await folder.GetBodyPartAsync(id, summary.HtmlBody);
            if (part is TextPart tp) html = tp.Text;
        }
        // Если структура не дала текст — качаем письмо целиком и берём оттуда.
        if (text == null && html == null)
        {
            // Used only when the structure gave no readable text or HTML part.
            var full = await folder.GetMessageAsync(id);
            text = full.TextBody;
            html = full.HtmlBody;
        }
        content.Html = html;
        content.Render(text);
        // Attachments are added to content in the same order as this list, so parts[i] matches
        // content.Attachments[i] in the download loop below. Both lists must stay index-aligned.
        var parts = (summary.Body != null ? summary.Attachments.ToList() : new List<BodyPartBasic>());
        foreach (var part in parts)
            content.Attachments.Add(new AttachmentInfo
            {
                FileName = PartName(part),
                MimeType = part.ContentType?.MimeType ?? "application/octet-stream",
                Size = part.Octets,
                PartSpecifier = part.PartSpecifier ?? ""
            });
        // Автозагрузка вложений, которые разрешает autoDownload.
        for (int i = 0; i < content.Attachments.Count; i++)
        {
            var att = content.Attachments[i];
            if (!autoDownload(att)) continue;
            // A failed download is logged and leaves LocalPath unset; the loop goes on with the
            // remaining attachments.
            try { att.LocalPath = await DownloadPartAsync(folder, id, parts[i], att.FileName, attachmentDir); }
            catch (Exception ex) { Log.Error("Автозагрузка вложения", ex); }
        }
        return content;
    }), reader: true);

    /// <summary>
    /// Tries the Content-Disposition filename first, then the Content-Type name parameter, then a
    /// fixed Russian name that depends on whether the part is an embedded message.
    /// </summary>
    private static string PartName(BodyPartBasic part)
    {
        var name = part.ContentDisposition?.FileName;
        if (string.IsNullOrWhiteSpace(name))
            name = part.ContentType?.Name;
        if (string.IsNullOrWhiteSpace(name))
            name = (part.ContentType?.MimeType ?? "").Equals("message/rfc822", StringComparison.OrdinalIgnoreCase)
                ? "вложенное письмо.eml" : "вложение";
        return name;
    }

    /// <summary>
    /// Writes one body part into dir under a name cleaned by AppPaths.SafeFileName and placed by
    /// AppPaths.FreePath, and returns the path it wrote.
    /// </summary>
    private static async Task<string> DownloadPartAsync(IMailFolder folder, UniqueId id, BodyPartBasic part,
        string fileName, string dir)
    {
        Directory.CreateDirectory(dir);
        string path = AppPaths.FreePath(dir, AppPaths.SafeFileName(fileName));
        // The part is fetched before the file is created.
        var entity = await folder.GetBodyPartAsync(id, part);
        using var stream = File.Create(path);
        // A MimePart is decoded from its transfer encoding, an embedded message is written as a
        // complete message, and any other entity is written as it stands.
        if (entity is MimePart mime)
            await mime.Content.DecodeToAsync(stream);
        else if (entity is MessagePart message && message.Message != null)
            await message.Message.WriteToAsync(stream);
        else
            await entity.WriteToAsync(stream);
        return path;
    }

    /// <summary>
    /// Looks up the attachment again by PartSpecifier in a fresh body-structure fetch, so it works
    /// with only the AttachmentInfo the caller kept. It throws when the message or the part is no
    /// longer found.
    /// </summary>
    public Task<string> DownloadAttachmentAsync(Account a, string folderName, uint uid, AttachmentInfo att, string dir) =>
        RunAsync(a, c => InFolderAsync(c, folderName, FolderAccess.ReadOnly, async folder =>
        {
            var id = new UniqueId(uid);
            var summary = (await folder.FetchAsync(new[] { id }, MessageSummaryItems.UniqueId | MessageSummaryItems.BodyStructure)).FirstOrDefault()
                ?? throw new InvalidOperationException("Письмо не найдено на сервере.");
            var part = summary.Attachments.FirstOrDefault(p => p.PartSpecifier == att.PartSpecifier)
                ?? throw new InvalidOperationException("Вложение не найдено в письме.");
            return await DownloadPartAsync(folder, id, part, att.FileName, dir);
        }), reader: true);

    /// <summary>
    /// Seen and Flagged map directly; every other MailFlag value maps to Answered.
    /// </summary>
    private static MessageFlags ToFlags(MailFlag f) => f switch
    {
        MailFlag.Seen => MessageFlags.Seen,
        MailFlag.Flagged => MessageFlags.Flagged,
        _ => MessageFlags.Answered
    };

    private static List<UniqueId> Ids(IEnumerable<uint> uids) => uids.Select(u => new UniqueId(u)).ToList();

    public Task SetFlagAsync(Account a, string folderName, IList<uint> uids, MailFlag flag, bool on) => RunAsync(a, c =>
        InFolderAsync(c, folderName, FolderAccess.ReadWrite, async folder =>
        {
            // The true argument requests a silent store, so the server does not send back the
            // updated flags.
            if (on) await folder.AddFlagsAsync(Ids(uids), ToFlags(flag), true);
            else await folder.RemoveFlagsAsync(Ids(uids), ToFlags(flag), true);
            return true;
        }));

    public Task MarkAllReadAsync(Account a, string folderName) => RunAsync(a, c =>
        InFolderAsync(c, folderName, FolderAccess.ReadWrite, async folder =>
        {
            // Nothing is stored when the folder has no unseen messages.
            var unseen = await folder.SearchAsync(SearchQuery.NotSeen);
            if (unseen.Count > 0) await folder.AddFlagsAsync(unseen, MessageFlags.Seen, true);
            return true;
        }));

    /// <summary>Перемещает письма в другую папку; если сервер не дал — копирует и удаляет оригинал.</summary>
    public Task MoveAsync(Account a, string folderName, IList<uint> uids, string targetFolder) =>
        RunAsync(a, c => InFolderAsync(c, folderName, FolderAccess.ReadWrite, async folder =>
        {
            var target = await c.GetFolderAsync(targetFolder);
            await MoveOrCopyAsync(c, folder, Ids(uids), target);
            return true;
        }));

    /// <summary>Сервер может отказать в перемещении — тогда письма копируются, а в папке-источнике
    /// помечаются удалёнными и стираются окончательно.</summary>
    private static async Task MoveOrCopyAsync(ImapClient c, IMailFolder folder, IList<UniqueId> uids, IMailFolder target)
    {
        // Only a server refusal (ImapCommandException) falls back to copying. Connection errors
        // propagate to RunAsync, which reruns the whole operation on a new client.
        try { await folder.MoveToAsync(uids, target); return; }
        catch (ImapCommandException ex) { Log.Error("Перемещение отклонено сервером, копирование", ex); }
        await folder.CopyToAsync(uids, target);
        await folder.AddFlagsAsync(uids, MessageFlags.Deleted, true);
        // Same expunge rule as in KeepNewestOnServerAsync: with UIDPLUS only these UIDs are
        // removed, without it every message flagged \Deleted is removed.
        if (c.Capabilities.HasFlag(ImapCapabilities.UidPlus)) await folder.ExpungeAsync(uids);
        else await folder.ExpungeAsync();
    }

    /// <summary>UID писем папки, у которых адрес отправителя входит в набор.</summary>
    public Task<List<uint>> FindFromAsync(Account a, string folderName, IReadOnlyCollection<string> addresses) =>
        RunAsync(a, c => InFolderAsync(c, folderName, FolderAccess.ReadOnly, async folder =>
        {
            var wanted = addresses.Select(x => x.Trim().ToLowerInvariant()).Where(x => x.Length > 0).ToHashSet();
            var matched = new List<uint>();
            // Метаданные запрашиваются порциями по 200 UID.
            var all = await folder.SearchAsync(SearchQuery.All);
            // Envelopes are fetched 200 at a time within a single lock hold. Example: 450 messages
            // give batches of 200, 200 and 50.
            for (int i = 0; i < all.Count; i += 200)
            {
                var batch = all.Skip(i).Take(200).ToList();
                var items = await folder.FetchAsync(batch, MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope);
                foreach (var item in items)
                {
                    // Only the first From mailbox is compared, using the same normalisation as the
                    // wanted set.
                    string? addr = item.Envelope?.From?.Mailboxes.FirstOrDefault()?.Address?.Trim().ToLowerInvariant();
                    if (addr != null && wanted.Contains(addr)) matched.Add(item.UniqueId.Id);
                }
            }
            // Distinct guards against the server returning a UID more than once.
            return matched.Distinct().ToList();
        }));

    /// <summary>Перемещает все письма папки в другую. При skipFlagged письма с флагом пропускает.</summary>
    public Task MoveAllAsync(Account a, string folderName, string targetFolder, bool skipFlagged = false)
        => RunAsync(a, c => InFolderAsync(c, folderName, FolderAccess.ReadWrite, async folder =>
        {
            // With skipFlagged the server-side search already excludes flagged messages; an empty
            // result skips even resolving the target folder.
            var uids = await folder.SearchAsync(skipFlagged ? SearchQuery.NotFlagged : SearchQuery.All);
            if (uids.Count == 0) return true;
            var target = await c.GetFolderAsync(targetFolder);
            await MoveOrCopyAsync(c, folder, uids, target);
            return true;
        }));

    /// <summary>
    /// Three modes. uids null with skipFlagged removes everything except flagged messages; uids
    /// null alone empties the folder; otherwise only the listed UIDs are removed.
    /// </summary>
    public Task DeletePermanentlyAsync(Account a, string folderName, IList<uint>? uids, bool skipFlagged = false)
        => RunAsync(a, c => InFolderAsync(c, folderName, FolderAccess.ReadWrite, async folder =>
        {
            if (uids == null && skipFlagged)
            {
                // Все письма папки, кроме помеченных флагом.
                var rest = await folder.SearchAsync(SearchQuery.NotFlagged);
                if (rest.Count == 0) return true;
                await folder.AddFlagsAsync(rest, MessageFlags.Deleted, true);
                if (c.Capabilities.HasFlag(ImapCapabilities.UidPlus)) await folder.ExpungeAsync(rest);
                else await folder.ExpungeAsync();
                return true;
            }
            if (uids == null)
            {
                // Вся папка: пометить все на удаление и убрать одним махом (Expunge без аргументов).
                if (folder.Count > 0)
                {
                    // Every message in the folder carries \Deleted here, so a plain expunge
                    // removes exactly what was marked.
                    await folder.AddFlagsAsync(UniqueIdRange.All, MessageFlags.Deleted, true);
                    await folder.ExpungeAsync();
                }
                return true;
            }
            var ids = Ids(uids);
            await folder.AddFlagsAsync(ids, MessageFlags.Deleted, true);
            if (c.Capabilities.HasFlag(ImapCapabilities.UidPlus)) await folder.ExpungeAsync(ids);
            else await folder.ExpungeAsync();
            return true;
        }));

    public Task<List<MessageInfo>> SearchAsync(Account a, string folderName, string text, int limit) =>
        RunAsync(a, c => InFolderAsync(c, folderName, FolderAccess.ReadOnly, async folder =>
        {
            // По теме, отправителю и тексту письма.
            var query = SearchQuery.SubjectContains(text).Or(SearchQuery.FromContains(text)).Or(SearchQuery.BodyContains(text));
            var uids = await folder.SearchAsync(query);
            var wanted = uids.Skip(Math.Max(0, uids.Count - limit)).ToList();
            if (wanted.Count == 0) return new List<MessageInfo>();
            // Summaries are fetched in a single request here, without FetchChunk splitting.
            return (await folder.FetchAsync(wanted, SummaryItems)).Select(Map).ToList();
        }));

    // ------------------------------------------------------------------------
    // Отправка
    // ------------------------------------------------------------------------

    /// <summary>Проверяет адреса перед отправкой: каждая запись должна разбираться и все адреса в ней
    /// должны содержать «@». Возвращает сообщение об ошибке или null.</summary>
    public static string? ValidateAddresses(string? list)
    {
        // Returns a message for the first bad entry. An entry passes only when it parses to at
        // least one mailbox and every one of its mailboxes contains "@".
        foreach (string raw in AddressBook.SplitAddresses(list))
        {
            string one = raw.Trim();
            if (InternetAddressList.TryParse(one, out var parsed) && parsed.Mailboxes.Any() &&
                !parsed.Mailboxes.Any(m => !m.Address.Contains('@')))
                continue;
            return $"Неверный адрес: {one}";
        }
        return null;
    }

    /// <summary>Добавляет адреса из строки. При lenient неразборчивые записи пропускаются,
    /// иначе — FormatException.</summary>
    private static void AddAddresses(InternetAddressList target, string? list, bool lenient)
    {
        // Adds only the mailboxes of each parsed entry. In strict mode the first unparsable entry
        // aborts with FormatException, which FriendlyError shows as its message.
        foreach (string raw in AddressBook.SplitAddresses(list))
        {
            string one = raw.Trim();
            if (InternetAddressList.TryParse(one, out var parsed))
                target.AddRange(parsed.Mailboxes);
            else if (!lenient)
                throw new FormatException($"Неверный адрес: {one}");
        }
    }

    /// <summary>lenient — для черновика: битые адреса не мешают его сохранить.</summary>
    private static MimeMessage Build(Account a, OutgoingMessage m, bool lenient)
    {
        // Builds the outgoing MIME message. lenient is false for sending and true for drafts.
        var message = new MimeMessage();
        // Собственный Message-ID с доменом ящика — по нему потом ищется копия в «Отправленных».
        string domain = a.Email.Contains('@') ? a.Email[(a.Email.IndexOf('@') + 1)..] : "localhost";
        message.MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId(domain);
        // A null display name becomes empty, so From carries only the address.
        message.From.Add(new MailboxAddress(a.DisplayName ?? "", a.Email));
        AddAddresses(message.To, m.To, lenient); AddAddresses(message.Cc, m.Cc, lenient); AddAddresses(message.Bcc, m.Bcc, lenient);
        message.Subject = m.Subject ?? "";
        message.Date = DateTimeOffset.Now;
        if (!string.IsNullOrWhiteSpace(m.InReplyTo)) message.InReplyTo = m.InReplyTo;
        foreach (var r in m.References.Where(r => !string.IsNullOrWhiteSpace(r)))
            message.References.Add(r);

        // The plain-text body is always set. With AsHtml an HTML version derived from the same
        // text is added as well.
        var builder = new BodyBuilder { TextBody = m.Body ?? "" };
        if (m.AsHtml) builder.HtmlBody = TextToHtml(m.Body ?? "");
        foreach (var path in m.Attachments)
        {
            // Attachment paths that no longer exist are skipped without an error.
            if (!File.Exists(path)) continue;
            if (builder.Attachments.Add(path) is MimePart part)
            {
                // Имя файла кодируем по RFC 2047 — его понимают и старые почтовые клиенты.
                string fileName = Path.GetFileName(path);
                // The leaf file name is written to both the Content-Type name and the
                // Content-Disposition filename, and their parameters are then switched to RFC 2047
                // encoding.
                part.ContentType.Name = fileName;
                part.FileName = fileName;
                foreach (var p in part.ContentType.Parameters) p.EncodingMethod = ParameterEncodingMethod.Rfc2047;
                if (part.ContentDisposition != null)
                    foreach (var p in part.ContentDisposition.Parameters) p.EncodingMethod = ParameterEncodingMethod.Rfc2047;
            }
        }
        message.Body = builder.ToMessageBody();
        return message;
    }

    private static FormatOptions SendOptions()
    {
        // Cloned so the library-wide default stays unchanged. These options are used both for SMTP
        // sending and for IMAP appends.
        var options = FormatOptions.Default.Clone();
        options.ParameterEncodingMethod = ParameterEncodingMethod.Rfc2047;
        return options;
    }

    /// <summary>
    /// Converts plain text to HTML. Runs of lines starting with "&gt;" become one blockquote, with
    /// every leading "&gt;" and the spaces after it removed, so nested quote levels merge into one
    /// block. Example: "Hi\n&gt; a\n&gt;&gt; b\nBye" gives "Hi&lt;br&gt;", a blockquote with
    /// "a&lt;br&gt;b&lt;br&gt;", then "Bye&lt;br&gt;".
    /// </summary>
    private static string TextToHtml(string text)
    {
        var sb = new System.Text.StringBuilder("<html><body style=\"font-family:Segoe UI,Arial,sans-serif\">");
        bool inQuote = false;
        // CRLF is normalised first so no stray "\r" ends up inside the encoded lines.
        foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
        {
            bool quote = line.StartsWith(">");
            if (quote && !inQuote) { sb.Append("<blockquote style=\"border-left:2px solid #999;margin:0;padding-left:8px\">"); inQuote = true; }
            if (!quote && inQuote) { sb.Append("</blockquote>"); inQuote = false; }
            string visible = quote ? line.TrimStart('>').TrimStart() : line;
            sb.Append(System.Net.WebUtility.HtmlEncode(visible)).Append("<br>");
        }
        // Closes a quote block that runs to the end of the text.
        if (inQuote) sb.Append("</blockquote>");
        return sb.Append("</body></html>").ToString();
    }

    /// <summary>
    /// Strict Build, so a malformed recipient throws FormatException before any connection is made.
    /// Sending is not retried; on failure the exception propagates to the caller.
    /// </summary>
    public async Task SendAsync(Account a, OutgoingMessage m, string? sentFolder)
    {
        var message = Build(a, m, false);
        using (var smtp = await ConnectSmtpAsync(a))
        {
            await smtp.SendAsync(SendOptions(), message);
            // Disconnect errors are ignored because the message has already been accepted by then.
            try { await smtp.DisconnectAsync(true); } catch { }
        }
        // Копия в «Отправленные» — в фоне, чтобы не задерживать отправку.
        if (a.SaveSentCopy && !string.IsNullOrEmpty(sentFolder))
        {
            // The background task is not awaited, so its failures are only logged and never reach
            // the caller of SendAsync.
            string id = message.MessageId;
            _ = Task.Run(async () =>
            {
                await Task.Delay(5000);   // сервер успевает положить копию сам
                try
                {
                    // Goes through RunAsync on the main session, so it waits behind whatever
                    // operation currently holds that session.
                    await RunAsync(a, c => InFolderAsync(c, sentFolder!, FolderAccess.ReadWrite, async folder =>
                    {
                        // Если сервер уже сохранил копию сам — второй не добавляем.
                        if (!string.IsNullOrEmpty(id) && await AlreadySavedAsync(folder, id))
                            return true;
                        await folder.AppendAsync(SendOptions(), message, MessageFlags.Seen);
                        return true;
                    }));
                }
                catch (Exception ex) { Log.Error("Сохранение копии отправленного письма", ex); }
            });
        }
    }

    /// <summary>Есть ли уже копия в папке — поиском по Message-ID; если поиск не удался —
    /// по Message-ID последних писем.</summary>
    private static async Task<bool> AlreadySavedAsync(IMailFolder folder, string messageId)
    {
        // First tries a server-side header search. If that fails, it compares the Message-IDs of
        // the last 30 messages, ignoring angle brackets and case. Example: with 100 messages it
        // fetches sequence indexes 70 to the end.
        try
        {
            return (await folder.SearchAsync(SearchQuery.HeaderContains("Message-ID", messageId))).Count > 0;
        }
        catch (Exception ex) { Log.Error("Поиск копии отправленного письма", ex); }
        try
        {
            // Any failure in the fallback returns false, which means a copy is appended.
            if (folder.Count == 0) return false;
            int from = Math.Max(0, folder.Count - 30);
            var items = await folder.FetchAsync(from, -1, MessageSummaryItems.Envelope);
            return items.Any(i => string.Equals(i.Envelope?.MessageId?.Trim('<', '>'),
                messageId.Trim('<', '>'), StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) { Log.Error("Проверка копии отправленного письма", ex); return false; }
    }

    /// <summary>Сохранить черновик в папку Черновики на сервере: новая версия добавляется, старая
    /// (если это перезапись открытого черновика) удаляется с сервера. Возвращает UID на сервере.</summary>
    public Task<uint?> SaveDraftAsync(Account a, string draftsFolder, OutgoingMessage m) => RunAsync(a, async c =>
    {
        // Lenient Build keeps unparsable addresses from blocking the save. The new version is
        // appended first and the old UID is removed afterwards, so a failed removal leaves two
        // copies rather than none.
        var message = Build(a, m, true);
        var folder = await c.GetFolderAsync(draftsFolder);
        // The new UID is known only when the server reports it in the append response; otherwise
        // the method returns null.
        var uid = await folder.AppendAsync(SendOptions(), message, MessageFlags.Seen | MessageFlags.Draft);
        if (m.DraftUid.HasValue)
        {
            try
            {
                // Opened here directly rather than through InFolderAsync, because the append above
                // works without selecting the folder.
                await folder.OpenAsync(FolderAccess.ReadWrite);
                var old = new List<UniqueId> { new(m.DraftUid.Value) };
                await folder.AddFlagsAsync(old, MessageFlags.Deleted, true);
                if (c.Capabilities.HasFlag(ImapCapabilities.UidPlus)) await folder.ExpungeAsync(old);
                else await folder.ExpungeAsync();
                await folder.CloseAsync();
            }
            catch (Exception ex) { Log.Error("Удаление старого черновика", ex); }
        }
        return uid?.Id;
    });

    /// <summary>Черновик с сервера — в редактор для правки и повторной отправки.</summary>
    public Task<OutgoingMessage> LoadDraftAsync(Account a, string folderName, uint uid) =>
        RunAsync(a, c => InFolderAsync(c, folderName, FolderAccess.ReadOnly, async folder =>
    {
        // Downloads the whole draft. Recipients are kept in full "Name <address>" form, and the
        // body comes from the text part or, failing that, from converted HTML.
        var message = await folder.GetMessageAsync(new UniqueId(uid));
        var draft = new OutgoingMessage
        {
            AccountId = a.Id, To = FullAddresses(message.To), Cc = FullAddresses(message.Cc), Bcc = FullAddresses(message.Bcc),
            Subject = message.Subject ?? "", Body = Format.WindowsText(message.TextBody ?? (message.HtmlBody != null ? HtmlToText.Convert(message.HtmlBody) : "")),
            InReplyTo = message.InReplyTo, References = message.References.ToList(),
            DraftUid = uid
        };
        // The attachment directory is named after the draft's Id and is created only when a
        // MimePart attachment is found.
        string dir = Path.Combine(AppPaths.Temp, "draft-" + draft.Id);
        foreach (var entity in message.Attachments)
        {
            // Attachments that are not MimePart are skipped and are not carried into the editor.
            if (entity is not MimePart mime) continue;
            Directory.CreateDirectory(dir);
            string path = AppPaths.FreePath(dir, AppPaths.SafeFileName(mime.FileName ?? "вложение"));
            using var stream = File.Create(path);
            await mime.Content.DecodeToAsync(stream);
            draft.Attachments.Add(path);
        }
        return draft;
    }));

    /// <summary>
    /// Connects and authenticates both protocols outside the session cache. Any failure propagates
    /// unchanged for FriendlyError to translate.
    /// </summary>
    public static async Task TestAsync(Account a)
    {
        using (var imap = await ConnectImapAsync(a)) { await imap.DisconnectAsync(true); }
        using (var smtp = await ConnectSmtpAsync(a)) { await smtp.DisconnectAsync(true); }
    }

    /// <summary>Понятное пользователю описание ошибки вместо техничных английских текстов.</summary>
    public static string FriendlyError(Exception ex)
    {
        // Only one level of AggregateException is unwrapped.
        if (ex is AggregateException agg && agg.InnerException != null) ex = agg.InnerException;
        // The first matching case wins, so the order matters. Validation and "not found" texts
        // raised in this class are shown as they are, and anything unknown shows the raw exception
        // message.
        return ex switch
        {
            AuthenticationException =>
                "Не удалось войти в ящик: неверный логин или пароль. Для Яндекс, Mail.ru, Gmail и Рамблер нужен пароль приложения.",
            SslHandshakeException =>
                "Не удалось установить защищённое соединение: сертификат сервера не прошёл проверку.",
            System.Net.Sockets.SocketException =>
                "Не удалось подключиться к серверу. Проверьте подключение к интернету и адрес сервера.",
            TimeoutException or OperationCanceledException =>
                "Сервер не ответил вовремя. Попробуйте ещё раз.",
            ImapCommandException imap => "Сервер отклонил команду: " + imap.ResponseText,
            SmtpCommandException smtp => "Сервер отправки отклонил письмо: " + smtp.Message,
            FolderNotFoundException => "Папка не найдена на сервере. Обновите список папок.",
            FormatException f => f.Message,
            InvalidOperationException io => io.Message,
            _ => ex.Message
        };
    }
}
