/*
 * Exposes two settable byte arrays, Value and DigitalTimestamp.
 */
namespace Obnevio.RepositoryAccess
{
    public interface IRawTimeStamp
    {
        byte[] Value { get; set; }

        byte[] DigitalTimestamp { get; set; }
    }
}
