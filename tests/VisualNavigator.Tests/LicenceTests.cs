/*
 * Checks the admin licence page on a new install. An admin sees an active 30-day grace period, no
 * loaded licence and the install id from LicenceService, while a plain user is denied the page. An
 * uploaded licence file that fails verification is refused and never reported as loaded.
 */
using Microsoft.AspNetCore.Components.Forms;
using VisualNavigator.Components.Pages.Admin.Licence;
using VisualNavigator.Services;

namespace VisualNavigator.Tests;

/// <summary>The licence page and the licence check: a new install runs unlicensed inside its grace period.</summary>
[Collection("app")]
public class LicenceTests(AppFixture app)
{
    [Fact]
    public async Task InsideGracePeriod_PlainUserSignsIn_AdminSeesGraceAndNoLicence_PlainUserIsDeniedThePage()
    {
        var user = await AccountTests.NewUserAsync(app);
        // Signing in with a password shows that login still works while no licence is loaded.
        await app.SignInAsync(user.Username, AccountTests.Password);

        using (var ctx = new PageContext(app))
        {
            var page = ctx.Render<Licence>();
            page.WaitForAssertion(() => Assert.Contains("day(s) remaining to upload a licence", page.Markup), Admin.Wait);
            // A full 30 days means the grace period has not yet counted down for this install.
            Assert.Contains("Grace period active. 30 day(s)", page.Markup);
            Assert.Contains("No licence file loaded", page.Markup);
            // The install id on the page must match the one LicenceService reports.
            Assert.Contains(app.Service<LicenceService>().InstallId!, page.Find("code").TextContent);
        }
        using (var ctx = new PageContext(app, user.Username))
            Assert.Contains("Access Denied", ctx.Render<Licence>().Markup);
    }

    [Fact]
    public void UploadedLicenceFileIsRefused()
    {
        using var ctx = new PageContext(app);
        var page = ctx.Render<Licence>();
        // The file carries licence-style fields but no signature that verifies, so loading it must
        // fail.
        page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText("Company=Acme\nUsers=50\nExpiry=2099-12-31\nSignature=AAAA", "acme.vdl"));
        // The load button only becomes usable once the uploaded file has been read.
        page.WaitForAssertion(() => Assert.False(page.Find("button.admin-btn").HasAttribute("disabled")), Admin.Wait);
        page.Find("button.admin-btn").Click();
        // The load result appears in the second admin panel.
        page.WaitForAssertion(() => Assert.Contains("The licence file could not be verified.", page.FindAll(".admin-panel")[1].TextContent), Admin.Wait);
        Assert.DoesNotContain("Licence loaded successfully", page.Markup);
    }
}
