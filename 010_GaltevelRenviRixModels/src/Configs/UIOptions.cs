namespace Galtevel.RenviRix.Models.Configs;

/// <summary>Display options of the user interface, kept as options/UIOptions.json.</summary>
public class UIOptions
{
    public UIResourceOptions Resource { get; set; } = new();
}

/// <summary>How resources are shown; no option is read by this program yet.</summary>
public class UIResourceOptions
{
}
