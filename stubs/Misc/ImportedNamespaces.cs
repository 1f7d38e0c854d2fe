// Stand-in for the outside namespaces that src/ only imports: a namespace exists for another
// assembly only when it holds a public type, so each holds one empty marker.
namespace Michsky.UI.ModernUIPack { public static partial class ModernUIPackNamespace { } }
namespace KMF { public static partial class KMFNamespace { } }
namespace KMH.Explorer { public static partial class ExplorerNamespace { } }
namespace Dorrodex { public static partial class DorrodexNamespace { } }
