/*
 * Declares the seven license states, from None through Locked.
 */
namespace Rosub.Licensing;

/// <summary>Starea licenței Rosub.</summary>
public enum LicenseMode
{
    None,
    Pending,
    Trial,
    Active,
    PastDue,
    Limited,
    Locked,
}
