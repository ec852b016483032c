namespace DalteRix.Core;

// SKELETON (issue 6): to be written.
public static class DiagnosticLog
{
    public static string Create(string summary) => throw new NotImplementedException();
}
