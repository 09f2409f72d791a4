// Stand-in for platform namespaces that TelviDex only names in `using` lines; each holds a marker
// type so that it exists for the library that references this assembly.
namespace Windows.Devices.Bluetooth { internal static class Marker { } }
namespace Windows.Devices.Bluetooth.Rfcomm { internal static class Marker { } }
namespace Windows.Networking.Connectivity { internal static class Marker { } }
namespace Windows.Foundation { internal static class Marker { } }
namespace Windows.UI.Core { internal static class Marker { } }
namespace Windows.UI.Popups { internal static class Marker { } }
namespace Windows.UI.Xaml.Media.Imaging { internal static class Marker { } }
namespace System.Windows.Ink { internal static class Marker { } }
namespace System.Windows.Media.Animation { internal static class Marker { } }
namespace System.Runtime.InteropServices.WindowsRuntime { internal static class Marker { } }
