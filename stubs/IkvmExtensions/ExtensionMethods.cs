// Stand-in for ikvm.extensions (IKVM's Java-style string/object helpers): only the members the bank code calls.
namespace ikvm.extensions
{
    public static class ExtensionMethods
    {
        public static bool contains(this string s, string value) { return s.Contains(value); }
        public static string toString(this object o) { return o.ToString(); }
    }
}
