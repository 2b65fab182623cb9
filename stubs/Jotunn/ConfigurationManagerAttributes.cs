// Stand-in for the ConfigurationManagerAttributes that Jotunn ships (global namespace): plain data put into a
// ConfigDescription's Tags; IsAdminOnly marks a setting whose value the server controls.
public sealed class ConfigurationManagerAttributes
{
    public bool IsAdminOnly;
    public int? Order;
    public bool? Browsable;
    public bool? ReadOnly;
    public string Category;
    public string DispName;
}
