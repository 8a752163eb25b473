namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
/// Runs methods passed to it, and accumulates metrics
/// on log statements and timing for the methods passed.
/// </summary>
public interface IPerformanceMetrics
{
	/// <summary>
	/// Attempts to find a metric with the specified name
	/// </summary>
	/// <typeparam name="T"></typeparam>
	/// <param name="metricName"></param>
	/// <returns></returns>
	T? TryGetMetric<T>(string metricName) where T : IMetric, new();

	/// <summary>
	/// Takes the passed method and starts a stopwatch.
	/// When the method finishes it stops the stopwatch.
	/// </summary>
	/// <param name="metricName"></param>
	/// <param name="method"></param>
	/// <returns></returns>
	Task<TResult> WithPerformanceMetricAsync<TResult>(string metricName, Func<Task<TResult>> method);

	/// <summary>
	/// Takes the passed method and starts a stopwatch.
	/// When the method finishes it stops the stopwatch.
	/// </summary>
	/// <param name="metricName"></param>
	/// <param name="method"></param>
	/// <returns></returns>
	Task WithPerformanceMetricAsync(string metricName, Func<Task> method);

	/// <summary>
	/// Takes the passed method and starts a stopwatch.
	/// When the method finishes it stops the stopwatch.
	/// </summary>
	/// <param name="metricName"></param>
	/// <param name="method"></param>
	/// <returns></returns>
	void WithMetric(string metricName, Action method);

	/// <summary>
	/// Used to get the details report of metrics.
	/// </summary>
	/// <returns></returns>
	object GetReportDetail();
}
