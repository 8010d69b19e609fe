using VisualNavigator.Components.Pages.Admin;
using VisualNavigator.Services;
using Xunit;

namespace VisualNavigator.Tests;

[Collection("app")]
public class ErrorLogTests(AppFixture app)
{
    [Fact]
    public async Task LoggedErrorIsListedOnTheErrorLogPage()
    {
        app.Service<ErrorLogService>().Log("Probe", new InvalidOperationException("probe failure 42"), "T1", null, "admin");
        using var ctx = new PageContext(app);
        var page = ctx.Render<ErrorLog>();
        page.WaitForAssertion(() => Assert.Contains("probe failure 42", page.Markup), TimeSpan.FromSeconds(10));
    }
}
