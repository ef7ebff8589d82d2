// Stand-in for the ACadSharp package (drawing units), written from ViewIt3D's callers
// (Import/DwgImporter.cs); not the real library.
namespace ACadSharp.Types.Units;

/// <summary>Drawing units as coded in $INSUNITS.</summary>
public enum UnitsType
{
    Unitless, Inches, Feet, Miles, Millimeters, Centimeters, Meters, Kilometers,
    Microinches, Mils, Yards, Angstroms, Nanometers, Microns, Decimeters
}
