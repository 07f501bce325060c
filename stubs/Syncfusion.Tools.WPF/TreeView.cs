// Stands in for the tree view and edit control of the library (Syncfusion.UI.Xaml.TreeView(.Engine),
// Syncfusion.Windows.Edit; the real ones sit in assemblies the program does not load by name, so
// they are kept here): a WPF tree view that expands and collapses all its items, and a text editor
// with the language settings MecScriptLanguage sets. Written from the callers (TuningTreeView,
// TreeViewFilterTrigger, MecScriptLanguage).
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.TreeView")]

namespace Syncfusion.UI.Xaml.TreeView
{
    /// <summary>
    /// A tree view.
    /// </summary>
    public class SfTreeView : System.Windows.Controls.TreeView
    {
        /// <summary>Expands every item, nested ones included.</summary>
        public void ExpandAll() => SetExpanded(this, true);

        /// <summary>Collapses every item, nested ones included.</summary>
        public void CollapseAll() => SetExpanded(this, false);

        private static void SetExpanded(ItemsControl parent, bool expanded)
        {
            foreach (var item in parent.Items)
            {
                if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem container)
                {
                    container.IsExpanded = expanded;
                    if (expanded)
                    {
                        // Nested containers exist only once their parent has been laid out.
                        container.UpdateLayout();
                    }
                    SetExpanded(container, expanded);
                }
            }
        }
    }
}

namespace Syncfusion.UI.Xaml.TreeView.Engine
{
    /// <summary>Keeps the namespace the callers import; it holds no member they use.</summary>
    internal static class NamespaceHolder
    {
    }
}

namespace Syncfusion.Windows.Edit
{
    /// <summary>
    /// A text editor.
    /// </summary>
    public class EditControl : TextBox
    {
    }

    /// <summary>
    /// The settings of a language for an edit control. The text colour is applied to the control.
    /// </summary>
    public class ProceduralLanguageBase
    {
        private readonly EditControl _control;
        private Brush _textForeground;

        /// <summary>Creates the language for the control.</summary>
        public ProceduralLanguageBase(EditControl control)
        {
            _control = control;
        }

        /// <summary>The language name.</summary>
        public string Name { get; set; }

        /// <summary>The file extension of the language's files.</summary>
        public string FileExtension { get; set; }

        /// <summary>Whether text is coloured by syntax. Kept as a setting.</summary>
        public bool ApplyColoring { get; set; }

        /// <summary>Whether completion lists are offered. Kept as a setting.</summary>
        public bool SupportsIntellisense { get; set; }

        /// <summary>Whether blocks can be folded. Kept as a setting.</summary>
        public bool SupportsOutlining { get; set; }

        /// <summary>The colour of plain text, applied to the control.</summary>
        public Brush TextForeground
        {
            get => _textForeground;
            set
            {
                _textForeground = value;
                if (_control != null)
                {
                    _control.Foreground = value;
                }
            }
        }
    }
}
