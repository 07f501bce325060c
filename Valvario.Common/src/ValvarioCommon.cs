using System;

namespace Valvario.Common
{
	public static class IconColours
	{
		public static string FolderColour = "#FF0080FF";
		public static string ItemColour = "#FF606060";
		public static string DisabledColour = "#FFA9A9A9";
	}

	public static class ValvarioCommon
	{
		public static string VersionString
		{
			get
			{
				System.Reflection.AssemblyName assemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName();
				Version version = assemblyName.Version ?? new Version(0, 0, 0, 0);

				//build is days since year 2000.  I tried using '2020' but that goes to the year 2015 which doesn't work for date objects.
				DateTime dt = new DateTime(2000, 01, 01);
				dt = dt.AddDays(version.Build);
				// Revision counts two-second steps since midnight, e.g. revision 21600 is 43200 s,
				// which is 12:00.
				DateTime DTBuildTime = dt.AddSeconds(version.Revision * 2);

				string BuildTime = $"{version}    ({DTBuildTime})";
				return BuildTime;
			}
		}
	}

}
