/*
 * Read or write direction, with RwRead as 0.
 */
namespace Valvario.Common;

public enum ReadWrite
{
    RwRead, RwWrite
}
