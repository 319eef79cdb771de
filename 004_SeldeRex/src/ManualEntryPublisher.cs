using System.ComponentModel;
using Gemstone.Diagnostics;
using Gemstone.Numeric.EE;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;

namespace SeldeRex;

/// <summary>
/// SCADA Calc <c>MANUAL_ENTRY_PUBLISHER</c>: Publishes a zero-valued sample on a
/// schedule for each configured manual-entry measurement so <c>Adder</c>-applied routing yields
/// the manually entered value downstream.
/// </summary>
[Description("Contoso SCADA Calc MANUAL_ENTRY_PUBLISHER: Publishes a zero-valued sample on a schedule for each configured manual-entry measurement so Adder-applied routing yields the manually entered value downstream.")]
public class ManualEntryPublisher : SCADACalcBase
{
    public const int DefaultScheduleInterval = 60000;  // 1 Minute

    public override IReadOnlyList<string> EMSNames => new[] { "MANUAL_ENTRY_PUBLISHER" };

    public override int MinimumArgumentCount => 0;

    public override int MaximumArgumentCount => 0;

    public override IReadOnlyList<ArgumentSlot> GetArgumentLayout(int populatedSlotCount) =>
        Validate(populatedSlotCount, Array.Empty<ArgumentSlot>());

    /// <summary>
    /// Marks this adapter as a singleton.
    /// </summary>
    public override bool IsSingleton => true;

    /// <summary>
    /// Default connection string for the singleton. Subscribes <c>OutputMeasurements</c>
    /// to all active measurements whose Description contains <c>' manual-entry '</c>; when none
    /// exist the adapter idles. <c>EvaluationMode=Scheduled</c> + <c>ScheduleInterval</c> publishes
    /// one row per output each interval; <c>UseLocalClockAsRealTime</c> keeps the timestamps current.
    /// </summary>
    public override string SingletonConnectionStringTemplate =>
        $"OutputMeasurements={{FILTER ActiveMeasurements WHERE Description LIKE '% manual-entry %'}}; " +
        $"EvaluationMode=Scheduled; ScheduleInterval={DefaultScheduleInterval}; UseLocalClockAsRealTime=true";

    protected override void ValidateArgumentLayout()
    {
        // Every output measurement must be a DIGI signal.
        foreach (SignalType signalType in OutputMeasurementTypes ?? [])
        {
            if (signalType != SignalType.DIGI)
                throw new InvalidOperationException("All output measurements must be of type DIGI.");
        }
    }

    public override void Initialize()
    {
        // Force scheduled evaluation at the default interval.
        EvaluationMode = EvaluationMode.Scheduled;
        // These are set before base initialization so they replace whatever the connection string
        // supplied.
        ScheduleInterval = DefaultScheduleInterval;

        base.Initialize();

        // An empty filter result is normal for this singleton, so it must not throw.
        if (OutputMeasurements is null || OutputMeasurements.Length == 0)
        {
            // No manual-entry measurements matched; idle rather than fail.
            OnStatusMessage(MessageLevel.Info,
                "No manual-entry measurements are configured — adapter will idle. " +
                "This is expected when the CIM loader's manual entries file is not configured.");
            return;
        }

        // Sanity check: every output must have the manual-entry marker in metadata Description.
        foreach (MeasurementKey key in OutputMeasurements.Select(measurement => measurement.Key))
        {
            if (!IsManualEntryMeasurement(key))
                throw new InvalidOperationException($"Output measurement '{key}' is not marked as a manual entry — metadata Description must contain ' manual-entry '.");
        }
    }

    protected override void OnProcessScheduledEvent()
    {
        // This guard is needed because Initialize returns early without outputs, yet the schedule
        // still fires.
        if (OutputMeasurements is null || OutputMeasurements.Length == 0)
            return;

        // Publish a zero-valued sample for each output, stamped with the current real time.
        IMeasurement[] publishBatch = new IMeasurement[OutputMeasurements.Length];

        for (int index = 0; index < OutputMeasurements.Length; index++)
        {
            // Each sample is a clone of the output's metadata with value zero and the current
            // real-time stamp; the configured measurement object itself is never changed.
            Measurement copy = Measurement.Clone(OutputMeasurements[index], 0.0D, RealTime);
            // Normal flags are set explicitly so no flags from the source measurement carry into
            // the published sample.
            copy.StateFlags = MeasurementStateFlags.Normal;
            publishBatch[index] = copy;
        }

        OnNewMeasurements(publishBatch);
    }
}
