/*
 * Reads user preference settings through ABP's setting provider and turns writes into distributed
 * events, so no setting value is stored here. Each write method first checks the Pacs.ReadOnlyMode
 * setting and throws a BusinessException when it is on, before any event is built. Reads turn the
 * stored strings into booleans; the grid state is returned as raw text.
 */
using Melteria.Pacs.EventArgs;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Settings;

namespace Melteria.Pacs.Settings;

public class SettingsAppService : ApplicationService, ISettingsAppService
{
    private readonly IDistributedEventBus DistributedEventBus;

    private readonly ISettingProvider SettingProvider;

    public SettingsAppService(IDistributedEventBus distributedEventBus,
        ISettingProvider settingProvider)
    {
        DistributedEventBus = distributedEventBus;
        SettingProvider = settingProvider;
    }

    private async Task CheckReadOnlyModeAsync()
    {
        // An unset setting falls back to false, so writes are allowed unless read-only mode is
        // explicitly turned on.
        var readOnlyMode = await SettingProvider.GetAsync<bool>("Pacs.ReadOnlyMode", false).ConfigureAwait(false);
        if (readOnlyMode)
        {
            throw new BusinessException("Pacs:ReadOnlyModeActive");
        }
    }

    public async Task<UserPreferencesDto> GetUserPreferencesAsync()
    {
        var AllowStudyColoredMode = await SettingProvider.GetOrNullAsync("Pacs.AllowStudyColoredMode").ConfigureAwait(false);
        var UseLocalPacs = await SettingProvider.GetOrNullAsync("Pacs.UseLocalPacs").ConfigureAwait(false);
        var ReplaceTemplate = await SettingProvider.GetOrNullAsync("Pacs.ReplaceTemplate").ConfigureAwait(false);
        // The grid state is passed through unparsed and is null when the setting has no value.
        var StudiesGridState = await SettingProvider.GetOrNullAsync("Pacs.StudiesGridState").ConfigureAwait(false);
        var StopNotifications = await SettingProvider.GetOrNullAsync("Pacs.StopNotifications").ConfigureAwait(false);
        // TryParse leaves the out value false for null or unparseable text, and its return value
        // is discarded. So any value other than "true" in any letter case reads as false, with no
        // sign of a parse failure.
        _ = bool.TryParse(AllowStudyColoredMode, out var AllowStudyColoredModeBool);
        _ = bool.TryParse(UseLocalPacs, out var UseLocalPacsBool);
        _ = bool.TryParse(ReplaceTemplate, out var ReplaceTemplateBool);
        _ = bool.TryParse(StopNotifications, out var StopNotificationsBool);

        return new UserPreferencesDto
        {
            AllowStudyColoredMode = AllowStudyColoredModeBool,
            UseLocalPacs = UseLocalPacsBool,
            ReplaceTemplate = ReplaceTemplateBool,
            StudiesGridState = StudiesGridState,
            StopNotifications = StopNotificationsBool
        };
    }

    public async Task<StudiesGridStateDto> GetStudiesGridStateAsync()
    {
        // Reads the same setting key as GetUserPreferencesAsync, wrapped in its own DTO.
        var studiesGridState = await SettingProvider.GetOrNullAsync("Pacs.StudiesGridState").ConfigureAwait(false);
        return new StudiesGridStateDto
        {
            StudiesGridState = studiesGridState
        };
    }

    public async Task SetStudiesGridStateAsync(StudiesGridStateDto input)
    {
        // Runs before the event is built, so nothing is published while read-only mode is on.
        await CheckReadOnlyModeAsync().ConfigureAwait(false);
        // An anonymous caller has no Id, so the event then carries Guid.Empty as its user id.
        var eventData = new StudiesGridStateUpdatedEto
        {
            UserId = CurrentUser.Id ?? Guid.Empty,
            StudiesGridState = input.StudiesGridState
        };
        // In ABP's IDistributedEventBus the two true arguments are onUnitOfWorkComplete and
        // useOutbox. Publishing is deferred until the unit of work completes and goes through the
        // outbox when one is configured.
        await DistributedEventBus.PublishAsync(eventData, true, true).ConfigureAwait(false);
    }

    public async Task SetUserPreferencesAsync(UserPreferencesDto input)
    {
        await CheckReadOnlyModeAsync().ConfigureAwait(false);
        var eventData = new UserPreferencesUpdatedEto
        {
            UserId = CurrentUser.Id ?? Guid.Empty,
            Preferences = input
        };
        await DistributedEventBus.PublishAsync(eventData, true, true).ConfigureAwait(false);
        // Logger comes from the ApplicationService base class.
        Logger.LogInformation("UserPreferencesUpdated Bublished by Service : {service}, Method : {method}", nameof(SettingsAppService), nameof(SetUserPreferencesAsync));
    }
}
