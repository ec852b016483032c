/*
 * Names the eight sections of the settings window tree, numbered 0 to 7 in the order listed.
 */
using DalteRix.Core;
using System.Windows.Forms;

namespace DalteRix.UI;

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
