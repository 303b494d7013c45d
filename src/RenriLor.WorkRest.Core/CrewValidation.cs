/*
 * Checks a crew record: both identifiers must be set, and name and rank are trimmed and must then
 * be 1–160 and 1–80 characters long; returns the trimmed copy.
 */
namespace RenriLor.WorkRest.Core;

public static class CrewValidation
{
    public static CrewMember Normalize(CrewMember crew)
    {
        if (crew.Id == Guid.Empty || crew.VesselId == Guid.Empty)
            throw new ArgumentException("Crew and vessel identifiers are required.");

        var name = crew.Name.Trim();
        var rank = crew.Rank.Trim();
        if (name.Length is < 1 or > 160 || rank.Length is < 1 or > 80)
            throw new ArgumentException("Name (1–160) and rank (1–80) are required.");

        return crew with { Name = name, Rank = rank };
    }
}
