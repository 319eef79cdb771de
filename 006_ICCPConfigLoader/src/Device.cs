using Gemstone.Data.Model;
using System.ComponentModel.DataAnnotations;

namespace ICCPConfigLoader;

/// <summary>
/// Row model for a device; the ICCP library adapter device is one of these.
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

    public string? ConnectionString { get; set; }

    public bool Enabled { get; set; }
}
