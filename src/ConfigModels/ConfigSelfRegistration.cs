/*
 * Data holder for one self-registration: user key, company and contact names, UTC time, and
 * method, which defaults to "Web".
 */
namespace VisualNavigator.ConfigModels;

public class ConfigSelfRegistration
{
    public int RegistrationKey { get; set; }
    public int UserKey { get; set; }
    public string CompanyName { get; set; } = string.Empty;
    public string ContactName { get; set; } = string.Empty;
    public DateTime RegisteredAtUtc { get; set; }
    public string RegistrationMethod { get; set; } = "Web";
}
