namespace DNP3ConfigLoader;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

/// <summary>
/// Processes a CIM import / export file into a devices CSV file and tag map files.
/// </summary>
public static class CIMExportProcessor
{
    /// <summary>
    /// Processes the CIM export file located at the path specified in <see cref="ProcessParameters.Settings"/> and generates a devices CSV file and
    /// corresponding tag map files.
    /// </summary>
    /// <remarks>The method reads the CIM export file, extracts device information and associated points, and
    /// writes the results to CSV files as specified in the configuration. The tag map files are created in the
    /// tag map directory given by the process parameters. This method is
    /// typically used to prepare device data for integration with systems that require device mapping and telemetric
    /// points.</remarks>
    /// <param name="processParams">An object containing configuration settings, file paths, and collections used to read the CIM export and to
    /// write the processed device and map data. The properties of this parameter determine the source CIM file, output
    /// locations, and file naming. This parameter must not be null.</param>
    public static void ProcessCIMExportFile(ProcessParameters processParams)
    {
        // Dictionary of devices keyed by device name
        Dictionary<string, CIMDevice> cimDevices = [];

        using (StreamReader reader = new(processParams.Settings.CIMExportFilePath))
        {
            // Read all non-comment lines
            List<string> lines = [];

            while (true)
            {
                string? line = reader.ReadLine();

                if (line is null)
                    break;

                // Lines starting with the comment prefix are dropped before the header is taken,
                // so the header is the first non-comment line.
                if (!line.StartsWith(processParams.Settings.CommentChar))
                    lines.Add(line);
            }

            // An export with no non-comment lines leaves the device list and tag maps unwritten.
            if (lines.Count == 0)
                return;

            // Get column names from the CIM export file's header columns
            string[] headerColumns = Common.ParseCSVLine(lines[0]);

            // Iterate through each line of the CIM external CSV point export and read relevant fields
            for (int lineNumber = 1; lineNumber < lines.Count; lineNumber++)
            {
                // Read values
                string[] values = Common.ParseCSVLine(lines[lineNumber]);

                Dictionary<string, string> mapValues = [];
                
                // Map values to column names
                for (int i = 0; i < headerColumns.Length && i < values.Length; i++)
                    mapValues[headerColumns[i].Trim()] = values[i].Trim();

                // Skip any devices without an RTU Name
                if (!mapValues.TryGetValue("RTU Name", out string? cimDeviceName) || string.IsNullOrWhiteSpace(cimDeviceName))
                    continue;

                // Substation, IP address and connection come only from the first row of each RTU;
                // later rows add points without changing the device.
                if (!cimDevices.ContainsKey(cimDeviceName))
                {
                    // Skip any points without a valid IP address
                    if (!mapValues.TryGetValue("IP address", out string? cimIPAddress) || string.IsNullOrWhiteSpace(cimIPAddress))
                        continue;

                    // Substation defaults to the RTU name when not assigned
                    string cimSubstationName = mapValues.TryGetValue("Substation", out string? mappedSubstationName) && !string.IsNullOrWhiteSpace(mappedSubstationName)
                        ? mappedSubstationName
                        : cimDeviceName;

                    string cimConnectionString = $"{cimIPAddress}:{processParams.Settings.DefaultDNP3Port}";

                    // Add a new CIM Device entry
                    cimDevices[cimDeviceName] = new()
                    {
                        Name = cimDeviceName, 
                        Substation = cimSubstationName, 
                        Connection = cimConnectionString,
                        TagMapFileName = processParams.TagMapDirectory + cimDeviceName + "-tagmap.csv"
                    };
                }

                // Add mapped values into CIM device's point dictionary
                cimDevices[cimDeviceName].Rows.Add(mapValues);
            }
        }

        if (cimDevices.Count == 0)
        {
            Console.WriteLine($"     WARNING: No devices found in CIM export file.");
            return;
        }

        Console.WriteLine($"     Found {cimDevices.Count:N0} devices in CIM export file");

        // Create devices CSV
        using (StreamWriter writer = new(processParams.Settings.DeviceCSVFilePath))
        {
            // Write header
            writer.WriteLine("Name,Substation,Connection,TagMapFileName");

            foreach (CIMDevice cimDevice in cimDevices.Values)
                writer.WriteLine($"{Common.EscapeCSVField(cimDevice.Name)},{Common.EscapeCSVField(cimDevice.Substation)},{Common.EscapeCSVField(cimDevice.Connection)},{Common.EscapeCSVField(cimDevice.TagMapFileName)}");
        }

        // Create tag maps
        int deviceCount = 0;
        // The count covers every skipped row while the set holds each distinct type once, so the
        // warning list gets one entry per type.
        int skippedTelemetryTypeCount = 0;
        HashSet<string> skippedTelemetryTypes = new(StringComparer.OrdinalIgnoreCase);

        foreach (CIMDevice cimDevice in cimDevices.Values)
        {
            using StreamWriter writer = new(cimDevice.TagMapFileName);
            
            // Write header
            writer.WriteLine("MapType,DNPIndex,TagName,AlternateTag,Scale,Offset,Negate,Concatenate,InvertSBit,InvertXBit");

            // Write each mapped device point
            foreach (Dictionary<string, string> pointRow in cimDevice.Rows)
            {
                // Fill map type based on telemetry type
                string cimTelemetryType = pointRow.GetValueOrDefault("Telemetry Type", "")?.Trim().ToLowerInvariant() ?? "";

                string dnpMapType;

                switch (cimTelemetryType)
                {
                    case "analog" :
                        // Analog Input (AI)
                        dnpMapType = "analog";
                        break;
                    case "discrete":
                        // Binary Input (BI)
                        dnpMapType = "binary";
                        break;
                    default:
                        // Process Warning: Telemetry Type is not supported
                        skippedTelemetryTypeCount++;

                        // Only the first row of each unsupported type adds a warning; repeats are
                        // counted and skipped.
                        if (!skippedTelemetryTypes.Add(cimTelemetryType))
                            continue;

                        string unsupportedTypeWarning =
                            $"CIM rows with unsupported Telemetry Type \"{cimTelemetryType}\" are not mapped -- " +
                            $"first seen on device \"{cimDevice.Name}\", tag \"{pointRow.GetValueOrDefault("Output name Slow", "")}\"";

                        processParams.Warnings.Add(unsupportedTypeWarning);
                        continue;
                }

                string pointAddress = pointRow.GetValueOrDefault("PhysicalAddress", "0")?.Trim() ?? "0";

                string pointName = pointRow.GetValueOrDefault("Output name Slow", "")?.Trim() ?? "";

                // Fall back to the "Ouput name Slow" column spelling when "Output name Slow" isn't available
                if (string.IsNullOrWhiteSpace(pointName))
                    pointName = pointRow.GetValueOrDefault("Ouput name Slow", "")?.Trim() ?? "";
             
                string pointAlternateTag = pointRow.GetValueOrDefault("Telemetry SCADA CompositeID", "")?.Trim() ?? "";
                 
                // Missing and blank columns both fall back to the same default, so an empty scale
                // writes "1.0".
                string pointScale = pointRow.GetValueOrDefault("Scale", "1.0")?.Trim() ?? "";
                pointScale = string.IsNullOrEmpty(pointScale) ? "1.0" : pointScale;
                
                string pointOffset = pointRow.GetValueOrDefault("Offset", "0.0")?.Trim() ?? "";
                pointOffset = string.IsNullOrEmpty(pointOffset) ? "0.0" : pointOffset;
                
                string pointNegate = pointRow.GetValueOrDefault("Negate", "FALSE")?.Trim() ?? "";
                pointNegate = string.IsNullOrEmpty(pointNegate) ? "FALSE" : pointNegate;

                string pointConcatenate = pointRow.GetValueOrDefault("Concatenate", "FALSE")?.Trim() ?? "";
                pointConcatenate = string.IsNullOrEmpty(pointConcatenate) ? "FALSE" : pointConcatenate;
                
                string pointInvertSBit = pointRow.GetValueOrDefault("InvertSBit", "FALSE")?.Trim() ?? "";
                pointInvertSBit = string.IsNullOrEmpty(pointInvertSBit) ? "FALSE" : pointInvertSBit;

                string pointInvertXBit = pointRow.GetValueOrDefault("InvertXBit", "FALSE")?.Trim() ?? "";
                pointInvertXBit = string.IsNullOrEmpty(pointInvertXBit) ? "FALSE" : pointInvertXBit;

                writer.WriteLine($"{dnpMapType},{pointAddress},{Common.EscapeCSVField(pointName)},{Common.EscapeCSVField(pointAlternateTag)},{pointScale},{pointOffset},{pointNegate},{pointConcatenate},{pointInvertSBit},{pointInvertXBit}");
            }

            deviceCount++;

            // Progress prints every 25 devices, for example at 25, 50 and 75 of 80.
            if (deviceCount % 25 == 0)
                Console.WriteLine($"     Processed {deviceCount:N0} devices...");
        }

        Console.WriteLine($"     Processed {deviceCount:N0} devices and created tag map files in \"{processParams.TagMapDirectory}\" directory");

        if (skippedTelemetryTypeCount > 0) 
            Console.WriteLine($"     WARNING: {skippedTelemetryTypeCount:N0} CIM row(s) skipped -- unsupported Telemetry Type(s): {string.Join(", ", skippedTelemetryTypes.Order())}");
    }
}
