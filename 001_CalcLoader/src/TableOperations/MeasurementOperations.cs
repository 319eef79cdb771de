/*
 * Static helpers that upsert, preload, disable and delete Measurement rows through Gemstone
 * TableOperations and raw ADO queries. GetOrCreate matches an existing row by AlternateTagIndexed
 * and then by SignalReference, and writes only when a field differs; it can instead queue new rows
 * in a caller-owned list that FlushPendingInserts later writes in one pass. The Load methods fill
 * caller-supplied sets and dictionaries so that later matching runs in memory rather than as one
 * query per row. They add to whatever the collections already hold and never clear them. Disable
 * and Delete report their outcome as a TableAction and log failures to the console instead of
 * throwing.
 */
using System.Data;
using System.Data.Common;
using CalcLoader.TableOperations;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Timeseries;
using Microsoft.Data.SqlClient;

namespace CalcLoader.TableOperations;

public static class MeasurementOperations
{
    /// <summary>
    /// Returns the matched or new record with None, Created, Updated or Failed, and any exception
    /// becomes (null, Failed). Passing existingMeasurement skips both queries, and
    /// skipExistingLookup alone forces a new record.
    /// </summary>
    public static (Measurement? Record, TableAction Action) GetOrCreate(
        TableOperations<Measurement> measurementOps,
        int deviceID,
        int? historianID,
        int signalTypeID,
        string pointTag,
        string? mrid,
        string compositeID,
        string? signalReference,
        string? description,
        double adder = 0.0,
        double multiplier = 1.0,
        List<Measurement>? pendingInserts = null,
        bool skipExistingLookup = false,
        Measurement? existingMeasurement = null)
    {
        try
        {
            // Both descriptions are trimmed before comparing, so a difference only in surrounding
            // whitespace does not count as a change.
            string newDescription = description?.Trim() ?? string.Empty;

            // look frist by mrid= in Alternate field, alternate field contains ISO 19110 composite identifier of the format:
            // [schemaId]:[id]:[extension]:[version]
            // then search by SignalReference which should uniquely identify any measurement
            Measurement? existing = existingMeasurement;

            if (existing is null && !skipExistingLookup)
            {
                // An empty mrid skips the AlternateTag query, leaving SignalReference as the only
                // lookup key.
                if (!string.IsNullOrEmpty(mrid))
                    existing = measurementOps.QueryRecordWhere("AlternateTagIndexed = {0}", mrid);

                if (existing is null)
                    existing = measurementOps.QueryRecordWhere("SignalReference = {0}", signalReference!);
            }

            // A row found by query keeps its stored SignalReference, while a caller-supplied row
            // takes the argument. For example, a row found by mrid that stores "DEV!CALC-1" keeps
            // it even if "DEV!CALC-7" is passed.
            string effectiveSignalReference = existingMeasurement is null && !string.IsNullOrEmpty(existing?.SignalReference)
                ? existing.SignalReference
                : signalReference!;

            // Preserve PointTag on updates because downstream configuration references existing point tags.
            string effectivePointTag = !string.IsNullOrEmpty(existing?.PointTag) ? existing.PointTag : pointTag;

            // Compare fields before committing to the database. If
            // all of them are the same the row is already current.
            string existingDescription = existing?.Description?.Trim() ?? string.Empty;

            if (existing is not null
                && existing.DeviceID == deviceID
                && existing.HistorianID == historianID
                && existing.SignalTypeID == signalTypeID
                && existing.PointTag == effectivePointTag
                && existing.AlternateTag == (string.IsNullOrEmpty(mrid) ? compositeID : mrid)
                && existing.SignalReference == effectiveSignalReference
                && existingDescription == newDescription
                && existing.Adder == adder
                && existing.Multiplier == multiplier)
            {
                return (existing, TableAction.None);
            }

            // isNew must be captured before the ??= below, because after it existing is never
            // null.
            bool isNew = existing is null;
            existing ??= measurementOps.NewRecord();

            existing.HistorianID = historianID;
            existing.DeviceID = deviceID;
            existing.PointTag = effectivePointTag;
            existing.AlternateTag = string.IsNullOrEmpty(mrid) ? compositeID : mrid;
            existing.SignalReference = effectiveSignalReference;
            existing.SignalTypeID = signalTypeID;
            existing.Description = newDescription;
            existing.Adder = adder;
            existing.Multiplier = multiplier;

            //Subscribed Default to False
            existing.Internal = true;
            // Every write sets these three flags, so any update also re-enables a previously
            // disabled row.
            existing.Subscribed = false;
            existing.Enabled = true;

            if (isNew)
            {
                // A queued record is reported as Created but does not reach the database until
                // FlushPendingInserts runs, so lookups made in the meantime cannot find it.
                if (pendingInserts is not null)
                {
                    pendingInserts.Add(existing);
                    return (existing, TableAction.Created);
                }

                measurementOps.AddNewRecord(existing);
                return (existing, TableAction.Created);
            }

            measurementOps.UpdateRecord(existing);
            return (existing, TableAction.Updated);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"ERROR creating measurement for mrid=\"{mrid}\" pointTag=\"{pointTag}\": {ex.Message}");
            return (null, TableAction.Failed);
        }
    }

    /// <summary>
    /// Writes every queued record and then empties the list, returning how many were written. An
    /// empty list returns 0 without touching the connection.
    /// </summary>
    public static int FlushPendingInserts(AdoDataConnection connection, List<Measurement> pendingInserts)
    {
        if (pendingInserts.Count == 0)
            return 0;

        // The count is taken now because the list is cleared before returning.
        int count = pendingInserts.Count;

        // Fast path: native SqlClient bulk copy
        if (connection is { DatabaseType: DatabaseType.SQLServer, Connection: SqlConnection sqlConn })
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("SignalID", typeof(Guid));
            dt.Columns.Add("HistorianID", typeof(int));
            dt.Columns.Add("DeviceID", typeof(int));
            dt.Columns.Add("PointTag", typeof(string));
            dt.Columns.Add("AlternateTag", typeof(string));
            dt.Columns.Add("SignalTypeID", typeof(int));
            dt.Columns.Add("SignalReference", typeof(string));
            dt.Columns.Add("Adder", typeof(double));
            dt.Columns.Add("Multiplier", typeof(double));
            dt.Columns.Add("Description", typeof(string));
            dt.Columns.Add("Internal", typeof(bool));
            dt.Columns.Add("Subscribed", typeof(bool));
            dt.Columns.Add("Enabled", typeof(bool));
            dt.Columns.Add("CreatedOn", typeof(DateTime));
            dt.Columns.Add("CreatedBy", typeof(string));
            dt.Columns.Add("UpdatedOn", typeof(DateTime));
            dt.Columns.Add("UpdatedBy", typeof(string));

            foreach (Measurement m in pendingInserts)
            {
                // Values follow the column order above, and null references become DBNull for the
                // bulk copy.
                dt.Rows.Add(
                    m.SignalID,
                    (object?)m.HistorianID ?? DBNull.Value,
                    (object?)m.DeviceID ?? DBNull.Value,
                    m.PointTag,
                    m.AlternateTag ?? (object)DBNull.Value,
                    m.SignalTypeID,
                    m.SignalReference,
                    m.Adder,
                    m.Multiplier,
                    m.Description ?? (object)DBNull.Value,
                    m.Internal,
                    m.Subscribed,
                    m.Enabled,
                    m.CreatedOn,
                    m.CreatedBy,
                    m.UpdatedOn,
                    m.UpdatedBy
                );
            }

            using SqlBulkCopy bulkCopy = new SqlBulkCopy(sqlConn, SqlBulkCopyOptions.FireTriggers, null);
            bulkCopy.DestinationTableName = "Measurement";
            // FireTriggers lets table triggers run on the inserted rows, and rows are sent in
            // batches of 1000, so 2500 rows go as three batches.
            bulkCopy.BatchSize = 1000;

            foreach (DataColumn col in dt.Columns)
                bulkCopy.ColumnMappings.Add(col.ColumnName, col.ColumnName);

            bulkCopy.WriteToServer(dt);
        }
        else
        {
            // Fallback: individual inserts
            TableOperations<Measurement> fallback = new TableOperations<Measurement>(connection);

            foreach (Measurement m in pendingInserts)
                fallback.AddNewRecord(m);
        }

        // The list is cleared only after a successful write. Because there is no catch here, an
        // exception leaves the queue intact and reaches the caller.
        pendingInserts.Clear();
        return count;
    }

    /// <summary>
    /// Loads rows with a non-empty AlternateTag whose Description contains one of six
    /// space-surrounded marker words, or whose device acronym matches the LIKE template. A row goes
    /// into byCompositeID when its tag is in dnp3CompositeIDs and into byMrid otherwise, so
    /// LoadDNP3CompositeIDs must fill that set first. A later duplicate tag overwrites an earlier
    /// one.
    /// </summary>
    public static void LoadAllMeasurements(TableOperations<Measurement> measurementOps,
        string dnp3DeviceAcronymTemplate,
        HashSet<string> dnp3CompositeIDs,
        Dictionary<string, Measurement> byMrid,
        Dictionary<string, Measurement> byCompositeID,
        Dictionary<int, int> signalReferenceIndexByDeviceID)
    {
        IEnumerable<Measurement> records = measurementOps.QueryRecordsWhere("AlternateTag IS NOT NULL AND AlternateTag <> '' AND (\n    Description LIKE {0} OR Description LIKE {1} OR Description LIKE {2} OR Description LIKE {3} OR Description LIKE {4} OR Description LIKE {5} OR\n    DeviceID IN (\n        SELECT D.ID FROM Device D WHERE D.Acronym LIKE {6})\n)",
        "% calc-new %",
        "% calc-shared %",
        "% constant %",
        "% accumulator %",
        "% additional-output %",
        "% manual-entry %",
        dnp3DeviceAcronymTemplate);

        foreach (Measurement record in records)
        {
            if (record is null)
                continue;

            if (record.DeviceID is not null)
            {
                int deviceID = record.DeviceID.GetValueOrDefault();
                // Counts loaded rows per device, adding to any existing count; three rows on
                // device 12 raise entry 12 by 3.
                signalReferenceIndexByDeviceID.TryGetValue(deviceID, out int currentIndex);

                signalReferenceIndexByDeviceID[deviceID] = currentIndex + 1;
            }

            string? mrid = record.AlternateTag;

            if (string.IsNullOrEmpty(mrid))
                continue;

            if (dnp3CompositeIDs.Contains(mrid))
                byCompositeID[mrid] = record;
            else
                byMrid[mrid] = record;
        }
    }

    /// <summary>
    /// Adds the AlternateTag of each measurement whose device acronym matches the LIKE pattern,
    /// filtering on the indexed column and skipping null or empty values.
    /// </summary>
    public static void LoadDNP3CompositeIDs(AdoDataConnection connection, string dnp3DeviceAcronymTemplate, HashSet<string> target)
    {
        (DbDataReader reader, DbCommand command) = connection.ExecuteReader("""
            SELECT M.AlternateTag
            FROM Measurement M
                INNER JOIN Device D ON M.DeviceID = D.ID
             WHERE D.Acronym LIKE {0} AND M.AlternateTagIndexed <> ''
            """,
            dnp3DeviceAcronymTemplate);

        using (command)
        using (reader)
        {
            while (reader.Read())
            {
                string? compositeID = reader[0] as string;

                if (!string.IsNullOrEmpty(compositeID))
                    target.Add(compositeID);
            }
        }
    }

    /// <summary>
    /// Maps the text after the first dot of each PointTag to its record, so "SUB1.KW" is stored
    /// under "KW". TryAdd keeps whichever record the query returns first for a suffix, and the
    /// query sets no order.
    /// </summary>
    public static void LoadMeasurementsByPointTagSuffix(TableOperations<Measurement> measurementOps, Dictionary<string, Measurement> target)
    {
        // Warning: there are many cases with this operation where there are must less than 1/2 * pointtag prefix overlap where this could report the wrong point...
        // To avoid this problem use comparison checks in the calling process.
        IEnumerable<Measurement> records = measurementOps.QueryRecordsWhere("PointTag IS NOT NULL AND PointTag LIKE {0}", "%.%");

        foreach (Measurement record in records)
        {
            if (record is null || string.IsNullOrEmpty(record.PointTag))
                continue;

            int dotIndex = record.PointTag.IndexOf('.');

            // A tag ending in its first dot, such as "SUB1.", would give an empty suffix and is
            // skipped.
            if (dotIndex < 0 || dotIndex == record.PointTag.Length - 1)
                continue;

            string suffix = record.PointTag[(dotIndex + 1)..];

            // Preload existing tags by suffix so we can enforce sibling prefix consistency
            // without hitting the database one tag at a time while parsing the master CSV.
            target.TryAdd(suffix, record);
        }
    }

    /// <summary>
    /// Adds every non-empty PointTag to target and records its AlternateTag as the owner. Tags with
    /// no AlternateTag appear in target but not in ownerByPointTag.
    /// </summary>
    public static void LoadAllPointTags(AdoDataConnection connection, HashSet<string> target, Dictionary<string, string> ownerByPointTag)
    {
        (DbDataReader reader, DbCommand command) = connection.ExecuteReader("SELECT PointTag, AlternateTag FROM Measurement WHERE PointTag IS NOT NULL");

        using (command)
        using (reader)
        {
            while (reader.Read())
            {
                string? pointTag = reader[0] as string;
                string? owningMrid = reader[1] as string;

                if (!string.IsNullOrEmpty(pointTag))
                {
                    target.Add(pointTag);

                    if (!string.IsNullOrEmpty(owningMrid))
                        ownerByPointTag[pointTag] = owningMrid;
                }
            }
        }
    }

    public static Measurement? QueryByCompositeID(TableOperations<Measurement> measurementOps, string? compositeID)
    {
        // A null or empty composite ID returns null without querying.
        return string.IsNullOrEmpty(compositeID)
            ? null
            : measurementOps.QueryRecordWhere("AlternateTagIndexed = {0}", compositeID);
    }

    public static Measurement? QueryBySignalID(TableOperations<Measurement> measurementOps, Guid signalID)
    {
        return measurementOps.QueryRecordWhere("SignalID = {0}", signalID);
    }

    public static TableAction Disable(TableOperations<Measurement> measurementOps, Measurement measurement)
    {
        try
        {
            // A row that is already disabled returns None and is not written.
            if (!measurement.Enabled)
                return TableAction.None;

            measurement.Enabled = false;

            measurementOps.UpdateRecord(measurement);

            return TableAction.Disabled;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"ERROR disabling Measurement SignalID={measurement.SignalID}: {ex.Message}");
            return TableAction.Failed;
        }
    }

    public static TableAction Delete(TableOperations<Measurement> measurementOps, Measurement measurement)
    {
        try
        {
            // There is no existence check: Deleted is reported whenever DeleteRecord returns
            // without throwing.
            measurementOps.DeleteRecord(measurement);

            return TableAction.Deleted;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"ERROR deleting Measurement SignalID={measurement.SignalID}: {ex.Message}");
            return TableAction.Failed;
        }
    }
}
