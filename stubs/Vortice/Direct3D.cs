// Stand-in for the Vortice.Direct3D package's enums, for the display stand-in in this folder. Not
// the real bindings.
namespace Vortice.Direct3D;

public enum FeatureLevel
{
    Level_11_0 = 0xB000,
    Level_11_1 = 0xB100,
}

public enum DriverType
{
    Unknown = 0,
}
