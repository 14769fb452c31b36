using Melteria.Pacs.Settings;

namespace Melteria.Pacs.EventArgs;

/// <summary>Published when a user saves the worklist grid layout; the settings owner stores it.</summary>
public class StudiesGridStateUpdatedEto
{
    public Guid UserId { get; set; }
    public string StudiesGridState { get; set; }
}

/// <summary>Published when a user saves the preferences; the settings owner stores them.</summary>
public class UserPreferencesUpdatedEto
{
    public Guid UserId { get; set; }
    public UserPreferencesDto Preferences { get; set; }
}
