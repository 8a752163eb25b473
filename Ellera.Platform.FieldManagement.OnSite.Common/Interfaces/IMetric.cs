using System.Dynamic;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
/// A named measurement that can be started, stopped and reported.
/// </summary>
public interface IMetric
{
	/// <summary>
	/// Gets the name of the metric
	/// </summary>
	string MetricName { get; }

	/// <summary>
	/// Starts measuring
	/// </summary>
	void StartMeasurement();

	/// <summary>
	/// Stops measuring
	/// </summary>
	void StopMeasurement();

	/// <summary>
	/// Produces the report for this metric
	/// </summary>
	/// <returns>The report of the metric</returns>
	ExpandoObject ToReport();
}
