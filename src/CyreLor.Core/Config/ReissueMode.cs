/*
 * Chooses between reissuing before expiry and reissuing every fixed number of days.
 */
namespace CyreLor.Core.Config;

public enum ReissueMode
{
    BeforeExpiry = 0,
    EveryNDays = 1
}
