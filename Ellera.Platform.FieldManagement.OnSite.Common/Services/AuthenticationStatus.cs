/*
 * Tracks whether token requests should be attempted, under a lock: a failure starts a back-off
 * window of the configured recovery interval and sets sustained-failure mode, and a success clears
 * both and raises AuthTokenObtained.
 */
using System;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Options;
using Light.GuardClauses;
using Microsoft.Extensions.Options;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

public sealed class AuthenticationStatus : IAuthenticationStatus
{
    private readonly TimeProvider _timeProvider;
    private readonly AuthTokenHandlerOptions _options;
    private readonly object _syncRoot = new();
    private DateTimeOffset? _retryNotBefore;
    private bool _sustainedFailureMode;

    public AuthenticationStatus(TimeProvider timeProvider, IOptions<AuthTokenHandlerOptions> options)
    {
        _timeProvider = timeProvider.MustNotBeNull();
        _options = options.MustNotBeNull().Value;
    }

    public bool IsInSustainedFailureMode
    {
        get
        {
            lock (_syncRoot)
            {
                return _sustainedFailureMode;
            }
        }
    }

    public event Action? AuthTokenObtained;

    public bool IsAuthTokenAvailable()
    {
        lock (_syncRoot)
        {
            // With no window pending, a token is available. Once the window has passed, it is
            // cleared here, but sustained-failure mode stays set until a success.
            if (!_retryNotBefore.HasValue)
            {
                return true;
            }

            DateTimeOffset utcNow = _timeProvider.GetUtcNow();

            if (utcNow >= _retryNotBefore.GetValueOrDefault())
            {
                _retryNotBefore = null;
                return true;
            }

            return false;
        }
    }

    public void SetAuthFailure()
    {
        lock (_syncRoot)
        {
            _sustainedFailureMode = true;
            // For example, with a five-minute interval, a failure at 10:00 makes
            // IsAuthTokenAvailable return false until 10:05.
            _retryNotBefore = _timeProvider.GetUtcNow().Add(_options.AuthFailureRecoveryInterval);
        }
    }

    public void SetAuthSuccess()
    {
        lock (_syncRoot)
        {
            _retryNotBefore = null;
            _sustainedFailureMode = false;
        }

        // The event is raised outside the lock, so handlers may call back into this object without
        // deadlocking.
        AuthTokenObtained?.Invoke();
    }
}
