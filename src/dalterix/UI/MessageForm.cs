using DalteRix.Core;

namespace DalteRix.UI;

// SKELETON (issue 4): to be written.
public sealed class MessageForm : BaseForm
{
    public MessageForm(MainForm main, MessageRef r, IMessageNavigator navigator) => throw new NotImplementedException();
}
