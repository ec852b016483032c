namespace DalteRix.Core;

/// <summary>Письмо, подготовленное к отправке.</summary>
public sealed class OutgoingMessage
{
    /// <summary>
    /// A new 32-hex-digit id with no dashes for every instance. A stored value overwrites it on
    /// load.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string AccountId { get; set; } = "";

    public string To { get; set; } = "";
    public string Cc { get; set; } = "";
    public string Bcc { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    public bool AsHtml { get; set; }

    /// <summary>Пути к файлам вложений.</summary>
    public List<string> Attachments { get; set; } = new();

    /// <summary>
    /// Message-ID of the original, used with References to thread the reply.
    /// </summary>
    public string? InReplyTo { get; set; }
    public List<string> References { get; set; } = new();

    /// <summary>Письмо, на которое это является ответом.</summary>
    public string? ReplyFolder { get; set; }
    /// <summary>
    /// Together with ReplyFolder this identifies the original message on the server. Both are null
    /// for a new letter.
    /// </summary>
    public uint? ReplyUid { get; set; }

    /// <summary>Черновик этого письма на сервере.</summary>
    public uint? DraftUid { get; set; }

    /// <summary>Текст последней ошибки отправки.</summary>
    public string? LastError { get; set; }

    /// <summary>
    /// Local time, not UTC.
    /// </summary>
    public DateTime Created { get; set; } = DateTime.Now;
}
