// A namespace a file names in a using directive but takes nothing from; declared empty so the
// directive resolves.
namespace Galtarex.Contracts.Login { }
