using WeldeRex.Server.Settings;

namespace WeldeRex.Server.Branding;

public static partial class BrandingEndpoints
{
    /// <summary>What the branding page shows: the team name from the settings, and the stored colour, line and logo.</summary>
    private static BrandingInfo Info(BrandingStore store, SettingsStore settings)
    {
        var current = store.Current;
        return new BrandingInfo
        {
            TeamName = settings.Current.TeamName,
            Colour = current.Colour,
            HeaderLine = current.HeaderLine,
            Logo = store.Logo() is not null,
            LogoVersion = current.LogoVersion,
        };
    }
}
