// Stand-in for the nwibms connector (IBMS building system): helpers.
using System.Text.RegularExpressions;

namespace nwibms
{
    public class PublicFuns
    {
        /// <summary>Turns a room's help code ("9栋1单元401", "9-1-401") into the IBMS room code "9-1-401";
        /// "" when it holds fewer than two numbers.</summary>
        public static string TransformRoomCode(string helpInput)
        {
            MatchCollection parts = Regex.Matches(helpInput ?? "", "[0-9]+");
            if (parts.Count < 2) return "";
            string[] codes = new string[parts.Count];
            for (int i = 0; i < parts.Count; i++) codes[i] = parts[i].Value.TrimStart('0').Length == 0 ? "0" : parts[i].Value.TrimStart('0');
            return string.Join("-", codes);
        }
    }
}
