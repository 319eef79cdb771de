/*
 * Applies the configured OrphanHandling mode to devices that are in DeviceByAcronym but that the
 * ingest neither processed nor skipped. A percentage guard downgrades a destructive mode to Leave
 * when too large a share of devices is orphaned. Disable turns off the device, its enabled
 * measurements and its prefix-matched adapters. Delete removes the device, its adapters and its
 * measurements, purges them from the in-memory lookups so later stages cannot resolve them, and
 * can remove stale output files. Each orphan is recorded in Orphans and DeviceActions, so the run
 * summary reports it.
 */
using DNP3ConfigLoader.TableOperations;

namespace DNP3ConfigLoader;

public static class DeviceReconciliation {
    /// <summary>
    /// Must run after ingest has filled ProcessedDeviceAcronyms and SkippedDeviceAcronyms; with
    /// both empty, every known device would count as an orphan.
    /// </summary>
    public static void Reconcile(ProcessParameters processParams) {
        Console.WriteLine();
        Console.WriteLine("Reconciling devices no longer present in the CIM export...");

        // Orphans = devices in the database that the CIM export no longer contains. Anything the
        // ingest reached -- processed normally, or recorded as skipped -- is not an orphan.
        List<Device> orphans = [];

        foreach ((string acronym, Device device) in processParams.DeviceByAcronym) {
            if (!processParams.ProcessedDeviceAcronyms.Contains(acronym) &&
                !processParams.SkippedDeviceAcronyms.Contains(acronym))
                orphans.Add(device);
        }

        if (orphans.Count == 0) {
            Console.WriteLine("    Done! No orphaned devices found");
            return;
        }

        // Deterministic processing order for the run summary, independent of dictionary iteration.
        orphans = [.. orphans.OrderBy(device => device.Acronym, StringComparer.OrdinalIgnoreCase)];

        OrphanHandlingMode mode = processParams.Settings.OrphanHandling;
        int totalDevices = processParams.DeviceByAcronym.Count;
        // Example: 3 orphans among 40 devices gives 3 / 40 * 100 = 7.5, printed as "7.5%".
        double orphanPercent = totalDevices == 0 ? 0.0 : orphans.Count / (double)totalDevices * 100.0;

        Console.WriteLine($"    Orphaned devices detected: {orphans.Count:N0} of {totalDevices:N0} ({orphanPercent:F1}%)");

        // A mass-orphan event almost always means a partial CIM export rather than a genuine
        // decommissioning, and with a destructive OrphanHandling mode the consequence is substantial
        // idempotent re-ingest damage. Refuse the destructive action above the configured threshold.
        if (mode != OrphanHandlingMode.Leave && orphanPercent > processParams.Settings.MaxOrphanDeviceRemovalPercent) {
            string message =
                $"Orphan guard tripped: {orphans.Count:N0} of {totalDevices:N0} devices ({orphanPercent:F1}%) are absent from the CIM export, " +
                $"exceeding MaxOrphanDeviceRemovalPercent ({processParams.Settings.MaxOrphanDeviceRemovalPercent:F1}%). " +
                $"OrphanHandling={mode} was NOT applied -- devices were left in place. " +
                "Verify the CIM export is complete, then re-run; raise the threshold if the removal is genuinely intended.";

            Console.WriteLine("    ERROR: " + message);
            processParams.Warnings.Add(message);
            // Only the local mode changes, so every orphan is still recorded with action None,
            // while Settings.OrphanHandling keeps its configured value.
            mode = OrphanHandlingMode.Leave;
        }

        foreach (Device device in orphans) {
            // A device with no entry in MeasurementByDeviceID gets an empty list; sorting by
            // PointID keeps output order stable.
            List<Measurement> measurements = [.. processParams.MeasurementByDeviceID.GetValueOrDefault(device.ID, [])
                .OrderBy(measurement => measurement.PointID)];

            // Captured before ApplyMode because the Disable path changes device.Enabled.
            bool wasEnabled = device.Enabled;
            TableAction action = ApplyMode(processParams, device, measurements, mode);

            processParams.Orphans.Add(new OrphanDevice {
                Acronym = device.Acronym,
                Name = device.Name ?? string.Empty,
                WasEnabled = wasEnabled,
                MeasurementCount = measurements.Count,
                Action = action.ToString(),
            });

            processParams.DeviceActions.Add((device.Acronym, action));

            Console.WriteLine($"      {device.Acronym}: {measurements.Count:N0} measurements -- {action}");
        }

        // Prints the configured mode, not the one actually applied after a guard downgrade.
        Console.WriteLine($"    Done! Reconciled {orphans.Count:N0} orphaned devices (OrphanHandling={processParams.Settings.OrphanHandling})");
    }

    /// <summary>
    /// Carries out one orphan's handling and returns one TableAction that summarises the device and
    /// its measurements for the report.
    /// </summary>
    private static TableAction ApplyMode(ProcessParameters processParams, Device device, List<Measurement> measurements, OrphanHandlingMode mode) {
        switch (mode) {
            case OrphanHandlingMode.Leave:
                return TableAction.None;

            case OrphanHandlingMode.Disable: {
                // A disabled device must not keep publishing, so its measurements are disabled too.
                int disabledMeasurements = 0;

                foreach (Measurement measurement in measurements) {
                    // Measurements that are already disabled are neither written nor recorded, so
                    // a re-run does not add duplicate Disabled actions.
                    if (!measurement.Enabled)
                        continue;

                    measurement.Enabled = false;
                    processParams.MeasurementTable.UpdateRecord(measurement);
                    processParams.MeasurementActions.Add((measurement, TableAction.Disabled));
                    disabledMeasurements++;
                }

                DisableAdapters(processParams, device, measurements, deleteInstead: false);

                TableAction action = DeviceOperations.Disable(processParams.DeviceTable, device);

                // Example: a device that was already disabled but still had 2 enabled measurements
                // is reported as Disabled; otherwise the device operation's own result is
                // returned.
                if (action == TableAction.Disabled || disabledMeasurements > 0)
                    return TableAction.Disabled;

                return action;
            }

            case OrphanHandlingMode.Delete: {
                TableAction action = DeviceOperations.Delete(processParams.Connection, device);

                // If the device row was not deleted, its adapters, measurements and lookups are
                // left untouched.
                if (action != TableAction.Deleted)
                    return action;

                // The device row is gone, but Measurement.DeviceID is plain (nullable) metadata with no
                // declared relationship, so its rows must be removed explicitly.
                DisableAdapters(processParams, device, measurements, deleteInstead: true);
                MeasurementOperations.DeleteAll(processParams.Connection, measurements);

                // Each deleted measurement is removed from every lookup it can be found under, so
                // later stages in the same run do not resolve a deleted row.
                foreach (Measurement measurement in measurements) {
                    processParams.MeasurementActions.Add((measurement, TableAction.Deleted));
                    processParams.MeasurementBySignalID.Remove(measurement.SignalID);

                    if (!string.IsNullOrEmpty(measurement.SignalReference))
                        processParams.MeasurementBySignalReference.Remove(measurement.SignalReference);

                    if (measurement.DeviceID.HasValue)
                        processParams.MeasurementByDeviceAndPointTag.Remove(ProcessParameters.MeasurementKey(measurement.DeviceID.Value, measurement.PointTag));
                }

                processParams.MeasurementByDeviceID.Remove(device.ID);
                // Removing from DeviceByAcronym here is possible because Reconcile iterates the
                // separate orphans list, not the dictionary.
                processParams.DeviceByAcronym.Remove(device.Acronym);

                CleanupStaleFiles(processParams, device.Acronym);

                return action;
            }

            default:
                // Reached only for an OrphanHandlingMode value not listed above.
                throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unhandled orphan handling mode.");
        }
    }

    private static void DisableAdapters(ProcessParameters processParams, Device device, List<Measurement> measurements, bool deleteInstead) {
        // Adapters for a device are matched by the "{ACRONYM}." instance name prefix.
        string prefix = device.Acronym + ".";

        // The dot in the prefix stops device "SUB1" from matching "SUB10.Calc" while still
        // matching "SUB1.Calc". ToList materialises the matches first, because the delete path
        // removes entries from CustomActionAdapterByName inside the loop.
        foreach (CustomActionAdapter adapter in processParams.CustomActionAdapterByName.Values.Where(adapter => adapter.AdapterName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).OrderBy(adapter => adapter.AdapterName, StringComparer.OrdinalIgnoreCase).ToList()) {
            TableAction adapterAction = deleteInstead
                ? CustomActionAdapterOperations.Delete(processParams.CustomActionAdapterTable, adapter)
                : CustomActionAdapterOperations.Disable(processParams.CustomActionAdapterTable, adapter);

            // The lookup entry is dropped only when the delete reports Deleted, so a failed delete
            // leaves the adapter findable.
            if (adapterAction == TableAction.Deleted)
                processParams.CustomActionAdapterByName.Remove(adapter.AdapterName);

            Console.WriteLine($"        adapter {adapter.AdapterName} -- {adapterAction}");
        }
    }

    private static void CleanupStaleFiles(ProcessParameters processParams, string deviceAcronym) {
        if (!processParams.Settings.CleanupStaleFiles)
            return;

        // Example: "SUB1-DNP3" gives the base "SUB1", so the files targeted are
        // SUB1-DNP3-config.xml, SUB1-DNP3-mapping.xml and SUB1-tagmap.csv. The directories are
        // joined by plain concatenation, so they must already end with a separator.
        string baseAcronym = deviceAcronym.EndsWith("-DNP3", StringComparison.OrdinalIgnoreCase)
            ? deviceAcronym[..^"-DNP3".Length]
            : deviceAcronym;

        string[] filesToRemove = [
            $"{processParams.OutputDirectory}{deviceAcronym}-config.xml",
            $"{processParams.OutputDirectory}{deviceAcronym}-mapping.xml",
            $"{processParams.TagMapDirectory}{baseAcronym}-tagmap.csv",
        ];

        foreach (string filePath in filesToRemove) {
            if (!File.Exists(filePath))
                continue;

            // Only IO and access errors are turned into warnings so one locked file does not stop
            // reconciliation; other exceptions propagate.
            try {
                File.Delete(filePath);
                Console.WriteLine($"        removed stale file {filePath}");
            }
            catch (IOException exception) {
                processParams.Warnings.Add($"Could not remove stale file \"{filePath}\": {exception.Message}");
            }
            catch (UnauthorizedAccessException exception) {
                processParams.Warnings.Add($"Could not remove stale file \"{filePath}\": {exception.Message}");
            }
        }
    }
}
