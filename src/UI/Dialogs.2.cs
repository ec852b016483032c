using DalteRix.Core;
using System.Windows.Forms;

namespace DalteRix.UI;

/// <summary>Куда должен перейти выбор в подходящем окне после закрытия окна сообщения.</summary>
public interface IMessageNavigator
{
    /// <summary>Соседнее в направлении (±1) сообщение или null, если дальше подходящих нет.</summary>
    MessageRef? Neighbor(MessageRef current, int direction);
}

/// <summary>Разделы дерева окна установок.</summary>
public enum SettingsSection
{
    Accounts,
    SmartFolder,
    Interface,
    Sounds,
    Attachments,
    System,
    Hotkeys,
    Updates
}
