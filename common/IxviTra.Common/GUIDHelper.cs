/*
 * Gives a new random GUID as text in the default hyphenated 36-character form.
 */
namespace IxviTra.Common
{
    public static class GUIDHelper
    {
        public static string NewGUID()
        {
            return System.Guid.NewGuid().ToString();
        }
    }
}
