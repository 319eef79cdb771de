/*
 * Mirrors the action-adapter row for filter adapters, with the same key, defaults and audit
 * expressions, so both catalogs can be filled the same way.
 */
using Gemstone.Data.DataExtensions;
using Gemstone.Data.Model;
using Gemstone.Expressions.Model;
using System.ComponentModel.DataAnnotations;

namespace CalcLoader;

/// <summary>
/// One row of the CustomFilterAdapters catalog. The schema is identical to
/// <see cref="CustomActionAdapter"/>.
/// </summary>
public class CustomFilterAdapter
{
    /// <summary>
    /// PrimaryKey(true) marks ID as generated by the database, so inserts leave it for the store to
    /// assign.
    /// </summary>
    [PrimaryKey(true)]
    public int ID { get; set; }

    public Guid NodeID { get; set; }

    [StringLength(200)]
    public string AdapterName { get; set; } = string.Empty;

    /// <summary>
    /// New rows name SeldeRex.dll as the assembly holding the adapter type unless a caller sets
    /// another.
    /// </summary>
    public string AssemblyName { get; set; } = "SeldeRex.dll";

    public string TypeName { get; set; } = string.Empty;

    public string? ConnectionString { get; set; } = null;

    public int LoadOrder { get; set; }

    public bool Enabled { get; set; } = true;

    [DefaultValueExpression("DateTime.UtcNow")]
    public DateTime CreatedOn { get; set; }

    [Required, StringLength(50)]
    [DefaultValueExpression("UserInfo.CurrentUserID")]
    public string CreatedBy { get; set; }

    [DefaultValueExpression("this.CreatedOn", EvaluationOrder = 1)]
    [UpdateValueExpression("DateTime.UtcNow")]
    public DateTime UpdatedOn { get; set; }

    /// <summary>
    /// This default runs after CreatedBy's, so a new row's UpdatedBy starts as its creator. Updates
    /// replace it with the current user ID.
    /// </summary>
    [Required, StringLength(50)]
    [DefaultValueExpression("this.CreatedBy", EvaluationOrder = 1)]
    [UpdateValueExpression("UserInfo.CurrentUserID")]
    public string UpdatedBy { get; set; }
}
