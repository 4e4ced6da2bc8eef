/*
 * Declares four log severities, valued 0 to 3: Info, Warn, Error, Debug.
 */
namespace MimeTra
{
    public enum LogLevel
    {
        Info,
        Warn,
        Error,
        Debug
    }
}
