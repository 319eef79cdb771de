/*
 * Table record for a filter adapter row, described with Gemstone data-model attributes so the
 * table layer knows the key, length limits and audit columns. New records start enabled, and the
 * assembly and type names default to a dynamic filter class. The created and updated columns take
 * their values from expressions evaluated on insert and update rather than being set by callers.
 */
using Gemstone.Data.Model;
using Gemstone.Expressions.Model;
using System.ComponentModel.DataAnnotations;

namespace DNP3ConfigLoader;

public class CustomFilterAdapter {
    [PrimaryKey(true)]
    public int ID { get; set; }

    public string ConnectionString { get; set; }

    public Guid NodeID { get; set; }

    [StringLength(200)]
    public string AdapterName { get; set; } = string.Empty;

    public string AssemblyName { get; set; } = "DynamicCalculator.dll";

    public string TypeName { get; set; } = "DynamicCalculator.DynamicFilter";

    public int LoadOrder { get; set; }

    public bool Enabled { get; set; } = true;

    [DefaultValueExpression("DateTime.UtcNow")]
    public DateTime CreatedOn { get; set; }

    [Required]
    [StringLength(50)]
    [DefaultValueExpression("UserInfo.CurrentUserID")]
    public string? CreatedBy { get; set; }

    /// <summary>
    /// EvaluationOrder = 1 makes this default run after CreatedOn's, so a new row's UpdatedOn
    /// equals its CreatedOn; later updates stamp the current UTC time instead.
    /// </summary>
    [DefaultValueExpression("this.CreatedOn", EvaluationOrder = 1)]
    [UpdateValueExpression("DateTime.UtcNow")]
    public DateTime UpdatedOn { get; set; }

    [Required]
    [StringLength(50)]
    [DefaultValueExpression("this.CreatedBy", EvaluationOrder = 1)]
    [UpdateValueExpression("UserInfo.CurrentUserID")]
    public string? UpdatedBy { get; set; }
}
