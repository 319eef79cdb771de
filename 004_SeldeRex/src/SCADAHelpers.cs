namespace SeldeRex;

/// <summary>
/// SCADA status words: bit 0, the S bit, is the point's state (set, closed or online).
/// </summary>
public static class SCADAHelpers
{
    public const uint SBit = 1;

    public static bool HasSBit(uint status) => (status & SBit) != 0;

    public static uint BuildStatus(bool sBit) => sBit ? SBit : 0;
}
