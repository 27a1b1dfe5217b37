using System.Windows;

namespace CanonEOSBridge
{
    public partial class App : Application
    {
    }
}
