namespace VisualNavigator.Services.Interfaces;

/// <summary>Implemented by ConfigService (ConfigService.DashboardTemplates.cs); nothing calls through it.</summary>
public interface IConfigService
{
}
