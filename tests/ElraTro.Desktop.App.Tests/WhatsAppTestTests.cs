using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Tests;

/// <summary>Company Settings › Test WhatsApp against the WhatsApp stand-in (stubs/WhatsApp), which the server reaches through WhatsApp__GraphBaseUrl.</summary>
public class WhatsAppTestTests
{
    [Fact]
    public async Task Test_whatsapp_reaches_the_whatsapp_api_and_says_it_was_sent()
    {
        await using var whatsApp = await StandIn.StartAsync("WhatsApp", "--token", "EAAG-desktop-tests");
        Environment.SetEnvironmentVariable("WhatsApp__GraphBaseUrl", whatsApp.Url);
        var host = new HostFixture();
        await host.InitializeAsync();
        Environment.SetEnvironmentVariable("WhatsApp__GraphBaseUrl", null);
        try
        {
            var s = await SignedInCompany.OpenAsync(host, "WhatsApp Traders");
            var vm = new CompanySettingsViewModel(s.Client, s.Settings);
            await vm.LoadAsync();
            (vm.WhatsappProviderName, vm.NewWhatsappApiKey, vm.WhatsappPhoneNumberId) = ("Meta", "EAAG-desktop-tests", "1055501");
            await vm.SaveAsync();
            vm.WhatsappTestPhone = "98765 43210";

            await vm.TestWhatsAppAsync();

            Assert.Equal("Test message sent to +919876543210.", vm.TemplateStatus);
            Assert.Contains(whatsApp.Console, l => l.StartsWith("message wamid.") && l.Contains(" from 1055501 to +919876543210, text: Hello from ConnectERP!"));
        }
        finally
        {
            await host.DisposeAsync();
        }
    }
}
