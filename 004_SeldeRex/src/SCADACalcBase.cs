using System.Data;
using Gemstone.Numeric.EE;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;

namespace SeldeRex;

/// <summary>When a calc evaluates.</summary>
public enum EvaluationMode
{
    /// <summary>On each batch of new inputs.</summary>
    OnInput,
    /// <summary>Every ScheduleInterval milliseconds, on the latest inputs.</summary>
    Scheduled
}

/// <summary>
/// Base of the SCADA calcs, action adapters that the host runs from CalcLoader's CustomActionAdapter rows. Inputs
/// are read by position: InputMeasurementKeys in the order CalcLoader writes them, which is the layout's Input
/// slots in CIM-slot order, and the result goes to the first output. Besides the base adapter settings the
/// connection string may give EvaluationMode and ScheduleInterval (milliseconds) that the calc does not set itself.
/// </summary>
public abstract class SCADACalcBase : ActionAdapterBase, ISCADACalc
{
    private Timer? m_schedule;

    public abstract IReadOnlyList<string> EMSNames { get; }

    public abstract int MinimumArgumentCount { get; }

    public virtual int MaximumArgumentCount => MinimumArgumentCount;

    public virtual bool IsSingleton => false;

    public virtual string SingletonConnectionStringTemplate => string.Empty;

    public EvaluationMode EvaluationMode { get; set; }

    public int ScheduleInterval { get; set; }

    /// <summary>Signal types of the outputs, from their ActiveMeasurements rows.</summary>
    protected IEnumerable<SignalType>? OutputMeasurementTypes => OutputMeasurements?.Select(measurement => Enum.Parse<SignalType>((string)GetMetadata(measurement.Key)["SignalType"]));

    public abstract IReadOnlyList<ArgumentSlot> GetArgumentLayout(int populatedSlotCount);

    public override void Initialize()
    {
        base.Initialize();

        // The connection string fills only what the calc left unset before this initialization
        if (EvaluationMode == default && Settings.TryGetValue(nameof(EvaluationMode), out string? evaluationMode))
            EvaluationMode = Enum.Parse<EvaluationMode>(evaluationMode, true);

        if (ScheduleInterval == 0 && Settings.TryGetValue(nameof(ScheduleInterval), out string? scheduleInterval))
            ScheduleInterval = int.Parse(scheduleInterval);

        ValidateArgumentLayout();
    }

    public override void Start()
    {
        base.Start();

        if (EvaluationMode == EvaluationMode.Scheduled)
            m_schedule = new Timer(_ => OnProcessScheduledEvent(), null, ScheduleInterval, ScheduleInterval);
    }

    public override void Stop()
    {
        m_schedule?.Dispose();
        m_schedule = null;
        base.Stop();
    }

    /// <summary>
    /// Checks that the inputs and outputs fill the layout of their count: as many inputs as Input slots, as many
    /// outputs as Output slots.
    /// </summary>
    protected virtual void ValidateArgumentLayout()
    {
        int inputCount = InputMeasurementKeys?.Length ?? 0;
        int outputCount = OutputMeasurements?.Length ?? 0;
        IReadOnlyList<ArgumentSlot> layout = GetArgumentLayout(inputCount + outputCount);
        int inputSlotCount = layout.Count(slot => slot.Direction == SlotDirection.Input);

        if (inputCount != inputSlotCount || outputCount != layout.Count - inputSlotCount)
            throw new InvalidOperationException($"{inputCount:N0} input(s) and {outputCount:N0} output(s) do not fit the layout of {inputSlotCount:N0} input and {layout.Count - inputSlotCount:N0} output slot(s).");
    }

    /// <summary>The layout <paramref name="slots"/>, when a row populates each of its slots.</summary>
    protected static IReadOnlyList<ArgumentSlot> Validate(int populatedSlotCount, IReadOnlyList<ArgumentSlot> slots) =>
        populatedSlotCount == slots.Count ? slots : throw new ArgumentOutOfRangeException(nameof(populatedSlotCount), $"The layout has {slots.Count:N0} slot(s) but {populatedSlotCount:N0} are populated.");

    protected sealed override void ProcessMeasurements(IMeasurement[] measurements)
    {
        if (EvaluationMode != EvaluationMode.Scheduled)
            OnProcessMeasurements(measurements);
    }

    /// <summary>Evaluates the calc on the latest inputs after <paramref name="measurements"/> arrived.</summary>
    protected virtual void OnProcessMeasurements(IEnumerable<IMeasurement> measurements)
    {
    }

    /// <summary>Evaluates the calc on the latest inputs, each ScheduleInterval in Scheduled mode.</summary>
    protected virtual void OnProcessScheduledEvent() => OnProcessMeasurements([]);

    /// <summary>The latest value of an input, NaN when it has none.</summary>
    protected double GetValue(MeasurementKey key) => LatestMeasurements[key];

    /// <summary>The state flags of an input's latest value, BadData when it has none.</summary>
    protected MeasurementStateFlags GetStateFlags(MeasurementKey key) =>
        LatestMeasurements.TryGetMeasurement(key, out IMeasurement? measurement) ? measurement!.StateFlags : MeasurementStateFlags.BadData;

    protected bool HasLatestMeasurement(MeasurementKey key) => LatestMeasurements.TryGetMeasurement(key, out _);

    /// <summary>True when an analog input has no value or a NaN one.</summary>
    protected bool IsAnalogNull(MeasurementKey key) => double.IsNaN(GetValue(key));

    /// <summary>The latest value of a status input as a SCADA status word, 0 when it has none.</summary>
    protected uint GetStatus(MeasurementKey key) => HasLatestMeasurement(key) ? (uint)GetValue(key) : 0;

    /// <summary>True when the measurement's metadata Description holds the " manual-entry " marker.</summary>
    protected bool IsManualEntryMeasurement(MeasurementKey key) => GetMetadata(key)["Description"] is string description && description.Contains(" manual-entry ");

    /// <summary>Publishes <paramref name="value"/> as the first output, at real time.</summary>
    protected void PublishResult(double value, MeasurementStateFlags stateFlags = MeasurementStateFlags.Normal)
    {
        Measurement result = Measurement.Clone(OutputMeasurements![0], value, RealTime);
        result.StateFlags = stateFlags;
        OnNewMeasurements([result]);
    }

    private DataRow GetMetadata(MeasurementKey key) =>
        DataSource.Tables["ActiveMeasurements"]?.Select($"SignalID = '{key.SignalID}'").FirstOrDefault() ?? throw new InvalidOperationException($"Measurement {key} is not in ActiveMeasurements.");
}
