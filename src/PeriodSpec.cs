/*
 * Holds a license period, either unlimited or a range with trimmed start and end strings, and
 * converts it from and to text through StringTable entries.
 */
using System;

internal record PeriodSpec(PeriodKind Kind, string Start, string End)
{
    /// <summary>
    /// These properties replace the positional ones, so " a " is stored as "a" and null stays null.
    /// </summary>
    public string Start { get; } = Start?.Trim();

    public string End { get; } = End?.Trim();

    public static PeriodSpec Create(string start, string end)
    {
        return new PeriodSpec(PeriodKind.Range, start, end);
    }

    public string Describe()
    {
        if (Kind == PeriodKind.Unlimited)
        {
            return StringTable.ywo(21421);
        }

        if (Kind == PeriodKind.Range && !string.IsNullOrEmpty(Start) && !string.IsNullOrEmpty(End))
        {
            return Start + StringTable.ywo(21415) + End;
        }

        return string.Empty;
    }

    public static PeriodSpec Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (value == StringTable.ywo(21413))
        {
            return new PeriodSpec(PeriodKind.Unlimited, null, null);
        }

        // Only the first two pieces are kept; anything after a second separator is dropped.
        string[] parts = value.Split(StringTable.ywo(21471), StringSplitOptions.None);
        return new PeriodSpec(PeriodKind.Range, parts[0], parts[1]);
    }

    public static readonly PeriodSpec Empty = new PeriodSpec(PeriodKind.Unlimited, null, null);
}
