// A stand-in for the BrileTec simulation engine, written from the callers in this repository.
// The callers import these namespaces without taking a type from them; each holds one internal
// marker so the namespace exists in the assembly.
namespace BrileTec.Shared
{
    internal static class NamespaceMarker { }
}

namespace BrileTec.Simulation
{
    internal static class NamespaceMarker { }
}

namespace BrileTec.Simulation.Building
{
    internal static class NamespaceMarker { }
}

namespace BrileTec.Simulation.Skills
{
    internal static class NamespaceMarker { }
}

namespace BrileTec.Simulation.Systems
{
    internal static class NamespaceMarker { }
}

namespace BrileTec.Simulation.Entities
{
    internal static class NamespaceMarker { }
}
