/*
 * Device categories used to file found units; None marks a unit with no category.
 */
namespace GalveLix
{
    public enum ConfigDeviceType
    {
        None = 0,
        Scanner,
        Transducer,
        KDaq,
        Kips
    }
}
