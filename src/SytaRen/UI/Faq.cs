namespace DalteRix.UI;

// SKELETON (issue 6): to be written.
public static class Faq
{
    public static readonly (string Question, string Answer)[] All = [];
}
