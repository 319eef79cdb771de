/*
 * Row model for a custom action adapter record: the host loads the adapter by assembly and type
 * name and gives it the connection string. Gemstone expressions fill the audit columns. CreatedOn
 * and CreatedBy are set on a new record. UpdatedOn and UpdatedBy copy them at first and change on
 * each update.
 */
using Gemstone.Data.DataExtensions;
using Gemstone.Data.Model;
using Gemstone.Expressions.Model;
using System.ComponentModel.DataAnnotations;

namespace DNP3ConfigLoader;

public class CustomActionAdapter
{
    [PrimaryKey(true)]
    public int ID { get; set; }

    public Guid NodeID { get; set; }

    [StringLength(200)]
    public string AdapterName { get; set; } = string.Empty;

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

    /// <summary>
    /// EvaluationOrder 1 runs this default after the order-0 defaults, so this.CreatedOn already
    /// holds its value when it is copied.
    /// </summary>
    [DefaultValueExpression("this.CreatedOn", EvaluationOrder = 1)]
    [UpdateValueExpression("DateTime.UtcNow")]
    public DateTime UpdatedOn { get; set; }

    [Required, StringLength(50)]
    [DefaultValueExpression("this.CreatedBy", EvaluationOrder = 1)]
    [UpdateValueExpression("UserInfo.CurrentUserID")]
    public string UpdatedBy { get; set; }
}
