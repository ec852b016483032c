using System.Text.Json.Nodes;

namespace DalteRix.Core;

// SKELETON (issue 6): to be written.
public static class Transfer
{
    public static readonly (string Key, string Name)[] Sections = [];
    public static string Export(IEnumerable<string> keys) => throw new NotImplementedException();
    public static JsonObject Read(string path) => throw new NotImplementedException();
    public static List<(string Key, string Name)> Present(JsonObject payload) => throw new NotImplementedException();
    public static string Import(JsonObject payload, IEnumerable<string> keys) => throw new NotImplementedException();
}
