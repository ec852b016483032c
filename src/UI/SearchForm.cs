/*
 * Searches messages already loaded in memory and lists the hits. The scope box picks the current
 * folder, every folder of the current account, or every folder of every account in main. Find runs
 * Match over those messages and can add server hits for the current folder. It sorts the hits
 * newest first and keeps them in found, and row i of results always shows found[i]. OpenSelected,
 * Neighbor and Select rely on that index match, so found and results must be refilled together.
 */
using DalteRix.Core;
using DalteRix.Mail;

namespace DalteRix.UI;

/// <summary>
/// Поиск по письмам в памяти программы. Поиск на сервере используется только для текущей папки и только если это
/// включено явно.
/// </summary>
public sealed class SearchForm : BaseForm, IMessageNavigator
{
	private readonly MainForm main;
	private readonly MessageRef? context;
	private readonly AccountState? state;
	private readonly TextBox query = new();
	private readonly ComboBox scope = new() { DropDownStyle = ComboBoxStyle.DropDownList };
	private readonly CheckBox server = new() { Text = "Искать также в тексте писем на сервере (&T)", AutoSize = true };
	private readonly ListBox results = new() { IntegralHeight = false };
	private readonly Button find;
	/// <summary>
	/// Holds the hits in the same order as the rows of results; placeholder rows have no entry
	/// here.
	/// </summary>
	private List<MessageRef> found = [];

	private SearchForm(MainForm main, AccountState? state, FolderInfo? folder)
	{
		this.main = main;
		this.state = state;
		// The empty MessageInfo is never read; only context.State and context.Folder are used, by
		// scope 0 and the server search.
		if (state is not null && folder is not null) context = new MessageRef(state, folder, new MessageInfo());
		Text = "Поиск писем";
		Size = new Size(760, 600);
		MinimizeBox = false;

		scope.Items.Add(folder is not null ? "Текущая папка: " + folder.DisplayName : "Текущая папка (не выбрана)");
		scope.Items.Add(state is not null ? "Все загруженные папки ящика " + state.Account.Email : "Текущий ящик (не выбран)");
		scope.Items.Add("Все загруженные письма во всех ящиках");
		// With no folder, the default is all loaded messages; scope 1 can still be chosen without
		// an account and then falls to the all-accounts case in Find.
		scope.SelectedIndex = folder is not null ? 0 : 2;

		var grid = new FieldGrid();
		grid.Add("Что искать (&F)", query);
		grid.Add("Где искать (&W)", scope);
		grid.AddWide(server);
		find = Ui.Button("Найти (&N)", (_, _) => Find());
		grid.AddWide(Ui.ButtonRow(find));
		grid.Add("Результаты (&R)", results, fill: true);
		var open = Ui.Button("Открыть письмо (&O)", (_, _) => OpenSelected());
		var close = Ui.Button("Закрыть", (_, _) => Close());
		grid.AddWide(Ui.ButtonRow(open, close));
		Controls.Add(grid);
		AcceptButton = find;
		CancelButton = close;
		Ui.AutoTabOrder(this);

		results.Items.Add("Введите текст и нажмите Enter");
		// Marking Enter as an input key lets KeyDown below open the message instead of the
		// AcceptButton starting a new search.
		results.PreviewKeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) e.IsInputKey = true; };
		results.KeyDown += (_, e) =>
		{
			if (e.KeyCode != Keys.Enter) return;
			e.Handled = e.SuppressKeyPress = true;
			OpenSelected();
		};
		results.DoubleClick += (_, _) => OpenSelected();
	}

	private async void Find()
	{
		var text = query.Text.Trim();
		if (text.Length == 0) { query.Focus(); Say("Введите текст для поиска"); return; }
		// Disabled across the await so a second Enter cannot start an overlapping search; the
		// finally block re-enables it even after an error.
		find.Enabled = false;
		try
		{
			// When scope 0 or 1 is chosen but its folder or account is missing, the guard fails
			// and the default arm searches every account.
			IEnumerable<(AccountState State, FolderInfo Folder)> scopeFolders = scope.SelectedIndex switch
			{
				0 when context is not null => (IEnumerable<(AccountState State, FolderInfo Folder)>)[(context.State, context.Folder)],
				1 when state is not null => state.Folders.Select(f => (state, f)),
				_ => main.States.SelectMany(s => s.Folders.Select(f => (s, f))),
			};
			var local = new List<MessageRef>();
			foreach (var source in scopeFolders)
				foreach (var msg in source.Folder.Messages)
					if (Match(msg, text)) local.Add(new MessageRef(source.State, source.Folder, msg));
			// Сервер проверяется только если отдельно включена проверка текста на сервере.
			if (server.Checked && scope.SelectedIndex == 0 && context is not null && !context.Folder.IsLocal)
			{
				Say("Поиск на сервере");
				// Server hits are capped at the messages-per-folder setting. A UID already found
				// locally in this folder is skipped, and a hit whose UID is loaded uses the loaded
				// MessageInfo.
				foreach (var msg in await main.Mail.SearchAsync(context.State.Account, context.Folder.FullName, text, AppSettings.Current.MessagesPerFolder))
					if (!local.Any(r => r.Message.Uid == msg.Uid && r.Folder == context.Folder))
						local.Add(new MessageRef(context.State, context.Folder, context.Folder.Messages.FirstOrDefault(x => x.Uid == msg.Uid) ?? msg));
			}
			found = [.. local.OrderByDescending(r => r.Message.Date)];
			results.BeginUpdate();
			results.Items.Clear();
			foreach (var item in found)
				results.Items.Add($"{(item.Message.Seen ? "" : "непрочитано, ")}{item.Message.Sender}, {item.Message.SubjectText}, {Format.ShortDate(item.Message.Date)}, {item.Folder.DisplayName}, {item.State.Account.Email}");
			if (found.Count == 0) results.Items.Add("Ничего не найдено");
			// Index 0 exists even with no hits, because the nothing-found row was just added.
			results.SelectedIndex = 0;
			results.EndUpdate();
			results.Focus();
			Say(found.Count == 0 ? "Ничего не найдено" : "Найдено: " + Format.Letters(found.Count));
		}
		catch (Exception ex)
		{
			Log.Error("Поиск", ex);
			Ui.Error(this, MailManager.FriendlyError(ex));
		}
		finally { find.Enabled = true; }
	}

	/// <summary>
	/// The sender address is compared ordinally, and the other fields use current-culture rules;
	/// all comparisons ignore case.
	/// </summary>
	private static bool Match(MessageInfo m, string q) =>
		m.Subject.Contains(q, StringComparison.CurrentCultureIgnoreCase) || m.FromName.Contains(q, StringComparison.CurrentCultureIgnoreCase)
		|| m.FromAddress.Contains(q, StringComparison.OrdinalIgnoreCase) || m.To.Contains(q, StringComparison.CurrentCultureIgnoreCase);

	private void OpenSelected()
	{
		var index = results.SelectedIndex;
		// Placeholder rows have an index but found is empty, so index >= found.Count rejects them.
		if (index < 0 || index >= found.Count) { Say("Письмо не выбрано"); return; }
		main.OpenMessage(found[index], this);
	}

	public MessageRef? Neighbor(MessageRef current, int direction)
	{
		var position = found.FindIndex(r => r.Message == current.Message);
		var index = position + direction;
		// If current is not in found, position is -1 and null is returned; with 5 hits, position 4
		// plus direction 1 gives 5, so null again.
		if (position < 0 || index < 0 || index >= found.Count) return null;
		// Moving the row keeps the list in step when the message viewer steps through hits.
		if (!IsDisposed && index < results.Items.Count) results.SelectedIndex = index;
		return found[index];
	}

	public void Select(MessageRef r)
	{
		var index = found.FindIndex(x => x.Message == r.Message);
		if (!IsDisposed && index >= 0 && index < results.Items.Count) results.SelectedIndex = index;
	}

	/// <summary>
	/// Shown modeless with main as owner, so the main window stays usable.
	/// </summary>
	public static void Open(MainForm main, AccountState? state, FolderInfo? folder) => new SearchForm(main, state, folder).Show(main);
}
