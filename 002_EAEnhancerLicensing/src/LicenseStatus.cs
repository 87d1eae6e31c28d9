/*
 * Names six possible states of a licence, one per member.
 */
namespace EAEnhancer.Licensing;

public enum LicenseStatus
{
    Active,
    Expired,
    Revoked,
    Unreachable,
    WrongMachine,
    InvalidSignature
}
