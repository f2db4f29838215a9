namespace Norlelio.Core;

/// <summary>Rules for sending a diagnostics report with a support message.</summary>
public static class SupportDraftRules
{
    /// <summary>
    ///     Whether the report goes as a message of its own: when there is no chat yet, or the next message
    ///     starts a new case.
    /// </summary>
    public static bool DiagnosticsGoesItself(SupportChat? chat) => chat is not { NextMessageStartsCase: false };

    /// <summary>Whether a report goes with this message, on its own or because the draft holds it.</summary>
    public static bool SendsDiagnostics(SupportChat? chat, bool diagnosticsInDraft) =>
        DiagnosticsGoesItself(chat) || diagnosticsInDraft;

    /// <summary>How many attachments a message may carry, one fewer when the report is sent.</summary>
    public static int PictureBudget(SupportChat? chat, bool diagnosticsInDraft) =>
        SupportAttachments.MaxPerMessage - (SendsDiagnostics(chat, diagnosticsInDraft) ? 1 : 0);

    /// <summary>Whether the report may still be added to this draft.</summary>
    public static bool CanAttachDiagnostics(SupportChat? chat, bool diagnosticsInDraft, int pictures) =>
        !DiagnosticsGoesItself(chat) && !diagnosticsInDraft && pictures < SupportAttachments.MaxPerMessage;
}
