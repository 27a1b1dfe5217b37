/*
 * Shares the AppService name between the helper and its caller.
 */
namespace SharedEOSDefinitions
{
    public class SharedEOSConstants
    {
        public const string PortName = "CanonEOSInteropService";
    }
}
