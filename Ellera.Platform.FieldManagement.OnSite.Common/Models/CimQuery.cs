using System.Management;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Models;

/// <summary>
/// A WMI query whose results are reported under <see cref="GroupName" />, optionally filtered,
/// sorted and cut to a number of results, in that order.
/// </summary>
public class CimQuery(
    string groupName,
    string query,
    string? scope = null,
    Func<List<ManagementObject>, List<ManagementObject>>? sortFunction = null,
    Func<List<ManagementObject>, List<ManagementObject>>? filterFunction = null,
    int? maxResults = null)
{
    public string GroupName { get; } = groupName;

    public string Query { get; } = query;

    public string? Scope { get; } = scope;

    public Func<List<ManagementObject>, List<ManagementObject>>? SortFunction { get; } = sortFunction;

    public Func<List<ManagementObject>, List<ManagementObject>>? FilterFunction { get; } = filterFunction;

    public int? NumberOfResultsToTake { get; } = maxResults;
}
