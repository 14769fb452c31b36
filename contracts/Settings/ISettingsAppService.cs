/*
 * Exposes a getter and a setter for each of two per-user settings objects: the preference flags
 * and the studies grid state.
 */
using Volo.Abp.Application.Services;

namespace Melteria.Pacs.Settings;

/// <summary>The current user's preferences and worklist grid layout.</summary>
public interface ISettingsAppService : IApplicationService
{
    Task<UserPreferencesDto> GetUserPreferencesAsync();

    Task<StudiesGridStateDto> GetStudiesGridStateAsync();

    Task SetStudiesGridStateAsync(StudiesGridStateDto input);

    Task SetUserPreferencesAsync(UserPreferencesDto input);
}

public class UserPreferencesDto
{
    public bool AllowStudyColoredMode { get; set; }
    public bool UseLocalPacs { get; set; }
    public bool ReplaceTemplate { get; set; }
    /// <summary>
    /// The grid state is an opaque string in both DTOs; these types fix no format for it.
    /// </summary>
    public string StudiesGridState { get; set; }
    public bool StopNotifications { get; set; }
}

public class StudiesGridStateDto
{
    public string StudiesGridState { get; set; }
}
