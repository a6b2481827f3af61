namespace TallyInsightPro.Application.Interfaces;

/// <summary>File attachment for email.</summary>
public sealed record EmailAttachment(string FileName, byte[] Content, string ContentType);
