/*
 * Compares a device's previously written mapping XML with the newly computed index mappings.
 * ReadExisting turns the old file into a (map type, DNP index) to point ID dictionary. Compare
 * takes that dictionary and the current map sections and reports four kinds of change: slots whose
 * point changed, points moved to another index within the same map type, new slots, and vanished
 * slots. An empty previous dictionary yields no report, so a missing or unreadable file, or a
 * first run, produces nothing.
 */
using System.Xml.Linq;

namespace DNP3ConfigLoader;

public static class MappingDiff {
    /// <summary>
    /// Returns an empty dictionary when the file is missing or has no root element. Any parse
    /// failure adds a warning and returns whatever was collected before it.
    /// </summary>
    public static Dictionary<(string MapType, int DNPIndex), int> ReadExisting(string mappingFilePath, List<string> warnings) {
        Dictionary<(string MapType, int DNPIndex), int> result = [];

        if (!File.Exists(mappingFilePath))
            return result;

        try {
            // Decoding as Latin-1 maps every byte to one character, so decoding itself cannot fail
            // on any byte value.
            XDocument document = XDocument.Parse(System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(mappingFilePath)));

            if (document.Root is null)
                return result;

            // Every child element whose local name ends in "Map" is treated as a section, for
            // example "AnalogMap" gives the map type "Analog".
            foreach (XElement mapElement in document.Root.Elements().Where(element => element.Name.LocalName.EndsWith("Map", StringComparison.Ordinal))) {
                string mapType = mapElement.Name.LocalName[..^"Map".Length];

                foreach (XElement mappingElement in mapElement.Elements("Mapping")) {
                    // Entries with a missing or non-integer tsfId or dnpIndex are skipped. A
                    // repeated slot keeps the last point seen.
                    if (!int.TryParse(mappingElement.Element("tsfId")?.Value, out int pointID))
                        continue;

                    if (!int.TryParse(mappingElement.Element("dnpIndex")?.Value, out int dnpIndex))
                        continue;

                    result[(mapType, dnpIndex)] = pointID;
                }
            }
        }
        catch (Exception exception) {
            warnings.Add($"Could not read existing mapping file \"{mappingFilePath}\" for comparison: {exception.Message}");
        }

        return result;
    }

    /// <summary>
    /// Unchanged slots produce no entry; every other current slot yields exactly one entry,
    /// followed by one entry for each vanished previous slot.
    /// </summary>
    public static List<MappingReassignment> Compare(string deviceAcronym, Dictionary<(string MapType, int DNPIndex), int> previous, Dictionary<string, List<IndexMapping>> mapSections) {
        List<MappingReassignment> reassignments = [];

        if (previous.Count == 0)
            return reassignments;

        Dictionary<(string MapType, int DNPIndex), IndexMapping> current = [];

        foreach ((string mapType, List<IndexMapping> mappings) in mapSections) {
            foreach (IndexMapping mapping in mappings)
                current[(mapType, mapping.Index)] = mapping;
        }

        // Per map type, work out which previously occupied indices now carry a different point.
        Dictionary<int, (string MapType, int DNPIndex)> previousByPoint = [];

        foreach (KeyValuePair<(string MapType, int DNPIndex), int> item in previous)
            previousByPoint[item.Value] = item.Key;

        foreach (KeyValuePair<(string MapType, int DNPIndex), IndexMapping> item in current) {
            (string mapType, int dnpIndex) = item.Key;
            IndexMapping mapping = item.Value;
            int currentPointID = mapping.ID;

            // Example: previous Analog 5 held point 101 and now holds 102, which is reported as
            // IndexReowned.
            if (previous.TryGetValue((mapType, dnpIndex), out int previousPointID)) {
                if (previousPointID != currentPointID) {
                    reassignments.Add(new MappingReassignment {
                        DeviceAcronym = deviceAcronym,
                        MapType = mapType,
                        DNPIndex = dnpIndex,
                        PreviousPointID = previousPointID,
                        CurrentPointID = currentPointID,
                        PointTag = mapping.Measurement.PointTag,
                        Kind = ReassignmentKind.IndexReowned,
                    });
                }

                continue;
            }

            // The point existed in the previous mapping of this map type under a different index.
            if (previousByPoint.TryGetValue(currentPointID, out (string MapType, int DNPIndex) previousSlot) && previousSlot.MapType == mapType) {
                reassignments.Add(new MappingReassignment {
                    DeviceAcronym = deviceAcronym,
                    MapType = mapType,
                    DNPIndex = dnpIndex,
                    PreviousPointID = currentPointID,
                    CurrentPointID = currentPointID,
                    PointTag = mapping.Measurement.PointTag,
                    Kind = ReassignmentKind.IndexMoved,
                    PreviousDNPIndex = previousSlot.DNPIndex,
                });

                continue;
            }

            // A slot that was neither occupied before nor holds a moved point is Added, with
            // PreviousPointID 0.
            reassignments.Add(new MappingReassignment {
                DeviceAcronym = deviceAcronym,
                MapType = mapType,
                DNPIndex = dnpIndex,
                PreviousPointID = 0,
                CurrentPointID = currentPointID,
                PointTag = mapping.Measurement.PointTag,
                Kind = ReassignmentKind.Added,
            });
        }

        foreach (KeyValuePair<(string MapType, int DNPIndex), int> item in previous) {
            if (current.ContainsKey(item.Key))
                continue;

            (string mapType, int dnpIndex) = item.Key;

            // No current measurement exists for a vanished slot, so CurrentPointID is 0 and
            // PointTag is empty.
            reassignments.Add(new MappingReassignment {
                DeviceAcronym = deviceAcronym,
                MapType = mapType,
                DNPIndex = dnpIndex,
                PreviousPointID = item.Value,
                CurrentPointID = 0,
                PointTag = string.Empty,
                Kind = ReassignmentKind.Removed,
            });
        }

        return reassignments;
    }
}
