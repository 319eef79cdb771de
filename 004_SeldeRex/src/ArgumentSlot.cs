using Gemstone.Numeric.EE;

namespace SeldeRex;

/// <summary>Whether a slot is read by the calc or written by it.</summary>
public enum SlotDirection
{
    Input,
    Output
}

/// <summary>Whether a slot is taken once or may repeat.</summary>
public enum SlotArityRole
{
    Fixed,
    Repeatable
}

/// <summary>
/// One argument slot of a calc: its CIM slot number (the CSV "A###" suffix), direction, signal type, arity,
/// the role it plays and the short token its point tags carry.
/// </summary>
public sealed class ArgumentSlot(int cimSlot, SlotDirection direction, SignalType signalType, SlotArityRole arity, string roleName, string shortToken)
{
    public int CIMSlot { get; } = cimSlot;

    public SlotDirection Direction { get; } = direction;

    public SignalType SignalType { get; } = signalType;

    public SlotArityRole Arity { get; } = arity;

    public string RoleName { get; } = roleName;

    public string ShortToken { get; } = shortToken;
}

/// <summary>
/// A measurement a calc uses or makes beyond its argument slots, paired across calcs by the composite ID at
/// <see cref="PairingCIMSlot"/> (zero or less: no pairing).
/// </summary>
public sealed record AdditionalParameter(string Name, SlotDirection Direction, SignalType SignalType, int PairingCIMSlot);
