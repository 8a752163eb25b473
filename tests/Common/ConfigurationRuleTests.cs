/*
 * Tests how LazyConfigurator finds a setting. A value in a passed list wins, then a value from the
 * loaded settings, and last the configured options default, which is also used when the text does
 * not parse. The tests also check that a LazyConfigurationProvider hands an already loaded value
 * to subscribers that arrive later. Create gives options defaults of four hours and five attempts,
 * and taking an existing provider lets two configurators share one set of loaded settings.
 */
using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Ellera.Platform.FieldManagement.OnSite.Common.Options;
using Ellera.Platform.FieldManagement.OnSite.Common.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Ellera.Platform.FieldManagement.OnSite.Tests.Common;

public class ConfigurationRuleTests
{
    private static (LazyConfigurator Configurator, LazyConfigurationProvider<List<ConfigurationSetting>> Settings) Create(
        LazyConfigurationProvider<List<ConfigurationSetting>>? settings = null)
    {
        settings ??= new LazyConfigurationProvider<List<ConfigurationSetting>>();
        var configurator = new LazyConfigurator(settings, new LazyConfigurationProvider<FieldConfiguration>(),
            Options.Create(new ConfigurationOptions { UpdatePollingInterval = TimeSpan.FromHours(4), ServiceRestartAttemptsBeforeLongIntervalMode = 5 }),
            NullLogger<LazyConfigurator>.Instance, ApplicationContext.FieldController);
        return (configurator, settings);
    }

    [Fact]
    public void Setting_is_looked_up_in_the_passed_list_then_the_loaded_settings_then_the_options_default()
    {
        var (configurator, settings) = Create();
        // Nothing is loaded and no list is passed, so the four-hour options default is returned.
        Assert.Equal(TimeSpan.FromHours(4), configurator.GetFieldConfigurationSetting<TimeSpan>("UpdatePollingInterval"));

        // The loaded text "00:30:00" parses as a TimeSpan of 30 minutes and overrides the default.
        settings.ConfigurationLoadComplete([new ConfigurationSetting { Key = "UpdatePollingInterval", Value = "00:30:00" }]);
        Assert.Equal(TimeSpan.FromMinutes(30), configurator.GetFieldConfigurationSetting<TimeSpan>("UpdatePollingInterval"));

        List<ConfigurationSetting> passed = [new() { Key = "UpdatePollingInterval", Value = "00:05:00" }];
        // The passed list's five minutes wins over the loaded thirty.
        Assert.Equal(TimeSpan.FromMinutes(5), configurator.GetFieldConfigurationSetting<TimeSpan>("UpdatePollingInterval", passed));
        // The passed list lacks this key and the loaded settings lack it too, so the options
        // default of 5 is returned.
        Assert.Equal(5, configurator.GetFieldConfigurationSetting<int>("ServiceRestartAttemptsBeforeLongIntervalMode", passed));
    }

    [Fact]
    public void Unparsable_setting_text_falls_back_to_the_options_default()
    {
        var (configurator, _) = Create();
        List<ConfigurationSetting> passed = [new() { Key = "UpdatePollingInterval", Value = "soon" }];
        // "soon" does not parse as a TimeSpan, so the value falls back to the four-hour default
        // rather than failing.
        Assert.Equal(TimeSpan.FromHours(4), configurator.GetFieldConfigurationSetting<TimeSpan>("UpdatePollingInterval", passed));
    }

    [Fact]
    public async Task Subscribers_that_arrive_after_the_load_still_receive_the_loaded_configuration()
    {
        var (_, settings) = Create();
        settings.ConfigurationLoadComplete([new ConfigurationSetting { Key = "UpdatePollingInterval", Value = "00:30:00" }]);
        // This configurator is created after the load on the shared provider, and it still sees
        // the loaded 30 minutes.
        var (later, _) = Create(settings);
        Assert.Equal(TimeSpan.FromMinutes(30), later.GetFieldConfigurationSetting<TimeSpan>("UpdatePollingInterval"));

        var configurations = new LazyConfigurationProvider<FieldConfiguration>();
        FieldConfiguration loaded = new(), received = null;
        // A subscriber registered before the load, which shows an earlier waiter does not use up
        // the loaded value.
        _ = configurations.WhenLoadCompletedAsync(_ => Task.CompletedTask);
        configurations.ConfigurationLoadComplete(loaded);
        // Subscribing after the load is expected to receive the very same instance that was
        // loaded.
        await configurations.WhenLoadCompletedAsync(configuration =>
        {
            received = configuration;
            return Task.CompletedTask;
        });
        Assert.Same(loaded, received);
    }
}
