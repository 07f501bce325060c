using System.Xml;
using Valvario.Common;

namespace CyreZa.Core;

/// <summary>
///     Defines all of the required components to set up a logging tab and all of the options in it.
/// </summary>
public class LoggingLayout : ILoggingLayout, IXmlReadWritable, IDisposable
{
    private bool disposed;
    private bool _saveRequired;

    private string? _filePath;

    /// <summary>
    ///     Initializes a new instance of the <see cref="LoggingLayout" /> class.
    /// </summary>
    public LoggingLayout()
    {
        Tabs = new List<ILoggingTab>();
        Title = "Logging";
        Description = "New logging layout.";

        // A new layout always starts with one tab, at index 0, named Default.
        var tab = Factory.CreateLoggingTab(0, this, "Default");

        Tabs.Add(tab);
    }

    /// <summary>
    ///     Initializes a new instance of the <see cref="LoggingLayout" /> class.
    /// </summary>
    /// <param name="layoutNode">
    ///     Defines a node from an ValvarioCAL-formatted layout file, as written by
    ///     <see cref="WriteSelfToXML" />.
    /// </param>
    public LoggingLayout(XmlNode layoutNode)
    {
        Tabs = new List<ILoggingTab>();
        // These are read with literal attribute names, while writing uses
        // XMLParser.AttributeNames; the two must match.
        Title = layoutNode.AttributeToString("Title", "", false);
        Description = layoutNode.AttributeToString("Description", "", false);

        var tabsNode = layoutNode.SelectSingleNode("Tabs");

        if (tabsNode != null)
        {
            foreach (XmlNode node in tabsNode.SelectNodes("Tab"))
            {
                var aTab = Factory.CreateLoggingTab(node, this);

                Tabs.Add(aTab);
            }
        }
    }

    /// <summary>
    ///     Gets or sets a value indicating whether or not a save for this layout is required.
    /// </summary>
    public bool SaveRequired
    {
        get => _saveRequired;
        set => _saveRequired = value;
    }

    /// <summary>
    ///     Gets or sets the title of this layout.
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    ///     Gets or sets the description of this layout.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    ///     Gets the file path for this layout.
    /// </summary>
    public string? FilePath => _filePath;

    /// <summary>
    ///     Gets or sets the list of logger tabs for the logger layout.
    /// </summary>
    public List<ILoggingTab> Tabs { get; set; }

    private readonly object tabsLock = new();

    /// <summary>
    ///     Sets <see cref="SaveRequired" /> to true.
    /// </summary>
    public void SaveIsRequired()
    {
        SaveRequired = true;
    }

    /// <summary>
    ///     Marks this logging layout as saved and saves the file path that this layout was saved to.
    /// </summary>
    public void MarkAsSaved(string filePath)
    {
        SaveRequired = false;

        // An empty path leaves the previous path in place.
        if (filePath.HasData())
        {
            _filePath = filePath;
        }
    }

    /// <inheritdoc />
    public void WriteSelfToXML(ref XmlWriter xmlWriter)
    {
        xmlWriter.WriteStartElement(XMLParser.ParserTokens.ValvarioLoggingLayout);

        // The date is written in the local culture's format.
        xmlWriter.WriteAttributeString(XMLParser.AttributeNames.CreationDate, DateTime.Now.ToString());
        xmlWriter.WriteAttributeString(XMLParser.AttributeNames.Device, Factory.AppController.CurrentDevice?.Abbreviation);

        if (Title.HasData())
        {
            xmlWriter.WriteAttributeString(XMLParser.AttributeNames.Title, Title);
        }

        if (Description.HasData())
        {
            xmlWriter.WriteAttributeString(XMLParser.AttributeNames.Description, Description);
        }

        xmlWriter.WriteStartElement(XMLParser.ParserTokens.Tabs);

        // The tab list is locked so that Dispose cannot clear it partway through writing.
        lock (tabsLock)
        {
            foreach (var tab in Tabs)
            {
                tab.WriteSelfToXML(ref xmlWriter);
            }
        }

        // This closes Tabs, and the next call closes the layout element, so the order matters.
        xmlWriter.WriteEndElement();

        xmlWriter.WriteEndElement();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (!disposed)
        {
            lock (tabsLock)
            {
                // The null check matters because Tabs has a public setter.
                if (Tabs != null)
                {
                    foreach (var tab in Tabs)
                    {
                        tab.Dispose();
                    }

                    Tabs.Clear();
                }
            }

            // The flag is set outside the lock, so two threads racing here could both dispose the
            // tabs.
            disposed = true;
        }
    }
}
