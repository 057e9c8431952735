// Stand-in for the shipped build's hidden strings and numbers (StringLookup, StringTable,
// ConstantPool, Resource.ku). Nothing is decoded and none of their text is held here: every
// lookup gives empty text or zero. Compiled into each plug-in that calls them.
internal static class StringLookup
{
    public static string ft(int id) => "";

    public static string Lookup(int id) => "";
}

internal static class StringTable
{
    public static string GetString(int id) => "";
}

internal static class ConstantPool
{
    public static int GetInt(int id) => 0;
}

internal static class Resource
{
    public static string ku => "";
}
