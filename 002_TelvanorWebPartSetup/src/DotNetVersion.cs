/*
 * Enumerates detected .NET Framework levels, from insufficient up to 4 or higher.
 */
namespace Telvanor.WebPart.Setup
{
    public enum DotNetVersion
    {
        NotEnough = 0,
        v35 = 1,
        v35_SP1 = 2,
        v4_orHigher = 3
    }
}
