/*
 * Display name and executable path of an outside program.
 */
namespace MaterialManager.Models;

public class ExternalApp
{
    public string Name { get; set; } = string.Empty;
    public string ExecutablePath { get; set; } = string.Empty;
}
