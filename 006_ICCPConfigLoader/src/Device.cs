using Gemstone.Data.Model;
using Gemstone.Expressions.Model;
using System.ComponentModel.DataAnnotations;

namespace ICCPConfigLoader;

/// <summary>
/// Row model for a device; the ICCP library adapter device is one of these. Gemstone expressions
/// fill the device defaults from the loader's settings.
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

    [DefaultValueExpression("Settings.DefaultAccessID")]
    public int AccessID { get; set; }

    public int? ProtocolID { get; set; }

    public string? ConnectionString { get; set; }

    [DefaultValueExpression("Settings.DefaultFramesPerSecond")]
    public int FramesPerSecond { get; set; }

    [DefaultValueExpression("Settings.DefaultMeasurementReportingInterval")]
    public int MeasurementReportingInterval { get; set; }

    public bool Enabled { get; set; }
}
