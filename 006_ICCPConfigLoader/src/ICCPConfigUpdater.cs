using System.Diagnostics.CodeAnalysis;
using System.Xml.Linq;
using System.Xml.XPath;

namespace ICCPConfigLoader;

/// <summary>
/// Class used to help update the ICCP configuration header section with all found points.
/// </summary>
/// <remarks>
/// Every existing child node is accessed via Element() with an explicit null check, so a corrupt base file throws a
/// descriptive exception naming the missing element instead of a NullReferenceException.
/// </remarks>
public static class ICCPConfigUpdater
{
    /// <summary>
    /// Rewrites the ClientObjects counts and entry collections of the base config with the supplied points, saving
    /// back in place (settings.JalbeTecConfigPath) after backing up the original file.
    /// </summary>
    /// <param name="processParams">Context shared across the load - settings carry the config path.</param>
    /// <param name="points">Processed points as (tag name, declared ICCP data type) pairs to rewrite.</param>
    public static void UpdateICCPConfig(ProcessParameters processParams, List<(string Tag, string DataType)> points)
    {
        string configPath = processParams.Settings.JalbeTecConfigPath;

        // Throws rather than creating a file, because the update only edits elements that already
        // exist in the base file.
        if (!File.Exists(configPath))
        {
            throw new FileNotFoundException(
                $"ICCP configuration file not found at \"{configPath}\". Install JALBETEC or provide an initial config before running the loader.",
                configPath);
        }

        Console.WriteLine("      Backing up existing ICCP config file...");
        // The .bak copy is overwritten on every run, so it holds only the state before the latest
        // rewrite.
        File.Copy(configPath, configPath + ".bak", overwrite: true);

        Console.WriteLine("      Loading existing ICCP config as update base...");

        XDocument configFile = XDocument.Load(configPath);

        XElement rootElement = configFile.Root ?? throw new InvalidOperationException("Base ICCP config XML has no root element.");
        XElement remoteControlCenters = GetElement(rootElement, "RemoteControlCenters");
        XElement remoteControlCenter = GetElement(remoteControlCenters, "RemoteControlCenter");
        XElement clientObjects = GetElement(remoteControlCenter, "ClientObjects");

        // Only client data values are populated. The other three counts are zeroed, and the data
        // set and transfer set collections are emptied below.
        GetElement(clientObjects, "NumVccDv").Value = points.Count.ToString();
        GetElement(clientObjects, "NumIccDv").Value = "0";
        GetElement(clientObjects, "NumIccDs").Value = "0";
        GetElement(clientObjects, "NumDsTs").Value = "0";

        XElement clientDataValues = GetElement(clientObjects, "ClientDataValues");
        // Existing entries are discarded, so the file lists exactly the points from this load.
        // Count is set to the number of Cdv children added below.
        clientDataValues.RemoveNodes();
        clientDataValues.SetAttributeValue("Count", points.Count.ToString());

        foreach ((string tag, string dataType) in points)
        {
            XElement pointDefinition = new XElement("Cdv");

            XElement objectName = new XElement("ObjName", tag);
            // Every point is written with VCC scope, whatever scope its tag map row declared.
            objectName.SetAttributeValue("Scope", "VCC");
            pointDefinition.Add(objectName);

            pointDefinition.Add(new XElement("DataType", dataType));
            pointDefinition.Add(new XElement("ReadOnly", "N"));
            pointDefinition.Add(new XElement("Status", "Ok"));

            clientDataValues.Add(pointDefinition);
        }

        XElement clientDataSets = GetElement(clientObjects, "ClientDataSets");
        clientDataSets.RemoveNodes();
        clientDataSets.SetAttributeValue("Count", "0");

        XElement clientDataSetTransferSets = GetElement(clientObjects, "ClientDataSetTransferSets");
        clientDataSetTransferSets.RemoveNodes();
        clientDataSetTransferSets.SetAttributeValue("Count", "0");

        // Saved in place. If anything above throws, the file stays unmodified and the .bak copy
        // already exists.
        configFile.Save(configPath);
    }

    /// <summary>
    /// Returns the named child element or throws a descriptive exception when the base file is malformed.
    /// </summary>
    /// <param name="parent">Parent element expected to contain the named child.</param>
    /// <param name="name">Local name of the expected child element.</param>
    /// <returns>The named child element.</returns>
    /// <exception cref="InvalidOperationException">The base config file is missing the named child.</exception>
    [SuppressMessage("Style", "IDE0055:Format document", Justification = "Let me put the \"?? throw\" in a place that makes sense")]
    private static XElement GetElement(XElement parent, string name) =>
        parent.Element(name) ?? throw new InvalidOperationException($"Bad base ICCP config: missing <{name}> under <{parent.Name}>.");
}
