/*
 * Privilege levels as byte values; Normal is zero and so is the default when none is set.
 */
namespace GameAgent.Abstractions;

public enum PrivilegeLevel : byte
{
    Normal = 0,
    Elevated = 1,
    Admin = 2,
    TestOnly = 3,
}
