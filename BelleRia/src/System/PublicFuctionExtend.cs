using BelleRia.Base;

namespace System
{
    /// <summary>
    /// PublicFuction's conversions as extension methods; in namespace System so that every file sees them.
    /// </summary>
    public static partial class PublicFuctionExtend
    {
        public static string CNullToStr(this object o) { return PublicFuction.CNullToStr(o); }
        public static int CNullToInt(this object o) { return PublicFuction.CNullToInt(o); }
        public static long CNullToInt64(this object o) { return PublicFuction.CNullToInt64(o); }
        public static decimal CNullToDec(this object o) { return PublicFuction.CNullToDec(o); }
        public static DateTime CNullToDate(this object o) { return PublicFuction.CNullToDate(o); }
        public static string Decrypt(this string s) { return PublicFuction.Decrypt(s); }
    }
}
