/*
 * Builds a display string from the executing assembly's version, turning its build number into a
 * number of days and its revision into a number of two-second steps, both counted from a fixed
 * base date.
 */
using System.Reflection;

namespace Valvario.CAN;

public static class ValvarioCanGateway
{

    public static string VersionString
    {
        get
        {
            AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
            Version? version = assemblyName.Version;
            DateTime date = new DateTime(2000, 1, 1);
            date = date.AddDays(version.Build);
            // The revision is doubled because it counts two-second steps.
            DateTime buildTime = date.AddSeconds(version.Revision * 2);      // Get build time; double seconds recorded
            string versionString = $"{version}    ({buildTime.ToString()})";
            return versionString;
        }
    }
}
