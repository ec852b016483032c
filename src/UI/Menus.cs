using System.Windows.Forms.Automation;

namespace DalteRix.UI;

public static class Menus
{
    // Если контекстное меню открылось без выделенного пункта (например, с клавиатуры),
    // после открытия выделяем первый доступный пункт и озвучиваем его.
    public static void FocusFirstOnOpen(ContextMenuStrip menu)
    {
        menu.Opened += (_, _) =>
        {
            var owner = menu.SourceControl;
            if (owner == null || !owner.IsHandleCreated) return;
            // Deferred until the menu has finished opening, so a selection made during opening is
            // seen.
            owner.BeginInvoke(new Action(() =>
            {
                // The menu may have closed before the queued call runs.
                if (!menu.Visible || menu.Items.Cast<ToolStripItem>().Any(i => i.Selected)) return;
                var first = menu.Items.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.Enabled && i.Available);
                if (first == null) return;
                first.Select();
                Announcer.Say(first.Text ?? "", owner);
            }));
        };
    }
}
