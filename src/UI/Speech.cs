namespace DalteRix.UI;

// SKELETON (issue 6): to be written.
public static class Speech
{
    public static void GateSpeak(string text, string key) => throw new NotImplementedException();
}
