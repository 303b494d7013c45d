namespace RenriLor.WorkRest.Core;

/// <summary>The explanation written for a non-compliant day, one per crew member and day.</summary>
public sealed record ComplianceAck(Guid CrewId, DateOnly Day, string Note, DateOnly AckDate)
{
    /// <summary>Returns the copy that is stored, with the note trimmed to its 1–500 characters.</summary>
    public ComplianceAck Validate()
    {
        var note = Note.Trim();
        if (CrewId == Guid.Empty || note.Length is < 1 or > 500)
            throw new ArgumentException(Lang.T("Açıklama 1–500 karakter olmalı.", "The explanation must be 1–500 characters."));
        return this with { Note = note };
    }
}
