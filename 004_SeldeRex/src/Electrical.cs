/*
 * Four calculators each derive one apparent- or reactive-power value from analog inputs and
 * publish it as a single result. The MW/MVAR pair forms a right triangle: one computes MVA as the
 * hypotenuse, and the other recovers the MVAR leg from MVA and MW. The other two compute MVA from
 * current and kV, from one current reading or from the sum of three phases. Each class declares
 * its slot layout through Validate, and OnProcessMeasurements reads InputMeasurementKeys by
 * position, so the slot order of inputs must match the indexes used in code.
 */
using System.ComponentModel;
using Gemstone.Numeric.EE;
using Gemstone.Timeseries;

namespace SeldeRex;

/// <summary>
/// SCADA Calc <c>ELECTRIC_MVA_FROM_MW_AND_MVAR (MVA,MVA1,MVA4)</c>:
/// MVA from MW and MVAR (forward direction).
/// </summary>
[Description("Contoso SCADA Calc ELECTRIC_MVA_FROM_MW_AND_MVAR (MVA,MVA1,MVA4): MVA from MW and MVAR (forward direction).")]
public class ElectricMvaFromMwAndMvar : SCADACalcBase
{
    public override IReadOnlyList<string> EMSNames => new[] { "MVA", "MVA1", "MVA4" };

    public override int MinimumArgumentCount => 3;

    public override IReadOnlyList<ArgumentSlot> GetArgumentLayout(int populatedSlotCount) => Validate(populatedSlotCount,
    [
        new ArgumentSlot(1, SlotDirection.Input,  SignalType.ALOG, SlotArityRole.Fixed, "MW",   "MW"),
        new ArgumentSlot(2, SlotDirection.Input,  SignalType.ALOG, SlotArityRole.Fixed, "MVAR", "MVAR"),
        new ArgumentSlot(3, SlotDirection.Output, SignalType.ALOG, SlotArityRole.Fixed, "MVA",  "MVA")
    ]);

    protected override void OnProcessMeasurements(IEnumerable<IMeasurement> measurements)
    {
        double mw   = GetValue(InputMeasurementKeys[0]);
        double mvar = GetValue(InputMeasurementKeys[1]);
        // Pythagorean sum, for example MW 30 and MVAR 40 give MVA 50.
        double mva  = Math.Sqrt(mw * mw + mvar * mvar);
        PublishResult(mva);
    }
}

/// <summary>
/// SCADA Calc <c>ELECTRIC_MVA_FROM_MW_AND_MVAR (MVAR)</c>:
/// MVAR from MVA and MW (inverse direction).
/// </summary>
[Description("Contoso SCADA Calc ELECTRIC_MVA_FROM_MW_AND_MVAR (MVAR): MVAR from MVA and MW (inverse direction).")]
public class ElectricMvarFromMvaAndMw : SCADACalcBase
{
    public override IReadOnlyList<string> EMSNames => new[] { "MVAR" };

    public override int MinimumArgumentCount => 3;

    public override IReadOnlyList<ArgumentSlot> GetArgumentLayout(int populatedSlotCount) => Validate(populatedSlotCount,
    [
        new ArgumentSlot(1, SlotDirection.Input,  SignalType.ALOG, SlotArityRole.Fixed, "MVA", "MVA"),
        new ArgumentSlot(2, SlotDirection.Input,  SignalType.ALOG, SlotArityRole.Fixed, "MW",  "MW"),
        new ArgumentSlot(3, SlotDirection.Output, SignalType.ALOG, SlotArityRole.Fixed, "MVAR", "MVAR")
    ]);

    protected override void OnProcessMeasurements(IEnumerable<IMeasurement> measurements)
    {
        MeasurementKey mvaKey = InputMeasurementKeys[0];
        MeasurementKey mwKey  = InputMeasurementKeys[1];

        double mva = GetValue(mvaKey);
        double mw  = GetValue(mwKey);

        // If MW exceeds MVA the difference is negative and Math.Sqrt would return NaN. For
        // example, MVA 10 and MW 12 give 100 - 144 = -44, so 0 is published flagged BadData
        // instead.
        double diff = mva * mva - mw * mw;
        if (diff < 0)
        {
            PublishResult(0, MeasurementStateFlags.BadData);
            return;
        }

        double mvar      = Math.Sqrt(diff);
        // OR-ing both inputs' flags carries a quality problem on either input onto the output.
        var    stateFlags = GetStateFlags(mvaKey) | GetStateFlags(mwKey);
        PublishResult(mvar, stateFlags);
    }
}

/// <summary>
/// SCADA Calc <c>ELECTRIC_MVA_FROM_AMPS_AND_KV (MVA2,MVA5)</c>:
/// MVA from Amps and KV.
/// </summary>
[Description("Contoso SCADA Calc ELECTRIC_MVA_FROM_AMPS_AND_KV (MVA2,MVA5): MVA from Amps and KV.")]
public class ElectricMvaFromAmpsAndKv : SCADACalcBase
{
    public override IReadOnlyList<string> EMSNames => new[] { "MVA2", "MVA5" };

    public override int MinimumArgumentCount => 3;

    public override IReadOnlyList<ArgumentSlot> GetArgumentLayout(int populatedSlotCount) => Validate(populatedSlotCount,
    [
        new ArgumentSlot(1, SlotDirection.Input,  SignalType.ALOG, SlotArityRole.Fixed, "amps", "AMP"),
        new ArgumentSlot(2, SlotDirection.Input,  SignalType.ALOG, SlotArityRole.Fixed, "KV",   "KV"),
        new ArgumentSlot(3, SlotDirection.Output, SignalType.ALOG, SlotArityRole.Fixed, "MVA",  "MVA")
    ]);

    protected override void OnProcessMeasurements(IEnumerable<IMeasurement> measurements)
    {
        MeasurementKey ampsKey = InputMeasurementKeys[0];
        MeasurementKey kvKey   = InputMeasurementKeys[1];

        double mva = 0;
        // If either input has no latest measurement, the output stays 0 rather than being computed
        // from a partial set.
        if (HasLatestMeasurement(ampsKey) && HasLatestMeasurement(kvKey))
        {
            const double Sqrt3 = 1.73205080756887729352744634150587236694280525381038;
            // Three-phase power from line current and kV, with /1000 converting the result to MVA.
            // For example, 1000 A at 138 kV gives 1.732 × 1000 × 138 / 1000 ≈ 239 MVA.
            mva = Sqrt3 * LatestMeasurements[ampsKey] * LatestMeasurements[kvKey] / 1000;
        }
        PublishResult(mva);
    }
}

/// <summary>
/// SCADA Calc <c>ELECTRIC_MVA_FROM_3_AMPS_AND_KV (MVA3)</c>:
/// MVA from 3-phase Amps and KV.
/// </summary>
[Description("Contoso SCADA Calc ELECTRIC_MVA_FROM_3_AMPS_AND_KV (MVA3): MVA from 3-phase Amps and KV.")]
public class ElectricMvaFrom3AmpsAndKv : SCADACalcBase
{
    public override IReadOnlyList<string> EMSNames => new[] { "MVA3" };

    public override int MinimumArgumentCount => 5;

    public override IReadOnlyList<ArgumentSlot> GetArgumentLayout(int populatedSlotCount) => Validate(populatedSlotCount,
    [
        new ArgumentSlot(1, SlotDirection.Input,  SignalType.ALOG, SlotArityRole.Fixed, "amps A", "AMP"),
        new ArgumentSlot(2, SlotDirection.Input,  SignalType.ALOG, SlotArityRole.Fixed, "amps B", "AMP"),
        new ArgumentSlot(3, SlotDirection.Input,  SignalType.ALOG, SlotArityRole.Fixed, "amps C", "AMP"),
        new ArgumentSlot(4, SlotDirection.Input,  SignalType.ALOG, SlotArityRole.Fixed, "KV",     "KV"),
        new ArgumentSlot(5, SlotDirection.Output, SignalType.ALOG, SlotArityRole.Fixed, "MVA",    "MVA")
    ]);

    protected override void OnProcessMeasurements(IEnumerable<IMeasurement> measurements)
    {
        MeasurementKey ampAKey = InputMeasurementKeys[0];
        MeasurementKey ampBKey = InputMeasurementKeys[1];
        MeasurementKey ampCKey = InputMeasurementKeys[2];
        MeasurementKey kvKey   = InputMeasurementKeys[3];

        // A null phase counts as 0, so the remaining phases still contribute.
        double ampsA = IsAnalogNull(ampAKey) ? 0 : LatestMeasurements[ampAKey];
        double ampsB = IsAnalogNull(ampBKey) ? 0 : LatestMeasurements[ampBKey];
        double ampsC = IsAnalogNull(ampCKey) ? 0 : LatestMeasurements[ampCKey];
        double mva   = 0;

        // Without a kV reading there is no voltage to scale by, so 0 is published.
        if (!IsAnalogNull(kvKey))
        {
            double kv = LatestMeasurements[kvKey];
            const double Sqrt3 = 1.73205080756887729352744634150587236694280525381038;
            // The phase sum divided by √3 equals √3 times one phase current when the phases are
            // balanced. For example, 100 A on each phase at 138 kV gives 300 × 138 / 1732.05 ≈
            // 23.9 MVA, the same as √3 × 100 × 138 / 1000.
            mva = (ampsA + ampsB + ampsC) * kv / (Sqrt3 * 1000.0D);
        }

        PublishResult(mva);
    }
}
