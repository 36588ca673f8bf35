namespace Beyond.Plugin;

/// <summary>
/// Tag object handed to a setting's ConfigDescription. A configuration editor reads it to know
/// how to show the setting; IsAdminOnly marks host-only settings.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
