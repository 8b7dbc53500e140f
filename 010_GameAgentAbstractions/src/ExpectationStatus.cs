/*
 * Lifecycle states of an expectation; Pending is zero and so is the default value.
 */
namespace GameAgent.Abstractions;

public enum ExpectationStatus : byte
{
    Pending = 0,
    Satisfied = 1,
    Expired = 2,
    Cancelled = 3,
}
