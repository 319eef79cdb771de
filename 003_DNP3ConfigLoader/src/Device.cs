/*
 * Holds one device record's columns. Fixed defaults come from property initializers. AccessID,
 * FramesPerSecond and MeasurementReportingInterval take the loader's settings values through
 * Gemstone expressions when a new record is made. The audit columns follow the same insert and
 * update rules as the other row models.
 */
using Gemstone.Data.Model;
using Gemstone.Expressions.Model;
using System.ComponentModel.DataAnnotations;

namespace DNP3ConfigLoader;

/// <summary>
/// Row model for a device; each DNP3 outstation is one of these. Gemstone expressions fill the
/// device defaults from the loader's settings and the audit columns on insert and update.
/// </summary>
public class Device
{
    [PrimaryKey(true)]
    public int ID { get; set; }

    public Guid NodeID { get; set; }

    /// <summary>
    /// The initializer runs per instance, so each new Device carries a distinct UniqueID unless one
    /// is assigned.
    /// </summary>
    public Guid UniqueID { get; set; } = Guid.NewGuid();

    [Required, StringLength(200)]
    public string Acronym { get; set; } = string.Empty;

    [StringLength(200)]
    public string? Name { get; set; }

    public bool IsConcentrator { get; set; }

    public int? HistorianID { get; set; }

    [DefaultValueExpression("Settings.DefaultAccessID")]
    public int AccessID { get; set; }

    public int? ProtocolID { get; set; }

    public string? ConnectionString { get; set; }

    [DefaultValueExpression("Settings.DefaultFramesPerSecond")]
    public int FramesPerSecond { get; set; }

    public long TimeAdjustmentTicks { get; set; }

    public double DataLossInterval { get; set; } = 5.0D;

    public int AllowedParsingExceptions { get; set; } = 10;

    public double ParsingExceptionWindow { get; set; } = 5.0D;

    public double DelayedConnectionInterval { get; set; } = 5.0D;

    public bool AllowUseOfCachedConfiguration { get; set; } = true;

    public bool AutoStartDataParsingSequence { get; set; } = true;

    public bool SkipDisableRealTimeData { get; set; }

    [DefaultValueExpression("Settings.DefaultMeasurementReportingInterval")]
    public int MeasurementReportingInterval { get; set; }

    public bool ConnectOnDemand { get; set; } = true;

    public int LoadOrder { get; set; }

    /// <summary>
    /// Unlike most of the other flags, Enabled has no initializer and starts false.
    /// </summary>
    public bool Enabled { get; set; }

    [DefaultValueExpression("DateTime.UtcNow")]
    public DateTime CreatedOn { get; set; }

    [Required, StringLength(50)]
    [DefaultValueExpression("UserInfo.CurrentUserID")]
    public string CreatedBy { get; set; }

    /// <summary>
    /// Order 1 makes UpdatedOn copy CreatedOn only after CreatedOn's own default is set. On update
    /// it takes the current UTC time instead.
    /// </summary>
    [DefaultValueExpression("this.CreatedOn", EvaluationOrder = 1)]
    [UpdateValueExpression("DateTime.UtcNow")]
    public DateTime UpdatedOn { get; set; }

    /// <summary>
    /// UpdatedBy likewise starts as CreatedBy and becomes the current user on each update.
    /// </summary>
    [Required, StringLength(50)]
    [DefaultValueExpression("this.CreatedBy", EvaluationOrder = 1)]
    [UpdateValueExpression("UserInfo.CurrentUserID")]
    public string UpdatedBy { get; set; }
}
