/*
 * Lists ten storage areas, numbered from zero in declared order, so reordering them changes their
 * integer values.
 */
using System.Xml.Serialization;

namespace CyreZa.Core
{
    public enum StoragePaths
    {
        Root,
        Options,
        Views,
        Paths,
        Units,
        Comms,
        Logging,
        Gauges,
        Scripts,
        CAN
    };
}
