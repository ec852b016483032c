using DalteRix.Core;

namespace DalteRix.UI;

/// <summary>
/// Окно настроек: дерево разделов.
/// </summary>
public sealed class SettingsForm : BaseForm
{
	private readonly SettingsModel model;
	private readonly NativeTreeView tree = new() { HideSelection = false, ShowLines = true };

	public SettingsForm(MainForm main, SettingsSection? section)
	{
		model = new SettingsModel(main, () => this, Rebuild);
		Text = "Настройки";
		Size = new Size(720, 600);
		MinimizeBox = false;

		var grid = new FieldGrid();
		grid.Add("Разделы настроек", tree, fill: true);
		var close = Ui.Button("Закрыть", (_, _) => Close());
		grid.AddWide(Ui.ButtonRow(close));
		Controls.Add(grid);
		CancelButton = close;
		Ui.AutoTabOrder(this);

		Fill(tree.Nodes, model.Build(), "");
		tree.KeyDown += Tree_KeyDown;
		TreeEventFilter.Attach(tree);
		tree.NodeMouseDoubleClick += (_, e) => ActivateNode(e.Node);
		Shown += (_, _) =>
		{
			var node = section is null ? null : tree.Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Tag is SettingsNode m && m.Section == section);
			node?.Expand();
			node ??= tree.Nodes.Count > 0 ? tree.Nodes[0] : null;
			if (node is not null) tree.SelectedNode = node;
			tree.Focus();
		};
	}

	private static void Fill(TreeNodeCollection target, List<SettingsNode> nodes, string parentPath)
	{
		foreach (var node in nodes)
		{
			// Example: a root with Id "a" and its child "b" get names "/a" and "/a/b". Id is Key,
			// else Title, so siblings with equal Ids share a name.
			var path = parentPath + "/" + node.Id;
			var treeNode = new TreeNode(node.Text()) { Tag = node, Name = path };
			target.Add(treeNode);
			if (node.Children is not null) Fill(treeNode.Nodes, node.Children, path);
		}
	}

	private void Rebuild(string? selectKey)
	{
		if (IsDisposed) return;
		// Развёрнутость ветвей и выделение сохраняются: перестроение каждого дерева при сохранении настроек
		// выглядело как сброс окна к началу.
		var expanded = new HashSet<string>();
		// Expanded names and the selection are read before the nodes are cleared.
		Collect(tree.Nodes);
		var selected = tree.SelectedNode?.Name;
		tree.BeginUpdate();
		tree.Nodes.Clear();
		Fill(tree.Nodes, model.Build(), "");
		Restore(tree.Nodes);
		// Selection order: the requested key, then the previously selected path, then the Accounts
		// section, else none.
		var node = selectKey is null ? null : FindByKey(tree.Nodes, selectKey);
		node ??= selected is null ? null : tree.Nodes.Find(selected, true).FirstOrDefault();
		node ??= tree.Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Tag is SettingsNode m && m.Section == SettingsSection.Accounts);
		void Collect(TreeNodeCollection target)
		{
			foreach (TreeNode n in target)
			{
				if (n.IsExpanded) expanded.Add(n.Name);
				Collect(n.Nodes);
			}
		}
		void Restore(TreeNodeCollection target)
		{
			foreach (TreeNode n in target)
			{
				if (expanded.Contains(n.Name)) n.Expand();
				Restore(n.Nodes);
			}
		}

		// Only the direct parent is expanded so the selected node shows.
		if (node?.Parent is not null) node.Parent.Expand();
		tree.EndUpdate();
		if (node is not null) tree.SelectedNode = node;
	}

	/// <summary>После действия узла обновляются подписи: меняются только те, что стали другими.</summary>
	private void RefreshTexts(TreeNodeCollection target)
	{
		foreach (TreeNode node in target)
		{
			if (node.Tag is SettingsNode m)
			{
				var text = m.Text();
				// Only changed texts are assigned, so unchanged nodes are not redrawn.
				if (node.Text != text) node.Text = text;
			}
			RefreshTexts(node.Nodes);
		}
	}

	private void Tree_KeyDown(object? sender, KeyEventArgs e)
	{
		if ((e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space) && e.Modifiers == Keys.None)
		{
			e.Handled = e.SuppressKeyPress = true;
			ActivateNode(tree.SelectedNode);
		}
	}

	/// <summary>
	/// Узел с действием выполняет его через модель настроек. Узел без действия — заголовок раздела — разворачивается
	/// или сворачивается.
	/// </summary>
	private void ActivateNode(TreeNode? node)
	{
		if (node is null) return;
		// Headings and nodes without an action only expand or collapse.
		if (node.Tag is not SettingsNode item || item.Activate is null) { node.Toggle(); return; }
		// Действие узла может перестроить дерево (смена языка); после этого проверяется, не закрыто ли окно.
		var message = model.Run(item);
		if (IsDisposed || tree.IsDisposed) return;
		RefreshTexts(tree.Nodes);
		if (message is not null) Say(message);
	}

	// Клавиши переключения вкладок работают и здесь. Выбранная вкладка открывается уже после закрытия окна настроек,
	// иначе владелец ещё был бы заблокирован и скрыл бы переключённую вкладку.
	protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
	{
		var tab = TabDropDownMenu.TabIndexOf(keyData);
		if (tab < 0 || TabDropDownMenu.TabRequested is null) return base.ProcessCmdKey(ref msg, keyData);
		// The handler is copied before Close. It runs through the owner after this modal dialog
		// has returned.
		var request = TabDropDownMenu.TabRequested;
		Close();
		Owner?.BeginInvoke(new Action(() => request!(tab)));
		return true;
	}

	public static void Open(MainForm main, SettingsSection? section = null)
	{
		// ShowDialog does not dispose the form, so using does.
		using var form = new SettingsForm(main, section);
		form.ShowDialog(main);
	}

	internal static TreeNode? FindByKey(TreeNodeCollection nodes, string key)
	{
		foreach (TreeNode node in nodes)
		{
			// The search is depth-first, and the first node with the key wins.
			if ((node.Tag as SettingsNode)?.Key == key) return node;
			if (FindByKey(node.Nodes, key) is { } found) return found;
		}
		return null;
	}
}

/// <summary>
/// Узел дерева настроек. Узел с дочерними узлами — заголовок раздела.
/// </summary>
public sealed class SettingsNode
{
	public string Title = "";
	public Func<string> Text = () => "";
	public Action? Activate;
	public Func<bool>? Checked;
	public List<SettingsNode>? Children;
	public SettingsSection? Section;
	public string? Key;
	/// <summary>
	/// An empty Children list still marks a heading.
	/// </summary>
	public bool IsHeading => Children is not null;
	public string Id => Key ?? Title;
}
