/*
 * Publishes a masked AVR digital status that follows the AVR telemetry only while the unit status
 * has its S bit set; otherwise it forces the status true. The output's state flags come from
 * whichever input decided the result, and they become BadData when that input has no latest
 * measurement.
 */
using System.ComponentModel;
using Gemstone.Numeric.EE;
using Gemstone.Timeseries;

namespace SeldeRex;

/// <summary>
/// SCADA Calc <c>MASKING_AVR (CMAVPS)</c>: Masks AVR status when unit is offline.
/// </summary>
[Description("Contoso SCADA Calc MASKING_AVR (CMAVPS): Masks AVR status when unit is offline.")]
public class MaskingAVR : SCADACalcBase
{
    public override IReadOnlyList<string> EMSNames => new[] { "CMAVPS" };

    public override int MinimumArgumentCount => 3;

    public override IReadOnlyList<ArgumentSlot> GetArgumentLayout(int populatedSlotCount) => Validate(populatedSlotCount,
    [
        new ArgumentSlot(1, SlotDirection.Input,  SignalType.DIGI, SlotArityRole.Fixed, "unit status",  "UNIT"),
        new ArgumentSlot(2, SlotDirection.Input,  SignalType.DIGI, SlotArityRole.Fixed, "AVR telemetry", "AVR"),
        new ArgumentSlot(3, SlotDirection.Output, SignalType.DIGI, SlotArityRole.Fixed, "masked AVR",    "AVR")
    ]);

    protected override void OnProcessMeasurements(IEnumerable<IMeasurement> measurements)
    {
        MeasurementKey unitKey = InputMeasurementKeys[0];
        MeasurementKey avrKey  = InputMeasurementKeys[1];

        bool unitFound   = HasLatestMeasurement(unitKey);
        bool avrFound    = HasLatestMeasurement(avrKey);
        // A unit with no latest measurement is treated as offline, which takes the masking branch.
        bool unitStatus  = unitFound && SCADAHelpers.HasSBit(GetStatus(unitKey));
        bool avrStatus;
        MeasurementKey stateFlagKey;

        if (unitStatus)
        {
            avrStatus = avrFound && SCADAHelpers.HasSBit(GetStatus(avrKey));
            stateFlagKey = avrKey;
        }
        else
        {
            // With the unit offline, the AVR telemetry is ignored and the status is reported as
            // set.
            avrStatus = true;
            stateFlagKey = unitKey;
        }

        // The chosen key is assigned directly from avrKey or unitKey, so the reference comparison
        // selects the matching found flag.
        MeasurementStateFlags stateFlags = (ReferenceEquals(stateFlagKey, avrKey) ? avrFound : unitFound)
            ? GetStateFlags(stateFlagKey)
            : MeasurementStateFlags.BadData;
        PublishResult(SCADAHelpers.BuildStatus(avrStatus), stateFlags);
    }
}
