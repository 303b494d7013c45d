namespace RenriLor.WorkRest.Core;

public static class DayConverter
{
    /// <summary>A day holds 48 half-hour slots.</summary>
    public const int SlotCount = 48;
}
