// Stand-in for the program's hidden string table: it returns the id's decimal text and decodes nothing.
using System.Globalization;

namespace SOSOnlineBackup.Common
{
    public static class StringLookup
    {
        public static string az(int id)
        {
            return id.ToString(CultureInfo.InvariantCulture);
        }
    }
}
