/*
 * Lists every action that can have a key combination, grouped by the window it works in, each with
 * its default keys. Get resolves the keys actually in effect: a value stored in settings wins over
 * the table default. Find, the text helpers and HelpText all go through Get, so a user override
 * shows up in conflict checks, button captions and help alike. HelpText also pulls in template and
 * account key bindings so the help lists every binding in one place.
 */
using System.Text;
using System.Windows.Forms;

namespace DalteRix.Core;

/// <summary>
/// The order of All is the order actions appear in the help text. It also decides which id Find
/// reports first. Ids are unique, but the same keys may repeat across scopes, as main.reply and
/// msg.reply both do with Ctrl+R.
/// </summary>
public static class Hotkeys
{
	/// <summary>Действия. Раздел — то окно, в котором действие работает.</summary>
	public static readonly HotkeyDef[] All = new[]
	{
		new HotkeyDef("main.new", HotkeyScope.Main, "Написать новое письмо", Keys.Control | Keys.N),
		new HotkeyDef("main.refreshAll", HotkeyScope.Main, "Обновить сообщения во всех ящиках", Keys.F5),
		new HotkeyDef("main.refreshFolder", HotkeyScope.Main, "Обновить текущую папку", Keys.Control | Keys.F5),
		new HotkeyDef("main.reply", HotkeyScope.Main, "Ответить", Keys.Control | Keys.R),
		new HotkeyDef("main.replyQuote", HotkeyScope.Main, "Ответить с цитатой", Keys.Control | Keys.Q),
		new HotkeyDef("main.replyAll", HotkeyScope.Main, "Ответить всем", Keys.Control | Keys.Shift | Keys.R),
		new HotkeyDef("main.forward", HotkeyScope.Main, "Переслать", Keys.Control | Keys.L),
		new HotkeyDef("main.delete", HotkeyScope.Main, "Удалить письмо", Keys.Delete),
		new HotkeyDef("main.spam", HotkeyScope.Main, "Переместить в спам или вернуть из спама", Keys.Control | Keys.J),
		new HotkeyDef("main.move", HotkeyScope.Main, "Переместить письмо в папку", Keys.Control | Keys.Shift | Keys.M),
		new HotkeyDef("main.toggleRead", HotkeyScope.Main, "Отметить прочитанным или непрочитанным", Keys.Control | Keys.U),
		new HotkeyDef("main.saveMessage", HotkeyScope.Main, "Сохранить письмо", Keys.Control | Keys.Shift | Keys.S),
		new HotkeyDef("main.toggleFlag", HotkeyScope.Main, "Пометить письмо или снять пометку", Keys.Control | Keys.K),
		new HotkeyDef("main.markFolderRead", HotkeyScope.Main, "Отметить все письма в папке прочитанными", Keys.Control | Keys.Shift | Keys.U),
		new HotkeyDef("main.nextUnread", HotkeyScope.Main, "Перейти к следующему непрочитанному письму", Keys.Control | Keys.Shift | Keys.N),
		new HotkeyDef("main.search", HotkeyScope.Main, "Поиск писем", Keys.Control | Keys.F),
		new HotkeyDef("main.addressBook", HotkeyScope.Main, "Адресная книга", Keys.Control | Keys.Shift | Keys.B),
		new HotkeyDef("main.summary", HotkeyScope.Main, "Сводка по непрочитанным письмам", Keys.Control | Keys.I),
		new HotkeyDef("main.status", HotkeyScope.Main, "Прочитать строку состояния", Keys.Control | Keys.Shift | Keys.I),
		new HotkeyDef("main.settings", HotkeyScope.Main, "Открыть настройки", Keys.Control | Keys.P),
		new HotkeyDef("msg.reply", HotkeyScope.Message, "Ответить", Keys.Control | Keys.R),
		new HotkeyDef("msg.replyAll", HotkeyScope.Message, "Ответить всем", Keys.Control | Keys.Shift | Keys.R),
		new HotkeyDef("msg.forward", HotkeyScope.Message, "Переслать", Keys.Control | Keys.L),
		new HotkeyDef("msg.delete", HotkeyScope.Message, "Удалить письмо", Keys.Delete),
		new HotkeyDef("msg.spam", HotkeyScope.Message, "Переместить в спам", Keys.Control | Keys.J),
		new HotkeyDef("msg.move", HotkeyScope.Message, "Переместить письмо в папку", Keys.Control | Keys.Shift | Keys.M),
		new HotkeyDef("msg.next", HotkeyScope.Message, "Следующее письмо", Keys.Control | Keys.PageDown),
		new HotkeyDef("msg.prev", HotkeyScope.Message, "Предыдущее письмо", Keys.Control | Keys.PageUp),
		new HotkeyDef("msg.toggleRead", HotkeyScope.Message, "Отметить непрочитанным", Keys.Control | Keys.U),
		new HotkeyDef("msg.saveMessage", HotkeyScope.Message, "Сохранить письмо", Keys.Control | Keys.Shift | Keys.S),
		new HotkeyDef("msg.saveAll", HotkeyScope.Message, "Сохранить все вложения", Keys.Control | Keys.S),
		new HotkeyDef("msg.browser", HotkeyScope.Message, "Открыть письмо в браузере", Keys.Control | Keys.B),
		new HotkeyDef("msg.replyQuote", HotkeyScope.Message, "Ответить с цитатой (выделенного текста или всего письма)",
			Keys.Control | Keys.Q),
		new HotkeyDef("msg.find", HotkeyScope.Message, "Найти в тексте письма", Keys.Control | Keys.F),
		new HotkeyDef("msg.links", HotkeyScope.Message, "Список ссылок в письме", Keys.Control | Keys.K),
		new HotkeyDef("msg.findNext", HotkeyScope.Message, "Найти далее", Keys.F3),
		new HotkeyDef("msg.headers", HotkeyScope.Message, "Перейти к сведениям о письме", Keys.Control | Keys.D1),
		new HotkeyDef("msg.body", HotkeyScope.Message, "Перейти к тексту письма", Keys.Control | Keys.D2),
		new HotkeyDef("msg.attachments", HotkeyScope.Message, "Перейти к вложениям", Keys.Control | Keys.D3),
		new HotkeyDef("compose.send", HotkeyScope.Compose, "Отправить письмо", Keys.Control | Keys.Enter),
		new HotkeyDef("compose.attach", HotkeyScope.Compose, "Прикрепить файл", Keys.Control | Keys.Shift | Keys.A),
		new HotkeyDef("compose.addressBook", HotkeyScope.Compose, "Адресная книга", Keys.Control | Keys.Shift | Keys.B),
		new HotkeyDef("compose.draft", HotkeyScope.Compose, "Сохранить черновик", Keys.Control | Keys.S),
		new HotkeyDef("compose.smiley", HotkeyScope.Compose, "Вставить смайлик", Keys.Control | Keys.Shift | Keys.E),
	};

	/// <summary>
	/// The discard arm covers Compose and any other value, so every scope gets a title.
	/// </summary>
	public static string ScopeTitle(HotkeyScope scope) => scope switch
	{
		HotkeyScope.Main => "Главное окно",
		HotkeyScope.Message => "Окно письма",
		_ => "Окно нового письма",
	};

	/// <summary>Назначенная клавиша действия (как в настройках, так и заданная по умолчанию).</summary>
	public static Keys Get(string id, AppSettings? settings = null)
	{
		// Callers that pass no settings read the current global settings. Find and Text rely on
		// this and never pass their own.
		settings ??= AppSettings.Current;
		// A stored override wins even when it is 0. (Keys)0 is Keys.None, so an action the user
		// unassigned stays unassigned instead of falling back to its default.
		if (settings.Hotkeys.TryGetValue(id, out int keys))
			return (Keys)keys;
		// An id missing from both settings and All yields Keys.None, the same as an unassigned
		// action.
		return All.FirstOrDefault(h => h.Id == id)?.Default ?? Keys.None;
	}

	/// <summary>Действие (в том же окне), которому уже назначены эти клавиши.</summary>
	public static string? Find(HotkeyScope scope, Keys keys)
	{
		// Without this guard every unassigned action in the scope would match, and an empty
		// combination would look like a conflict.
		if (keys == Keys.None)
			return null;
		// Only actions in the same scope count as conflicts. The first match in All order is
		// returned, or null if nothing matches.
		foreach (var h in All)
			if (h.Scope == scope && Get(h.Id) == keys)
				return h.Id;
		return null;
	}

	/// <summary>Описание клавиш, для вывода в сообщениях.</summary>
	public static string Text(string id) => ToText(Get(id));

	/// <summary>Описание клавиш для показа на кнопке и в подсказке.</summary>
	public static string ShortcutText(string id)
	{
		// ShortcutText gives an empty string for unassigned keys, so a caption shows nothing. Text
		// passes them to ToText, which gives the not-assigned label.
		Keys keys = Get(id);
		return keys == Keys.None ? "" : ToText(keys);
	}

	/// <summary>Клавиши — как в надписи рядом с полем ввода в окне настроек.</summary>
	public static string ToText(Keys keys)
	{
		// Keys.None gets a fixed label instead of a key name.
		if (keys == Keys.None)
			return "не назначено";
		List<string> parts = new();
		// Modifiers always come in the order Ctrl, Shift, Alt, whatever order they were combined
		// in. Keys.Control | Keys.Shift | Keys.R gives "Ctrl+Shift+R".
		if ((keys & Keys.Control) != 0)
			parts.Add("Ctrl");
		if ((keys & Keys.Shift) != 0)
			parts.Add("Shift");
		if ((keys & Keys.Alt) != 0)
			parts.Add("Alt");
		// Masking with KeyCode strips the modifier bits, leaving only the main key for KeyName.
		Keys key = keys & Keys.KeyCode;
		parts.Add(KeyName(key));
		return string.Join("+", parts);
	}

	/// <summary>
	/// The explicit arms show digit and punctuation keys as the character itself, so Keys.D1
	/// becomes "1". They also pin the name of keys whose enum value has more than one name.
	/// Numeric-keypad keys are computed by offset: NumPad7 is 7 past NumPad0, giving "Num 7".
	/// Anything else falls back to the enum name, so F5 stays "F5".
	/// </summary>
	private static string KeyName(Keys key) => key switch
	{
		Keys.D0 => "0",
		Keys.D1 => "1",
		Keys.D2 => "2",
		Keys.D3 => "3",
		Keys.D4 => "4",
		Keys.D5 => "5",
		Keys.D6 => "6",
		Keys.D7 => "7",
		Keys.D8 => "8",
		Keys.D9 => "9",
		Keys.OemPeriod => ".",
		Keys.OemMinus => "-",
		Keys.Oemplus => "=",
		Keys.OemSemicolon => ";",
		Keys.Oemcomma => ",",
		Keys.OemQuestion => "/",
		Keys.Oemtilde => "`",
		Keys.OemOpenBrackets => "[",
		Keys.OemCloseBrackets => "]",
		Keys.OemPipe => "\\",
		Keys.OemQuotes => "'",
		Keys.Delete => "Delete",
		Keys.Back => "Backspace",
		Keys.PageUp => "PageUp",
		Keys.PageDown => "PageDown",
		Keys.Return => "Enter",
		Keys.Up => "Стрелка вверх",
		Keys.Down => "Стрелка вниз",
		Keys.Left => "Стрелка влево",
		Keys.Right => "Стрелка вправо",
		Keys.Space => "Пробел",
		>= Keys.NumPad0 and <= Keys.NumPad9 => "Num " + ((int)key - (int)Keys.NumPad0).ToString(),
		_ => key.ToString(),
	};

	/// <summary>Текст справки: вкладки главного окна, горячие клавиши всех окон, шаблоны и ящики.</summary>
	public static string HelpText(IReadOnlyList<string> tabs)
	{
		StringBuilder sb = new();
		sb.AppendLine("Вкладки главного окна:");
		// Only the first nine tabs are listed, since Alt+1 through Alt+9 are the only digit
		// shortcuts. Tab index 0 is shown as Alt+1.
		for (int i = 0; i < tabs.Count && i < 9; i++)
			sb.AppendLine($"  {tabs[i]} — Alt+{i + 1}");
		sb.AppendLine("  Стрелки вправо и влево — переход между вкладками, стрелка вниз — открыть вкладку");
		sb.AppendLine();
		// Scopes are written in this fixed order, not in enum order. Each action line goes through
		// Text, so an unassigned action shows the not-assigned label rather than being dropped.
		foreach (var scope in new[] { HotkeyScope.Main, HotkeyScope.Message, HotkeyScope.Compose })
		{
			sb.AppendLine(ScopeTitle(scope) + ":");
			foreach (var h in All.Where(h => h.Scope == scope))
				sb.AppendLine($"  {h.Title} — {Text(h.Id)}");
			sb.AppendLine();
		}
		// Indices are kept instead of the template objects because Templates.Name takes an index.
		// A template is listed only if it has a nonzero key and is not empty.
		List<int> templates = Enumerable.Range(0, Templates.Count).Where(i => Templates.All[i].Key != 0 && !Templates.All[i].IsEmpty).ToList();
		// The heading is written only when at least one template qualifies, so the help never
		// shows an empty section. The same holds for the accounts section below.
		if (templates.Count > 0)
		{
			sb.AppendLine("Шаблоны (в тексте письма):");
			foreach (int i in templates)
				sb.AppendLine($"  {Templates.Name(i)} — {ToText((Keys)Templates.All[i].Key)}");
			sb.AppendLine();
		}
		// Accounts without an assigned hotkey are left out. The hotkey is looked up again when
		// each line is written.
		var accounts = AccountStore.Accounts.Where(a => AccountHotkeys.Get(a) != Keys.None).ToList();
		if (accounts.Count > 0)
		{
			sb.AppendLine("Переход к ящикам:");
			foreach (var account in accounts)
				sb.AppendLine($"  {account} — {ToText(AccountHotkeys.Get(account))}");
			sb.AppendLine();
		}
		// The navigation section is fixed text that does not depend on settings. It always closes
		// the help, after the optional sections.
		sb.AppendLine("Навигация:");
		sb.AppendLine("  Стрелки вверх и вниз, Home, End — переход внутри одного уровня: по ящикам, папкам или письмам");
		sb.AppendLine("  Стрелка вправо — развернуть ящик, папку, цепочку или письмо");
		sb.AppendLine("  Tab на письме — перейти к тексту письма, Shift+Tab — вернуться к письму");
		sb.AppendLine("  Стрелка влево — перейти к заголовку, повторное нажатие сворачивает его");
		sb.AppendLine("  Enter — открыть письмо");
		sb.AppendLine("  Shift+Пробел — выделить письмо или цепочку (или снять выделение), Escape — снять выделение со всех, Delete — удалить выделенные");
		sb.AppendLine("  Клавиша контекстного меню или Shift+F10 — действия с письмом или папкой");
		sb.AppendLine("  Контекстное меню в тексте письма — ответ с цитатой, поиск, ссылки и адреса");
		sb.AppendLine("  Escape в поле ввода — выйти из поля к кнопкам окна");
		sb.AppendLine("  Стрелки на кнопках — переход между кнопками");
		sb.AppendLine("  Alt+F4 — закрыть окно");
		return sb.ToString();
	}
}

/// <summary>Действие с сочетанием клавиш: код, окно, название и сочетание по умолчанию.</summary>
public sealed record HotkeyDef(string Id, HotkeyScope Scope, string Title, Keys Default);
