/*
 * Holds the choices of a dialog that imports a CSV log file: where the data goes, how headers are
 * matched, the delimiter, comment marker, time column and time units. Most properties read and
 * write a CsvImportOptions object directly, and changing one raises the dependent properties so
 * the view recomputes them. Reading FilePreviewText scans the file and, as side effects, sets the
 * channel list from the header and the line count, and stores the last line that LogDuration turns
 * into a duration. OK copies the target name into the options, creates a new user device when
 * asked, and saves the options as defaults; Cancel discards them.
 */
using System.IO;
using Valvario.Common;
using CyreZa.Core.Languages;
using Prism.Commands;
using Prism.Services.Dialogs;

namespace CyreZa.Core;

public class CsvImportOptionsViewModel : BaseDialogViewModel
{
    private readonly string _filePath;

    private string? _userDeviceName;

    private string? _selectedUserDevice;

    private LoggedDevices _valvarioDeviceTypes = LoggedDevices.PraetorPTC;

    /// <summary>
    /// ButtonCancel sets this to null, so readers should check DialogResult first.
    /// </summary>
    public CsvImportOptions ImportOptions { get; set; }

    public ButtonResult DialogResult { get; set; } = ButtonResult.Cancel;

    public string FileName => Path.GetFileName(_filePath);

    /// <summary>
    /// Switching the target changes which name source TargetDeviceName returns and which checks
    /// CanClickOk applies, hence the extra notifications.
    /// </summary>
    public CsvTargetDeviceTypes TargetDeviceType
    {
        get => ImportOptions.TargetDeviceType;
        set
        {
            ImportOptions.TargetDeviceType = value;
            RaisePropertyChanged(nameof(TargetDeviceType));
            RaisePropertyChanged(nameof(IsValvarioDevice));
            RaisePropertyChanged(nameof(IsExistingUserDevice));
            RaisePropertyChanged(nameof(IsNewUserDevice));
            RaisePropertyChanged(nameof(TargetDeviceName));
            RaisePropertyChanged(nameof(CanClickOk));
        }
    }

    public LoggedDevices ValvarioDeviceType
    {
        get => _valvarioDeviceTypes;
        set
        {
            if (SetProperty(ref _valvarioDeviceTypes, value))
            {
                RaisePropertyChanged(nameof(TargetDeviceName));
            }
        }
    }

    public string? SelectedUserDevice
    {
        get => _selectedUserDevice;
        set
        {
            if (SetProperty(ref _selectedUserDevice, value))
            {
                RaisePropertyChanged(nameof(CanClickOk));
            }
        }
    }

    /// <summary>
    /// Null when the app controller or its user device store is missing.
    /// </summary>
    public string[]? UserDevices => Factory.AppController?.UserDevices?.GetUserDeviceList();

    public bool IsValvarioDevice => TargetDeviceType == CsvTargetDeviceTypes.ValvarioDevice;
    public bool IsExistingUserDevice => TargetDeviceType == CsvTargetDeviceTypes.ExistingUserDevice;
    public bool IsNewUserDevice => TargetDeviceType == CsvTargetDeviceTypes.NewUserDevice;

    /// <summary>
    /// The getter picks a source by target type. The setter always writes the typed new-device
    /// name, but copies it into the options only in new-device mode; the other modes reach the
    /// options in ButtonOK.
    /// </summary>
    public string? TargetDeviceName
    {
        get
        {
            if (IsValvarioDevice)
            {
                return ValvarioDeviceType.ToString();
            }
            else if (IsExistingUserDevice)
            {
                return _selectedUserDevice;
            }
            else
            {
                return _userDeviceName;
            }
        }
        set
        {
            if (SetProperty(ref _userDeviceName, value))
            {
                if (TargetDeviceType == CsvTargetDeviceTypes.NewUserDevice)
                {
                    ImportOptions.TargetDeviceName = _userDeviceName;
                }

                RaisePropertyChanged(nameof(CanClickOk));
            }
        }
    }

    public CsvHeaderMatchOptions ChannelMatchMode
    {
        get => ImportOptions.HeaderMatchingMode;

        set
        {
            ImportOptions.HeaderMatchingMode = value;
            RaisePropertyChanged(nameof(ChannelMatchMode));
        }
    }

    public CsvHeaderCaseMatchOptions ChannelMatchCase
    {
        get => ImportOptions.HeadersCaseMatchMode;

        set
        {
            ImportOptions.HeadersCaseMatchMode = value;
            RaisePropertyChanged(nameof(ChannelMatchCase));
        }
    }

    public CsvDataImportOptions DataImportMode
    {
        get => ImportOptions.DataImportMode;

        set
        {
            ImportOptions.DataImportMode = value;
            RaisePropertyChanged(nameof(DataImportMode));
        }
    }

    private CsvDelimiters _delimiter;

    public CsvDelimiters Delimiter
    {
        get => _delimiter;
        set
        {
            // Only a real change remaps the options char and refreshes the preview. The refresh in
            // turn re-splits the header into channels using the new char.
            if (SetProperty(ref _delimiter, value))
            {
                switch (_delimiter)
                {
                    case CsvDelimiters.Comma:
                        ImportOptions.Delimiter = ',';
                        break;

                    case CsvDelimiters.SemiColon:
                        ImportOptions.Delimiter = ';';
                        break;

                    case CsvDelimiters.Tab:
                        ImportOptions.Delimiter = '\t';
                        break;
                }

                RaisePropertyChanged(nameof(FilePreviewText));
            }
        }
    }

    public string CommentChar
    {
        get => ImportOptions.CommentChar;
        set
        {
            ImportOptions.CommentChar = value;
            RaisePropertyChanged(nameof(CommentChar));
            RaisePropertyChanged(nameof(FilePreviewText));
        }
    }

    private string[]? _channelList;

    public string[]? ChannelList
    {
        get => _channelList;
        set
        {
            if (SetProperty(ref _channelList, value))
            {
                RaisePropertyChanged(nameof(TimeChannel));
            }
        }
    }

    public int TimeChannel
    {
        get => ImportOptions.TimeChannel;
        set
        {
            ImportOptions.TimeChannel = value;
            RaisePropertyChanged(nameof(TimeChannel));
            RaisePropertyChanged(nameof(LogDuration));
            RaisePropertyChanged(nameof(CanClickOk));
        }
    }

    public CsvTimeUnits TimeUnits
    {
        get => ImportOptions.TimeUnits;

        set
        {
            ImportOptions.TimeUnits = value;
            RaisePropertyChanged(nameof(TimeUnits));
            RaisePropertyChanged(nameof(LogDuration));
        }
    }

    private string? _lastLine;

    public string FilePreviewText
    {
        get
        {
            // The preview holds at most 50 lines that are not comments, plus every comment line
            // met before that limit.
            string result = "";
            string? headerLine = null;

            int lineCount = 0;

            if (File.Exists(_filePath))
            {
                using (var sr = new StreamReader(_filePath))
                {
                    var maxLines = 50;
                    int i = 0;

                    while (i < maxLines)
                    {
                        string? line = sr.ReadLine();
                        if (line == null)
                        {
                            break;
                        }

                        // Comment lines are added to the preview before the check, so they show
                        // but do not count toward the limit and never become the header.
                        result += line + "\n";

                        if (CommentChar.HasData() && line.StartsWith(CommentChar))
                        {
                            continue;
                        }

                        if (headerLine == null)
                        {
                            headerLine = line;
                        }

                        // On the 50th counted line, "..." marks that the file may go on; it is
                        // added even when that line is the last one.
                        if (i == maxLines - 1)
                        {
                            result += "...";
                        }

                        i++;
                    }
                }

                // The whole file is read a second time to count all lines, header and comments
                // included, and to keep the last line for LogDuration.
                string[] allLines = File.ReadAllLines(_filePath);
                lineCount = allLines.Count();
                _lastLine = allLines.LastOrDefault();
            }
            else
            {
                result = StringsGeneral.FileDoesNotExist;
            }

            // Guess the channel names
            ChannelList = headerLine?.Split(ImportOptions.Delimiter);

            // Lines
            Lines = lineCount;

            // These are raised here because the channel list and the last line they depend on were
            // just replaced.
            RaisePropertyChanged(nameof(TimeChannel));
            RaisePropertyChanged(nameof(LogDuration));

            return result;
        }
    }

    private int _lines;
    public int Lines { get => _lines; set => SetProperty(ref _lines, value); }

    private TimeSpan _duration;

    public string LogDuration
    {
        get
        {
            // The duration is reset on every read, so a missing last line, a time column out of
            // range or an unlisted unit gives zero.
            _duration = TimeSpan.Zero;

            if (_lastLine.HasData())
            {
                string[] delimitedLineValues = _lastLine.Split(ImportOptions.Delimiter);

                // Calc
                if(ImportOptions.TimeChannel >= 0 && delimitedLineValues.Length > ImportOptions.TimeChannel)
                {
                    // Parse the last time value to a float
                    float lastLineValue = 0.0f;
                    // A value that fails to parse leaves lastLineValue at 0, which gives a zero
                    // duration. Example: with Seconds and a last time value of 90,
                    // TimeSpan.FromSeconds(90) is shown by "g" as 0:01:30.
                    float.TryParse(delimitedLineValues[ImportOptions.TimeChannel], out lastLineValue);

                    // Generate a timespan using that value and the time units
                    if(ImportOptions.TimeUnits == CsvTimeUnits.Seconds)
                    {
                        _duration = TimeSpan.FromSeconds(lastLineValue);
                    }
                    else if(ImportOptions.TimeUnits == CsvTimeUnits.Milliseconds)
                    {
                        _duration = TimeSpan.FromMilliseconds(lastLineValue);
                    }
                    else if (ImportOptions.TimeUnits == CsvTimeUnits.Minutes)
                    {
                        _duration = TimeSpan.FromMinutes(lastLineValue);
                    }
                    else if (ImportOptions.TimeUnits == CsvTimeUnits.Hours)
                    {
                        _duration = TimeSpan.FromHours(lastLineValue);
                    }
                }
            }
            // The OK state is re-evaluated each time the duration is recomputed.
            RaisePropertyChanged(nameof(CanClickOk));
            return _duration.ToString("g");
        }
    }

    /// <summary>
    /// OK needs a header that split into at least one channel, a non-negative time column, and a
    /// name when a user-device target is chosen. A device-type target needs no name.
    /// </summary>
    public bool CanClickOk
    {
        get
        {
            if (ChannelList == null)
            {
                return false;
            }

            if (ChannelList.Length < 1)
            {
                return false;
            }

            if (TimeChannel < 0)
            {
                return false;
            }

            if (TargetDeviceType == CsvTargetDeviceTypes.ExistingUserDevice && !SelectedUserDevice.HasData())
            {
                return false;
            }

            if (TargetDeviceType == CsvTargetDeviceTypes.NewUserDevice && !TargetDeviceName.HasData())
            {
                return false;
            }

            return true;
        }
    }

    public CsvImportOptionsViewModel(string filePath)
    {
        _filePath = filePath;
        this.ImportOptions = new CsvImportOptions();
        _selectedUserDevice = ImportOptions.TargetDeviceName;
        _userDeviceName = ImportOptions.TargetDeviceName;
        // Maps the options' stored delimiter back to the enum; any char other than ';' or tab
        // shows as Comma.
        _delimiter = ImportOptions.Delimiter == ';' ? CsvDelimiters.SemiColon : ImportOptions.Delimiter == '\t' ? CsvDelimiters.Tab : CsvDelimiters.Comma;
    }

    public override void ButtonOK()
    {
        DialogResult = ButtonResult.OK;
        // Captures the name from the active source, such as the device type's enum name or the
        // selected user device.
        ImportOptions.TargetDeviceName = TargetDeviceName;

        if (TargetDeviceType == CsvTargetDeviceTypes.NewUserDevice)
        {
            // Create user device and add it
            var userDevice = new UserDevice(TargetDeviceName);
            // The new device is registered before the options are saved, using the same name the
            // options now carry.
            Factory.AppController.UserDevices.AddUserDevice(userDevice);
        }

        ImportOptions.SaveDefaults();

        base.ButtonOK();
    }

    public override void ButtonCancel()
    {
        DialogResult = ButtonResult.Cancel;
        // Setting the options to null marks the dialog as discarded for callers.
        ImportOptions = null;
        base.ButtonCancel();
    }
}
