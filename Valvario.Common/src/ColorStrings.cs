using System;
using System.Drawing;

namespace Valvario.Common
{
	public static class ColorStrings
	{

		public const string ValvarioGreen = "#FF93FF00";
		public const string EmtronBlue = "#FF0080FF";


		public const string White = "#FFFFFFFF";
		public const string Red = "#FFFF0000";
		public const string Orange = "#FFFF7400";
		public const string Yellow = "#FFFFFF00";
		public const string Green = "#FF00FF00";
		public const string GreenYellow = "#FFADFF2F";
		public const string GreenOlive = "#FF70B503";
		public const string Green80 = "#FF008000";
		public const string Blue = "#FF0000FF";

		public const string Gray666 = "#FF606060";
		public const string Gray333 = "#FF303030";
		public const string Gray111 = "#FF101010";
		public const string DarkGray = "#FFA9A9A9";
		public const string Silver = "#FFC0C0C0";

		public const string HoverHighlightGray = "#30FFFFFF";
		public const string Black = "#FF000000";
		public const string Pink = "#FFFF00FF";

		public const string WhiteGreen = "#FFDDFFDD";
		public const string Purple = "#FF7B00FC";
		public const string Violet = "#FFEE82EE";

		public const string Transparent = "#00FFFFFF";




		//Functional color definitions
		public const string VariableIcons = "#FF606060";            //color to use for all Icons (on Channel, Variable buttons)

		public const string ForegroundDefault = "#FFFFFFFF";        //text/numbers that indicate default info
		public const string StatusDefault = "#FFFFFFFF";
		public const string StatusRed = "#FFFF0000";
		public const string StatusOrange = "#FFFF7400";
		public const string StatusYellow = "#FFFFFF00";
		public const string StatusGreen = "#FF00FF00";
		public const string StatusGreenYellow = "#FFADFF2F";
		public const string StatusBlue = "#FF0080FF";
		public const string StatusPurple = "#FF7B00FC";
		public const string IconGray = "#FF606060";

		public const string LoggingOff = "#FF101010";
		public const string LoggingOn = "#FFFF0000";

		public const string DeviceOffline = "#FF101010";
		public const string DeviceSearching = "#FF0080FF";
		public const string DeviceAvailable = "#FF0080FF";
		public const string DeviceOnline = "#FF55B500";
		public const string DeviceEditingOffline = "#FF000000";

		public const string AppOfflineMode = "#FF7B00FC";

		public const string ErrorBackground = "#FFFF0000";          // used for error messages background.


		public const string MeshStroke3D = "#FFD0D0D0";



		/// <summary>
		/// For use on variables, tells the user that the value is in the default state
		/// </summary>
		public const string VariableValueDefault = StatusDefault;
		/// <summary>
		/// Each stage of a value change has its own colour so the user can see where that change
		/// stands.
		/// </summary>
		public const string VariableValueStoreRequired = "#FF75E8FF";   // this is set in the app when the value has been changed and a new value sent to the emtron
		public const string VariableValueSaveRequired = "#FFFFFF00";    // this would be set when anything changes that should prompt a save

		public const string VariableValueUpdatePending = "#FFFF7400";   // this should be set when a value (like a cal) is being changed and is awaiting a response
		public const string VariableValueDownloadRequired = "#FF7B00FC";// this should be set when the app has been taken offline and needs to receive current status before sending any changes

		public const string UserLabel = "#FFDDFFDD";

		public static string GetNamedColour(string colourName)
		{
			// An unknown name gives an empty colour, whose ARGB value is 0.
			Color col = Color.FromName(colourName);
			int argbColour = col.ToArgb();

			// The "x8" format produces lowercase hex padded to eight digits.
			return "#" + argbColour.ToString("x8");
		}

		public static string GetStatusColour(string baseColourName)
		{
			// A null name throws. Any unlisted name falls back to White.
			switch (baseColourName.ToLower())
			{
				case "red":
					return Red;
				case "orange":
					return Orange;
				case "yellow":
					return Yellow;
				case "greenyellow":
					return GreenYellow;
				case "valvariogreen":
					return ValvarioGreen;
				case "green":
					return Green;
				// "blue" maps to EmtronBlue, not Blue.
				case "blue":
					return EmtronBlue;
				case "purple":
					return Purple;
			}
			return White;
		}
	}
}
