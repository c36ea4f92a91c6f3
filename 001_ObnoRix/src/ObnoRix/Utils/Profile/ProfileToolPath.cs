/*
 * Enums for profile arc mode, section kind and reference edge. ProfileArcMode is implicitly
 * numbered from zero, and Centreline aliases Center.
 */
namespace ObnoRix.Utils.Profile
{
    public enum ProfileArcMode { Auto, Notches, Bender }

    public enum ProfileKind
    {
        SHS = 0,
        RHS = 1,
        CHS = 2,
        Angle = 3,
        Channel = 4,
        FlatBar = 5,
        RoundBar = 6,
        Custom = 7,
        IBeam = 8,
        Tee = 9,
    }

    public enum ProfileReference
    {
        Center = 0,
        Centreline = Center,
        LeftEdge = 1,
        RightEdge = 2,
    }
}
