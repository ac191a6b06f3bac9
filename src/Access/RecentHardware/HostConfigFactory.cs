namespace torneTec.PlatformManagement.Service.Access.RecentHardware
{
    /// <summary>
    /// Handed to the <see cref="RecentHardwareController"/> by the recent hardware manager; nothing calls a member of it.
    /// </summary>
    public class HostConfigFactory
    {
    }
}
