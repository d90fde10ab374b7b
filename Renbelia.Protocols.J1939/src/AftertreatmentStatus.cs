/*
 * Decodes byte 1 of a DPF control message into text for passive regeneration, active regeneration
 * and DPF state, plus a flag that is true when either regeneration field reads active. TryDecode
 * extracts the bit fields and maps each one through the private describer switches, and ToString
 * joins the three strings.
 */
namespace Renbelia.Protocols.J1939;

public readonly record struct AftertreatmentStatus
{
    public required string PassiveRegeneration { get; init; }

    public required string ActiveRegeneration { get; init; }

    public required string DpfStatus { get; init; }

    public required bool Regenerating { get; init; }

    public static bool TryDecode(in J1939Message message, out AftertreatmentStatus status)
    {
        status = default;
        if (message.Pgn != J1939Pgn.DpfControl1 || message.Data.Length < 2)
            return false;

        // Bits 0-1 hold passive regen, bits 2-3 active regen and bits 4-6 the DPF state, and bit 7
        // is ignored; for example 0x15 gives passive 1, active 1 and dpf 1, so Regenerating is
        // true.
        byte b = message.Data[1];
        int passive = b & 0x03;
        int active = (b >> 2) & 0x03;
        int dpf = (b >> 4) & 0x07;

        status = new AftertreatmentStatus
        {
            PassiveRegeneration = DescribeRegen(passive),
            ActiveRegeneration = DescribeRegen(active),
            DpfStatus = DescribeDpf(dpf),
            Regenerating = passive == 0x01 || active == 0x01,
        };

        return true;
    }

    private static string DescribeRegen(int v)
        => v switch { 0 => "not active", 1 => "active", 2 => "error", _ => "not available" };

    private static string DescribeDpf(int v) => v switch
    {
        0 => "regeneration not needed",
        1 => "regeneration needed - lowest",
        2 => "regeneration needed - moderate",
        3 => "regeneration needed - highest",
        _ => "not available",
    };

    public override string ToString()
        => $"DPF {DpfStatus}; passive regen {PassiveRegeneration}, active regen {ActiveRegeneration}";
}
