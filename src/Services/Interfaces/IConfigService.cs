namespace VisualNavigator.Services.Interfaces;

/// <summary>Implemented by ConfigService (ConfigService.8.cs); nothing calls through it.</summary>
public interface IConfigService
{
}
