using System.Text;

namespace IxviTra.Common
{
    /// <summary>
    /// Input codes of Chinese words: GetCode1 the pinyin initials, GetCode2 the wubi code.
    /// </summary>
    public static class InputCodeHelper
    {
        // First zone-position code of each initial among GB2312's level-1 characters, which are
        // ordered by pinyin (zones 16 to 55); the last entry ends the range.
        private static readonly int[] InitialStarts = { 1601, 1637, 1833, 2078, 2274, 2302, 2433, 2594, 2787, 3106, 3212, 3472, 3635, 3722, 3730, 3858, 4027, 4086, 4390, 4558, 4684, 4925, 5249, 5590 };
        private const string Initials = "ABCDEFGHJKLMNOPQRSTWXYZ";

        static InputCodeHelper()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// The pinyin initial of each level-1 GB2312 character, with ASCII letters and digits kept
        /// in upper case; other characters are left out.
        /// </summary>
        public static string GetCode1(string words)
        {
            if (words == null)
                return null;
            Encoding gb2312 = Encoding.GetEncoding("GB2312");
            StringBuilder code = new StringBuilder();
            foreach (char c in words)
            {
                if (c < 128)
                {
                    if (char.IsLetterOrDigit(c))
                        code.Append(char.ToUpperInvariant(c));
                    continue;
                }
                byte[] bytes = gb2312.GetBytes(c.ToString());
                if (bytes.Length != 2)
                    continue;
                int zonePosition = (bytes[0] - 160) * 100 + (bytes[1] - 160);
                for (int i = 0; i < Initials.Length; i++)
                {
                    if (zonePosition >= InitialStarts[i] && zonePosition < InitialStarts[i + 1])
                    {
                        code.Append(Initials[i]);
                        break;
                    }
                }
            }
            return code.ToString();
        }

        /// <summary>
        /// Always null: the wubi code needs a character table that no served package holds.
        /// MFNBase.GetInputCode turns null into "".
        /// </summary>
        public static string GetCode2(string words)
        {
            return null;
        }
    }
}
