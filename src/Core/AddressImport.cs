namespace DalteRix.Core;

// SKELETON (issue 6): to be written.
public static class AddressImport
{
    public static string WindowsContactsFolder => throw new NotImplementedException();
    public static List<(string name, string email)> ReadFile(string path) => throw new NotImplementedException();
    public static List<(string name, string email)> ReadWindowsContacts() => throw new NotImplementedException();
    public static (int added, int skipped) AddToBook(List<(string name, string email)> list) => throw new NotImplementedException();
    public static void ExportVCard(string path) => throw new NotImplementedException();
    public static void ExportCsv(string path) => throw new NotImplementedException();
}
