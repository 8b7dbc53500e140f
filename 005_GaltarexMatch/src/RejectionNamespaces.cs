// The namespaces RejectionText imports. Its rejection enums live in Galtarex.Match
// (IMatchWorld.cs), so nothing is taken from these; they are declared so the imports resolve.
namespace Galtarex.Engine { }

namespace Galtarex.Possession { }
