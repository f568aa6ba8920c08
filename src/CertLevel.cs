/*
 * Defines three severity levels with fixed values, from Ok at zero to Fail at two.
 */
namespace TalleTec;

internal enum CertLevel
{
    Ok = 0,
    Warn = 1,
    Fail = 2,
}
