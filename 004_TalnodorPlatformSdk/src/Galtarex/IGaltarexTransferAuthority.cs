/*
 * Declares one check: whether a bridge binding and policy binding are current.
 */
namespace Talnodor.Platform.Sdk.Galtarex;

public interface IGaltarexTransferAuthority
{
    bool IsCurrent(GaltarexBridgeBindingV2 binding, GaltarexLoadoutPolicyBinding policy);
}
