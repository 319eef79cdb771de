using Gemstone.Data.Model;
using System.ComponentModel.DataAnnotations;

namespace CalcLoader;

/// <summary>
/// Row model for a device; each calc group (CALC_&lt;token&gt;), the ungrouped device and the manual-entry device
/// are virtual devices of this kind.
/// </summary>
public class Device
{
    /// <summary>
    /// This is an identity key, so the database assigns ID on insert.
    /// </summary>
    [PrimaryKey(true)]
    public int ID { get; set; }

    public Guid NodeID { get; set; }

    [Required, StringLength(200)]
    public string Acronym { get; set; } = string.Empty;

    [StringLength(200)]
    public string? Name { get; set; }

    public bool IsConcentrator { get; set; }

    public int? HistorianID { get; set; }

    public int? ProtocolID { get; set; }

    public bool Enabled { get; set; }
}
