namespace IL.Common
{
    public static class StrHelepr
    {
        /// <summary>The value's text without surrounding blanks; null and DBNull give "".</summary>
        public static string Obj2StrTrim(this object obj)
        {
            return obj == null || obj is System.DBNull ? string.Empty : obj.ToString().Trim();
        }
    }
}
