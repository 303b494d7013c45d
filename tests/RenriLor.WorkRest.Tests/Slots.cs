namespace RenriLor.WorkRest.Tests;

/// <summary>Builds a 48-slot day: rest everywhere but the given half-hour ranges [from, to).</summary>
internal static class Slots
{
    public static string Day(params (int From, int To, char Code)[] marks)
    {
        var a = new string('.', 48).ToCharArray();
        foreach (var (from, to, code) in marks)
            for (var i = from; i < to; i++) a[i] = code;
        return new string(a);
    }
}
