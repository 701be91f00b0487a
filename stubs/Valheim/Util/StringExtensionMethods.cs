// Stands in for the game's StringExtensionMethods: a string hash that is the same on every run
// (32-bit FNV-1a over the UTF-16 code units), used for prefab, ZDO and status effect hashes.
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        uint hash = 2166136261u;
        foreach (char c in str)
        {
            hash = (hash ^ c) * 16777619u;
        }
        return (int)hash;
    }
}
