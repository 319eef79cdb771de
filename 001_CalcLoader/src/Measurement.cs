using Gemstone.Data.Model;
using Gemstone.Expressions.Model;
using System.ComponentModel.DataAnnotations;

namespace CalcLoader;

/// <summary>
/// Row model for a measurement. Gemstone expressions fill the audit columns on insert and update.
/// </summary>
public class Measurement
{
    /// <summary>
    /// This is an identity key, so the database assigns PointID on insert.
    /// </summary>
    [PrimaryKey(true)]
    public int PointID { get; set; }

    /// <summary>
    /// A new record gets a new GUID here.
    /// </summary>
    [PrimaryKey]
    public Guid SignalID { get; set; }

    public int? HistorianID { get; set; }

    public int? DeviceID { get; set; }

    [Required, StringLength(200)]
    public string PointTag { get; set; } = string.Empty;

    public string? AlternateTag { get; set; }

    public int SignalTypeID { get; set; }

    [Required, StringLength(200)]
    public string SignalReference { get; set; } = string.Empty;

    public double Adder { get; set; }

    public double Multiplier { get; set; } = 1.0D;

    public string? Description { get; set; }

    public bool Internal { get; set; } = true;

    public bool Subscribed { get; set; }

    public bool Enabled { get; set; }

    [DefaultValueExpression("DateTime.UtcNow")]
    public DateTime CreatedOn { get; set; }

    [Required, StringLength(50)]
    [DefaultValueExpression("UserInfo.CurrentUserID")]
    public string CreatedBy { get; set; }

    /// <summary>
    /// EvaluationOrder 1 runs after the CreatedOn default, so a new row starts with UpdatedOn equal
    /// to CreatedOn. Later updates set the current UTC time.
    /// </summary>
    [DefaultValueExpression("this.CreatedOn", EvaluationOrder = 1)]
    [UpdateValueExpression("DateTime.UtcNow")]
    public DateTime UpdatedOn { get; set; }

    [Required, StringLength(50)]
    [DefaultValueExpression("this.CreatedBy", EvaluationOrder = 1)]
    [UpdateValueExpression("UserInfo.CurrentUserID")]
    public string UpdatedBy { get; set; }
}
