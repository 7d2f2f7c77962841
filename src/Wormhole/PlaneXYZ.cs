/*
 * Names the three coordinate planes, each by its two axes.
 */
namespace Wormhole
{
    public enum PlaneXYZ
    {
        XZ,
        XY,
        YZ
    }
}
