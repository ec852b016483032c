/*
 * Stores one contact's name, address and last-use time, with two text forms that fall back to the
 * bare address when the name is blank.
 */
namespace DalteRix.Core;

/// <summary>A remembered correspondent for autocompletion.</summary>
public sealed class Contact
{
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public DateTime LastUsed { get; set; } = DateTime.Now;

    public string Formatted =>
        string.IsNullOrWhiteSpace(Name) ? Email : $"{Name} <{Email}>";

    public override string ToString() =>
        string.IsNullOrWhiteSpace(Name) ? Email : $"{Name}, {Email}";
}
