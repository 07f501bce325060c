/*
 * A logging layout is a titled list of tabs with a save-required flag.
 */
using Valvario.Common;


namespace CyreZa.Core;

public interface ILoggingLayout : IDisposable, IXmlReadWritable
{
    bool SaveRequired { get; set; }

    string Title { get; set; }

    string Description { get; set; }

    List<ILoggingTab> Tabs { get; set; }


    void SaveIsRequired();
}
