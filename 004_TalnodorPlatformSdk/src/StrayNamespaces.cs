// Namespaces that files name in a using directive but take nothing from.
// Declared empty so those directives resolve.
namespace Infrastructure { }
namespace Talnodor.Platform.Sdk.Api { }
namespace Talnodor.Platform.Sdk.Common { }
namespace Talnodor.Platform.Sdk.Discovery { }
namespace Talnodor.Platform.Sdk.Events { }
namespace Talnodor.Platform.Sdk.Manifests { }
namespace Talnodor.Platform.Sdk.Protection { }
namespace Talnodor.Platform.Sdk.Rhythms { }
