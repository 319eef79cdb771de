using System;
using System.Collections.Generic;
using Gemstone.Data.Model;

namespace ICCPConfigLoader.TableOperations;

/// <summary>
/// Device operations
/// </summary>
public static class DeviceOperations
{
    /// <summary>
    /// Loads all devices for ICCP protocol
    /// </summary>
    /// <param name="deviceOps">Table operation object for Device model</param>
    /// <param name="iccpProtocolID">The Protocol ID of the device</param>
    /// <param name="byAcronym">Dictionary of devices keyed by acronym</param>
    public static void LoadAllForICCP(TableOperations<Device> deviceOps, int iccpProtocolID, Dictionary<string, Device> byAcronym)
    {
        // Load all devices that use the specified protocol
        IEnumerable<Device?> devices = deviceOps.QueryRecordsWhere("ProtocolID = {0}", iccpProtocolID);

        foreach (Device? device in devices)
        {
            if (device is null || string.IsNullOrEmpty(device.Acronym))
                continue;

            // Later rows with the same acronym replace earlier ones; rows with no acronym are
            // skipped because they cannot be keyed.
            byAcronym[device.Acronym] = device;
        }
    }

    /// <summary>
    /// Gets Device record
    /// </summary>
    /// <param name="deviceOps">Table operation object for Device model</param>
    /// <param name="nodeID">NodeID of record</param>
    /// <param name="historianID">Historian ID of record</param>
    /// <param name="protocolID">Device's protocol ID</param>
    /// <param name="deviceAcronym">Device's acronym</param>
    /// <param name="deviceName">Device's friendly name</param>
    /// <param name="connectionString">Device's connection string</param>
    /// <param name="enabled">Device's enabled state</param>
    /// <param name="existingRecord">Preloaded existing device, if any. When its natural key matches, no database call is made.</param>
    /// <returns>Device</returns>
    public static Device? GetDeviceRecord(TableOperations<Device> deviceOps, Guid nodeID, int? historianID, int? protocolID, string deviceAcronym, string deviceName,
        string connectionString, bool enabled, Device? existingRecord = null)
    {
        // Any failure, including a failed insert or requery, is reported on the console and turned
        // into a null return, so callers must handle null.
        try
        {
            // If already cached in memory, we can skip further database calls
            if (existingRecord is not null && 
                existingRecord.NodeID == nodeID && 
                existingRecord.HistorianID == historianID &&
                existingRecord.ProtocolID == protocolID && 
                existingRecord.Name == deviceName && 
                existingRecord.ConnectionString == connectionString)
            {
                return existingRecord;
            }

            // A preloaded record is edited in place, so the caller's cached instance reflects the
            // update.
            Device? record = existingRecord ?? deviceOps.NewRecord() ?? throw new InvalidOperationException("Failed to create new Device record.");
            bool isNewRecord = existingRecord is null;

            record.NodeID = nodeID;
            record.Acronym = deviceAcronym;
            record.Name = deviceName;
            record.HistorianID = historianID;
            record.ProtocolID = protocolID;
            record.ConnectionString = connectionString;
            record.IsConcentrator = false;

            if (isNewRecord)
            {
                // Enabled is only set for new devices, so an update never re-enables or disables a
                // device someone changed by hand.
                record.Enabled = enabled;
                deviceOps.AddNewRecord(record);

                // When the ID was not assigned by the insert, re-query the record:
                if (record.ID == 0)
                    record = deviceOps.QueryRecordWhere("Acronym = {0}", deviceAcronym) ?? throw new InvalidOperationException($"Device.ID was not assigned after AddNewRecord and " +
                        $"requery for acronym \"{deviceAcronym}\" returned null.");
            }
            else
            {
                deviceOps.UpdateRecord(record);
            }

            return record;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error occurred while reading or creating Device record for \"{deviceName}\": {ex.Message}");
            return null; // Return null if an error occurs
        }
    }
}
