/*
 * Icon glyph strings, each one UTF-16 character long. They are kept as constants so they can be
 * used directly as text, in attributes and as switch case labels.
 */
namespace Valvario.Common;

/// <summary>
/// Because these are const, each value is copied into every referencing assembly when that assembly
/// is built. Changing a value here reaches other assemblies only after they are rebuilt.
/// </summary>
public static class Icons
{
    /// <summary>
    /// Every value except ArrowUpRightDots lies between U+F000 and U+F8FF in the Unicode private
    /// use area. These characters show as icons only with a font that defines those code points,
    /// and otherwise appear as blank or placeholder glyphs.
    /// </summary>
    public const string ArrowLeft = "\uF060";
    public const string ArrowRight = "\uF061";
    public const string ArrowUp = "\uF062";
    public const string ArrowDown = "\uF063";
    public const string Bolt = "\uF0E7";
    public const string Check = "\uF00C";
    public const string Folder = "\uF07B";
    public const string FolderOpen = "\uF07C";
    public const string FolderMinus = "\uF65D";
    public const string FolderPlus = "\uF65E";
    public const string File = "\uF15B";
    public const string FileCode = "\uF1C9";
    /// <summary>
    /// FilePDF and PDF, further down, hold the same character, so both names draw the same glyph.
    /// </summary>
    public const string FilePDF = "\uF1C1";
    public const string FileUpload = "\uF574";
    public const string FileDownload = "\uF56D";
    public const string FileImport = "\uF56F";
    public const string FileExport = "\uF56E";
    public const string FileCSV = "\uF6DD";
    public const string FileAlt = "\uF15C";
    public const string FileMedicalAlt = "\uF478";
    public const string History = "\uF1DA";
    public const string Spanner = "\uF0AD";
    public const string Table = "\uF0CE";
    public const string Transfer = "\uF362";
    public const string Atom = "\uF5D2";
    public const string Cogs = "\uF085";
    public const string IconQuestionCircle = "\uF059";
    public const string Save = "\uF0C7";
    public const string UserCog = "\uF4FE";
    public const string Tools = "\uF7D9";
    public const string Tasks = "\uF0AE";
    public const string Exclamation = "\uF12A";
    public const string ExclamationCircle = "\uF06A";
    public const string Sliders = "\uF1DE";
    public const string Info = "\uF129";
    public const string InfoCircle = "\uF05A";
    public const string ChartLine = "\uF201";
    public const string USB = "\uF287";
    /// <summary>
    /// Ethernet, NetworkWired and NodesCircle all hold the same value, so a string comparison
    /// cannot tell them apart.
    /// </summary>
    public const string Ethernet = "\uF6FF";
    /// <summary>
    /// Record and Circle share this character.
    /// </summary>
    public const string Record = "\uF111";
    public const string Play = "\uF144";
    public const string Stop = "\uF28D";
    public const string PDF = "\uF1C1";
    public const string Download = "\uF019";
    public const string Close = "\uF410";
    public const string Copy = "\uF0C5";
    public const string Paste = "\uF0EA";
    public const string Pencil = "\uF044";
    public const string DoorOpen = "\uF52B";
    public const string SignOut = "\uF2F5";
    public const string Clock = "\uF017";
    public const string HelpHands = "\uF4C4";
    public const string AddressCard = "\uF2BB";
    public const string List = "\uF03A";
    public const string Microchip = "\uF2DB";
    public const string Stream = "\uF550";
    public const string Code = "\uF121";
    public const string CodeBranch = "\uF126";
    public const string Calculator = "\uF1EC";
    public const string Tachometer = "\uF3FD";
    public const string Flag = "\uF024";
    public const string FlagChequered = "\uF11E";
    public const string Banned = "\uF05E";
    public const string Bars = "\uF0C9";
    public const string Wifi = "\uF1EB";
    public const string Language = "\uF1AB";
    public const string Lock = "\uF023";
    public const string LockOpen = "\uF3C1";
    /// <summary>
    /// Plus and Cross are equal strings.
    /// </summary>
    public const string Plus = "\uF067";
    public const string Minus = "\uF068";
    public const string StopWatch = "\uF2F2";
    public const string Sync = "\uF021";
    public const string Signal = "\uF012";
    public const string WaveSquare = "\uF83E";
    public const string Memory = "\uF538";
    public const string ProjectDiagram = "\uF542";
    public const string Move = "\uF0B2";
    public const string Backward = "\uF04A";
    public const string Forward = "\uF04E";
    public const string EllipsisH = "\uF141";
    public const string EllipsisV = "\uF142";
    /// <summary>
    /// Times and X are equal, as are Search and MagnifyingGlass. A single switch statement cannot
    /// use both names of a pair as case labels, because C# rejects duplicate constant case values.
    /// </summary>
    public const string Times = "\uF00D";
    public const string ThumbTack = "\uF08D";
    public const string Circle = "\uF111";
    public const string Square = "\uF0C8";
    public const string Triangle = "\uF0D8";
    public const string InvertedTriangle = "\uF0D7";
    public const string Cross = "\uF067";
    public const string X = "\uF00D";
    public const string Star = "\uF005";
    public const string Undo = "\uF0E2";
    public const string Redo = "\uF01E";
    public const string Search = "\uF002";
    public const string SortAlphaDown = "\uF15D";
    public const string SortAlphaUp = "\uF15E";
    public const string SortAmountDown = "\uF160";
    public const string SortAmountUp = "\uF161";
    public const string LocationArrow = "\uF124";
    public const string ToggleOff = "\uF204";
    public const string ToggleOn = "\uF205";
    public const string ZoomIn = "\uF00E";
    public const string ZoomOut = "\uF010";
    public const string MagnifyingGlass = "\uF002";
    public const string GripLinesHorizontal = "\uF7A4";
    public const string GripLinesVertical = "\uF7A5";
    public const string Eraser = "\uF12D";
    /// <summary>
    /// The only value outside the F000 block. U+E4B7 still lies inside the private use area, so it
    /// needs the same kind of font.
    /// </summary>
    public const string ArrowUpRightDots = "\uE4B7";
    public const string Brail = "\uF2A1";
    public const string ListUL = "\uF0CA";
    public const string ListNum = "\uF0CB";
    public const string NetworkWired = "\uF6FF";
    public const string NodesShare = "\uF1E0";
    public const string NodesCircle = "\uF6FF";
    public const string Plug = "\uF1E6";
    public const string Upload = "\uF093";
    public const string Car = "\uF1B9";
    public const string CarSide = "\uF5E4";
    public const string Keyboard = "\uF11C";
}
