// Namespaces this assembly's files import but take nothing from: RejectionText's rejection enums
// live in Galtarex.Match (IMatchWorld.cs), and MatchSocialBinding uses only BrileTec.Social's root.
// They are declared so the imports resolve.
namespace Galtarex.Engine { }

namespace Galtarex.Possession { }

namespace BrileTec.Social.Combat { }
