namespace ElraTro.Desktop.App.ViewModels;

/// <summary>How this desktop runs on the LAN; stored as its number under "DeploymentMode".</summary>
public enum LanDeploymentMode
{
    Standalone = 0,
    LanServer = 1,
    LanClient = 2
}
