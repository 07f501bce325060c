using Syncfusion.Windows.Edit;
using System.Windows.Media;

namespace CyreZa;

/// <summary>
/// Class defining the MecScript language for the syntax editor.
/// </summary>
public class MecScriptLanguage : ProceduralLanguageBase
{
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="control">EditControl that owns this language</param>
    public MecScriptLanguage(EditControl control) : base(control)
    {
        // The name and extension identify this language in the editor; changing them affects which
        // files pick it up.
        base.Name = "MecScript";
        base.FileExtension = "mec";

        base.ApplyColoring = true;
        base.SupportsIntellisense = false;
        base.SupportsOutlining = true;
        // White text assumes a dark editor background.
        base.TextForeground = Brushes.White;
    }
}
