/*
 * The outcome of a single measurement write, as reported by MeasurementOperations.
 */
namespace CalcLoader.TableOperations;

public enum TableAction
{
    None,
    Created,
    Updated,
    Failed,
    Disabled,
    Deleted
}
