/*
 * Shows help either for a variable reference or for a fixed help key, both taken from Prism
 * navigation parameters in OnNavigatedTo. Setting SelectedVariableRef builds the validation text
 * (an enumeration list, or min and max display values), and a selected variable takes precedence:
 * GetHelpText copies its help key, image and URL into the fields that the other properties read.
 * Text properties look up localized strings by the key plus a suffix. Several getters also set
 * flags such as HasSecondaryText, HasHintText and HasHelpImage as a side effect, so each flag is
 * current only after its text or image has been read.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;
using CyreZa.Core.Languages;
using CyreZa.Core.Resources;
using Valvario.Common;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;

namespace CyreZa.Core;

public class HelpViewModel : BindableBase, INavigationAware
{
    #region Constructors
    #endregion

    #region Private Members

    /// <summary>
    /// When true, each enumeration line gets its raw value as a prefix, e.g. 3: followed by the
    /// label.
    /// </summary>
    private bool _showEnumValues = false;
    private string _helpHeader;
    private string _helpKey;
    private string _helpImage;
    private string _helpUrl;
    private IVariableReference _selectedVariableRef;
    private bool _hasSecondaryText;
    private bool _hasHintText;
    private string _validationHeader;
    private string _validationMin;
    private string _validationMax;

    #endregion

    #region Public Members
    /// <summary>
    /// variable to show
    /// </summary>
    public IVariableReference SelectedVariableRef
    {
        get { return _selectedVariableRef; }
        set
        {
            // Validation text is reset on every assignment, so a null variable or one of type None
            // shows none.
            _validationHeader = "";
            _validationMin = "";
            _validationMax = "";
            // Validation text is rebuilt either way, but the full refresh below runs only when the
            // reference actually changed.
            bool changed = SetProperty(ref _selectedVariableRef, value);
            if (_selectedVariableRef != null)   // if we have a variable
            {
                if (_selectedVariableRef.Variable?.DataType != VariableTypes.None)
                {
                    if (_selectedVariableRef.Enumerations != null)   // if we have enumerations
                    {
                        _validationHeader = StringsGeneral.Enumeration;
                        _validationMin = "";
                        _validationMax = "";
                        // One line per entry goes into _validationMin and _validationMax stays
                        // empty, e.g. entries Off and On give Off and On, each followed by a
                        // newline.
                        foreach (var index in _selectedVariableRef.Enumerations.EnumValues)
                        {
                            if (_showEnumValues)
                            {
                                _validationMin += $"{index.Value}: ";
                            }
                            _validationMin += index.Label + "\n";
                        }
                    }
                    else if (_selectedVariableRef.Variable != null)  // otherwise show min/max
                    {
                        // The raw limits are formatted through the variable's own display
                        // conversion, so they appear in display units.
                        _validationMin = $"{StringsGeneral.Min}:  {_selectedVariableRef.Variable.GetDisplayValueString(_selectedVariableRef.RawMin)}";
                        _validationMax = $"{StringsGeneral.Max}: {_selectedVariableRef.Variable.GetDisplayValueString(_selectedVariableRef.RawMax)}";
                    }
                }
            }
            if (changed)
            {
                RaisePropertyChanged(string.Empty);
            }
        }
    }

    /// <summary>
    /// Use special format for expressions
    /// </summary>
    public bool IsMonoSpaced => _helpKey?.CaseInsensitiveContains("ExprString") == true;

    public string HelpKey
    {
        get
        {
            return _helpKey;
        }
        set
        {
            // A new key can change every text, so all properties are refreshed.
            if (SetProperty(ref _helpKey, value))
            {
                RaisePropertyChanged(string.Empty);
            }
        }
    }

    public string HelpUrl
    {
        get
        {
            // Only a non-empty stored value is turned into a full address by prefixing the help
            // site base; otherwise the result is empty.
            if (_helpUrl.HasData())
            {
                return "https://help.example/" + _helpUrl;
            }
            return "";
        }

        set
        {
            if (SetProperty(ref _helpUrl, value))
            {
                RaisePropertyChanged(nameof(ShowBrowser));
            }
        }
    }

    public bool ShowBrowser
    {
        get { return _helpUrl.HasData(); }
    }

    public string HelpHeader
    {
        get
        {
            if (_helpHeader.HasData())
            {
                // A title passed by navigation wins; otherwise the localized Help text is followed
                // by the variable's label.
                return _helpHeader;
            }
            else
            {
                return $"{StringsGeneral.Help}: {SelectedVariableRef?.Label}";
            }
        }
    }
    public string HelpTextMain
    {
        // Both main text getters return the same text, and each raises HelpImage because
        // GetHelpText may just have replaced _helpImage from the selected variable.
        get { RaisePropertyChanged(nameof(HelpImage)); return GetHelpText(); }
    }

    public string HelpTextMainMono
    {
        get { RaisePropertyChanged(nameof(HelpImage)); return GetHelpText(); }
    }

    public string HelpTextSecondary
    {
        get
        {
            // The key with 2 appended is looked up, and text of one character or less counts as
            // absent.
            string secondary = GetHelpText("2");
            if (secondary.Length > 1)
            {
                HasSecondaryText = true;
            }
            else
            {
                HasSecondaryText = false;
            }
            return secondary;
        }
    }

    public string HelpHintHeader => StringsGeneral.Hint ?? "";

    public string HelpTextHint
    {
        get
        {
            // The key with Hint appended is looked up under the same one-character rule.
            string hint = GetHelpText("Hint");
            if (hint.Length > 1)
            {
                HasHintText = true;
            }
            else
            {
                HasHintText = false;
            }
            return hint;
        }
    }

    public bool HasSecondaryText
    {
        get { return _hasSecondaryText; }
        set { SetProperty(ref _hasSecondaryText, value); }
    }

    public bool HasHintText
    {
        get { return _hasHintText; }
        set { SetProperty(ref _hasHintText, value); }
    }
    /// <summary>
    /// Starts true and is corrected each time HelpImage is read.
    /// </summary>
    private bool _hasHelpImage = true;
    public bool HasHelpImage
    {
        get { return _hasHelpImage; }
        set { SetProperty(ref _hasHelpImage, value); }
    }
    public object HelpImage
    {
        get
        {
            object result = null;
            if (_helpImage.HasData())
            {
                try
                {
                    // Any failure in resource lookup or conversion yields no image instead of an
                    // exception.
                    var image = ImagesHelp.ResourceManager.GetObject(_helpImage) as Bitmap;

                    result = BitmapToBitmapSource(image);
                }
                catch
                {
                    result = null;
                }
            }

            if (result != null)
            {
                HasHelpImage = true;
            }
            else
            {
                HasHelpImage = false;
            }

            return result;
        }
    }

    /// <summary>
    /// Enumeration lists are stored in ValidationMin, so variables with only enumerations also
    /// count.
    /// </summary>
    public bool HasValidationText => ValidationMin.HasData() || ValidationMax.HasData();

    public string ValidationHeader
    {
        get
        {
            if (_validationHeader.HasData())
            {
                return _validationHeader;
            }

            // Falls back to the localized Validation heading.
            return StringsGeneral.Validation;
        }
    }

    public string ValidationMin
    {
        get
        {
            if (_validationMin.HasData())
            {
                return _validationMin;
            }

            return "";
        }
    }

    public string ValidationMax
    {
        get
        {
            if (_validationMax.HasData())
            {
                return _validationMax;
            }

            return "";
        }
    }
    #endregion

    #region Methods
    /// <summary>
    /// The main text corresponds to the entire key name. Secondary is for text for the same key with 2 appended at the end.
    /// </summary>
    /// <param name="ext"></param>
    /// <returns></returns>
    private string GetHelpText(string ext = "")
    {
        string result = "";
        // With neither a variable nor a key there is nothing to look up, so the text is empty.
        if (SelectedVariableRef == null && _helpKey == null)
        {
            return result;
        }

        if (SelectedVariableRef == null)
        {
            // Key-only mode, e.g. key InputConfig with ext 2 looks up InputConfig2, passing an
            // empty string as the default.
            result = Language.FindHelpString(_helpKey + ext, "");
        }
        else
        {
            // These assignments overwrite any key, image or URL from navigation whenever text is
            // read with a variable selected; _helpUrl is set directly, skipping the ShowBrowser
            // notification raised by HelpUrl.
            _helpKey = SelectedVariableRef.HelpKey;
            _helpImage = SelectedVariableRef.HelpImage;
            _helpUrl = SelectedVariableRef.HelpUrl;

            result = Language.FindHelpString(SelectedVariableRef.HelpKey + ext, "");
        }

        return result;
    }

    public BitmapImage BitmapToBitmapSource(Bitmap src)
    {
        if (src is null)
        {
            return null;
        }

        var memory = new MemoryStream();
        src.Save(memory, ImageFormat.Bmp);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // The stream is rewound after Save so decoding starts at its first byte.
        memory.Seek(0, SeekOrigin.Begin);
        bitmap.StreamSource = memory;
        bitmap.EndInit();

        return bitmap;
    }
    #endregion
    /// <summary>
    /// Called when view is navigated to
    /// </summary>
    /// <param name="navigationContext"></param>
    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Get our Variable
        var variableParam = navigationContext.Parameters["HelpVariable"] as IVariableReference;
        // Assigned even when the parameter is absent, which clears a previously shown variable.
        SelectedVariableRef = variableParam;

        // Set Title
        var headerParam = navigationContext.Parameters.GetValue<string>("HelpTitle");
        // Set directly, so HelpHeader is notified explicitly at the end.
        _helpHeader = headerParam;

        // Set Url
        if (navigationContext.Parameters.GetValue<string>("HelpUrl") is string url)
        {
            // URL and key are replaced only when present, so otherwise they carry over from the
            // previous navigation.
            HelpUrl = url;
        }

        // Set Key
        if (navigationContext.Parameters.GetValue<string>("HelpKey") is string key)
        {
            HelpKey = key;
        }

        RaisePropertyChanged(nameof(HelpHeader));
        RaisePropertyChanged(nameof(IsMonoSpaced));
    }

    public bool IsNavigationTarget(NavigationContext navigationContext)
    {
        // Returning true lets Prism reuse this instance for every navigation to the view.
        return true;
    }

    public void OnNavigatedFrom(NavigationContext navigationContext) { }
}
