// Stand-in for the program's hidden constants, whose data is not part of the source. It decodes
// nothing: every id answers the id itself, and nothing may rely on a real value.
internal static class ConstantSource
{
    public static int ywu(int id) => GetValue(id);

    public static int GetValue(int id) => id;
}
