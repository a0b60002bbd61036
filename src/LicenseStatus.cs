/*
 * Names the possible license states, each tied to an explicit number rather than its position.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.ExactOnline;

public enum LicenseStatus
{
    Unregistered = 0,
    Registered = 1,
    Expired = 3,
    BadProof = 4,
    BadSerialNumber = 5,
    Development = 6,
    ContactToSupport = 7,
    TrialExpired = 8
}
