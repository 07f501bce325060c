/*
 * Builds a DateTime from two numbers. build adds whole days to the fixed starting date, and
 * revision counts two-second steps, so revision 30 adds one minute.
 */
namespace Valvario.Common
{
    public static class ValvarioUtils
    {
        public static DateTime BuildRevisionToDate(int build, int revision)
        {
            DateTime dt;

            DateTime epoch = new DateTime(2000, 1, 1);
            epoch = epoch.AddDays(build);
            dt = epoch.AddSeconds(revision * 2);

            return dt;
        }
    }
}
