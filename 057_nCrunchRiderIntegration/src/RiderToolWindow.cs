/*
 * Holds a tool window's name and whether it is currently active.
 */
namespace nCrunch.RiderIntegration;

public class RiderToolWindow
{
    public string Name { get; set; }
    public bool IsActive { get; set; }
}
