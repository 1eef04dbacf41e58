/*
 * Declares four enum values in the order Info, Success, Warning, Error.
 */
namespace ZettaXmlDatWatcher
{
    internal enum LogLevel
    {
        Info,
        Success,
        Warning,
        Error
    }
}
