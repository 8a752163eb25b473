using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading.Tasks;
using Polly;
using Polly.Retry;
using Serilog;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Constants;

/// <summary>
/// Defines constants for policy names.
/// </summary>
public static class Policies
{
    #region Fields

    /// <summary>
    /// Shared jitter source. Random.Shared is thread-safe, so concurrent retries can draw from it.
    /// </summary>
    private static readonly Random _jitterer = Random.Shared;

    #endregion

    #region Properties

    /// <summary>
    /// Gets an asynchronous retry policy presetting for requesting authentication tokens.
    /// </summary>
    /// <remarks>
    /// Retries on <see cref="AuthenticationException"/> up to 3 times with exponential back-off with jitter.
    /// </remarks>
    public static AsyncRetryPolicy AuthenticationRetryPolicy => _authenticationRetryPolicy;

    /// <summary>
    /// Gets a synchronous retry policy preset for obtaining access to files.
    /// </summary>
    /// <remarks>
    /// Retries up to 3 times on any <see cref="IOException"/>, such as file in use, looping at an interval
    /// of 0.5 seconds.
    /// </remarks>
    public static RetryPolicy FileAccessRetryPolicy { get; } = Policy
        .Handle<IOException>()
        .WaitAndRetry(3,
            attemptCount => TimeSpan.FromMilliseconds(attemptCount * 500),
            (exception, sleepDuration, attemptNumber, context) =>
            {
                // Delays are 500, 1000 and 1500 ms for attempts 1 to 3, growing linearly rather
                // than at a fixed interval. Once the third retry fails, the IOException
                // propagates.
                Log.Logger
                    .ForContext("SourceContext", nameof(FileAccessRetryPolicy))
                    .Debug(exception, "A transient file access error occurred. Attempt {attemptNumber} {correlationId:B}, retrying in {sleepDuration}.", attemptNumber, context.CorrelationId, sleepDuration);
            });

    /// <summary>
    /// Gets a synchronous retry policy preset for deleting files and directories.
    /// </summary>
    /// <remarks>
    /// Retries up to 3 times on any <see cref="UnauthorizedAccessException"/>, such as read-only files or insufficient permissions,
    /// looping at an interval of 0.5 seconds.
    /// </remarks>
    public static RetryPolicy FileSystemDeleteRetryPolicy { get; } = Policy
        .Handle<UnauthorizedAccessException>()
        .WaitAndRetry(3,
            attemptCount => TimeSpan.FromMilliseconds(attemptCount * 500),
            (exception, sleepDuration, attemptNumber, context) =>
            {
                // Same linear 500/1000/1500 ms schedule; only UnauthorizedAccessException is
                // retried, and other exceptions pass straight through.
                Log.Logger
                    .ForContext("SourceContext", nameof(FileSystemDeleteRetryPolicy))
                    .Debug(exception, "An unauthorised access error occurred. Attempt {attemptNumber} {correlationId:B}, retrying in {sleepDuration}.", attemptNumber, context.CorrelationId, sleepDuration);
            });

    /// <summary>
    /// Gets an asynchronous retry policy preset for handling HTTP 429 Too Many Requests responses.
    /// </summary>
    /// <remarks>
    /// Retries once on receiving a 429 response. This retry will only occur if the response contains
    /// a RetryAfter header. The duration of the retry is based on the RetryAfter header in the response.
    /// If a 429 response is returned without a retry time, the request will immediately fail with the 429 response.
    /// </remarks>
    public static AsyncRetryPolicy<HttpResponseMessage> TooManyRequestsRetryPolicy { get; } = Policy
        .HandleResult<HttpResponseMessage>(r => r.StatusCode == HttpStatusCode.TooManyRequests && r.Headers.RetryAfter != null)
        .WaitAndRetryAsync(
            retryCount: 1,
            // A Retry-After given as an HTTP date waits until that date, or not at all once it has passed.
            (_, result, _) => result.Result.Headers.RetryAfter!.Delta ??
                              TimeSpan.FromTicks(Math.Max(0, (result.Result.Headers.RetryAfter.Date!.Value - DateTimeOffset.UtcNow).Ticks)),
            (exception, sleepDuration, attemptNumber, context) => {Log.Logger
                    .ForContext("SourceContext", nameof(TooManyRequestsRetryPolicy))
                    .Debug(exception!.Exception, "Too many requests have been sent to the API. Attempt {attemptNumber} {correlationId:B}, retrying in {sleepDuration}.", attemptNumber, context.CorrelationId, sleepDuration);
                // After the single retry, whatever response comes back, including another 429, is
                // returned to the caller.
                return Task.CompletedTask;
            });

    /// <summary>
    /// Gets an asynchronous retry policy for obtaining a remediation session lock.
    /// </summary>
    /// <remarks>
    /// Retries 4 times at increasing intervals while waiting for a lock to be released.
    /// </remarks>
    public static AsyncRetryPolicy<bool> RemediationLockRetryPolicy { get; } = Policy
        .HandleResult<bool>(result => result is false)
        .WaitAndRetryAsync(
            4,
            retryCount => TimeSpan.FromSeconds(Math.Pow(3, retryCount)),
            (result, sleepDuration, attemptNumber, context) => Log.Logger
                    .ForContext("SourceContext", nameof(RemediationLockRetryPolicy))
                    .Debug("An attempt by the remediation process to obtain an exclusive lock failed. Attempt {attemptNumber} {correlationId:B}, retrying in {sleepDuration}.", attemptNumber, context.CorrelationId, sleepDuration));

    #endregion

    #region Fields

    /// <summary>
    /// This field is declared after the public property that returns it. That works because the
    /// property reads it only when called, not during static initialisation.
    /// </summary>
    private static readonly AsyncRetryPolicy _authenticationRetryPolicy = Policy
        .Handle<AuthenticationException>()
        .WaitAndRetryAsync(3,
            retryCount => TimeSpan.FromMinutes(Math.Pow(2, retryCount)) + TimeSpan.FromSeconds(_jitterer.Next(0, 30)),
            (exception, sleepDuration, attemptNumber, context) =>
            {
                // Logging the absolute time makes long back-offs easy to match against other logs.
                var nextAttemptAt = DateTimeOffset.UtcNow.Add(sleepDuration);

                Log.Logger
                    .ForContext("SourceContext", nameof(AuthenticationRetryPolicy))
                    .Debug(exception, "An authentication token request failed. Attempt {attemptNumber} {correlationId:B}, retrying in {sleepDuration}. Next attempt at {nextAttemptAt}.", attemptNumber, context.CorrelationId, sleepDuration, nextAttemptAt);
            });

    #endregion
}
