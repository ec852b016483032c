namespace DalteRix.Core;

/// <summary>Набор настроек почтового сервиса.</summary>
public sealed record ProviderPreset(
    string Name,
    string[] Domains,
    string ImapHost, int ImapPort, SecurityMode ImapSecurity,
    string SmtpHost, int SmtpPort, SecurityMode SmtpSecurity,
    bool SaveSentCopy = false);
