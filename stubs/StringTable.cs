// Stand-in for the program's hidden string table, whose data is not part of the source. It decodes
// nothing: every id answers "#" followed by the id in decimal, and nothing may rely on a real value.
internal static class StringTable
{
    public static string ywo(int id) => GetString(id);

    public static string GetString(int id) => "#" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
