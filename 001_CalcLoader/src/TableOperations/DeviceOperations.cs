using Gemstone.Data.Model;
using System;

namespace CalcLoader.TableOperations;

/// <summary>
/// Abstraction over <see cref="Device"/> operations, including the loader-specific
/// get-or-create helper used to guarantee the virtual device exists before measurements are upserted.
/// </summary>
public static class DeviceOperations
{
    /// <summary>Return the virtual device identified by <paramref name="acronym"/>,
    /// creating it if it does not already exist.</summary>
    public static Device? GetOrCreateVirtualDevice(TableOperations<Device> deviceOps, Guid nodeID, int? historianID, int virtualProtocolID, string acronym)
    {
        Device? device = deviceOps.QueryRecordWhere("Acronym = {0}", acronym);

        if (device is not null)
            return device;

        device = deviceOps.NewRecord();

        // A null NewRecord is passed on to the caller as null and nothing is written.
        if (device is null)
            return null;

        device.NodeID = nodeID;
        device.Acronym = acronym;
        device.Name = acronym;
        device.HistorianID = historianID;
        device.ProtocolID = virtualProtocolID;
        device.IsConcentrator = false;
        device.Enabled = true;

        deviceOps.AddNewRecord(device);

        // The device is read back by Acronym so the caller gets the stored row, including anything
        // the database assigned on insert.
        return deviceOps.QueryRecordWhere("Acronym = {0}", acronym);
    }
}
