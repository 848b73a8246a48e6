using Microsoft.Win32;
using TelmeLix.Models;
using Xunit;

namespace TelmeLix.Tests
{
	[Collection("Outlook")]
	public class StartTests
	{
		readonly HostFixture fixture;
		public StartTests(HostFixture fixture) => this.fixture = fixture;

		[Fact]
		public void StartReadsTheFileTheRegistryNamesAndStartsTheTrial()
		{
			Assert.Equal(RegistrationEnum.Trial, fixture.AddIn.Registration);
			using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\LorreLia\Oml"))
				Assert.Equal(fixture.ConfigFile, (string)key.GetValue("configurationFile"));
			fixture.Reload("Time=7\nCount=4\nMenuType=Grouped\nDebug=1");
			Assert.Equal(7, fixture.AddIn.Settings.Time);
			Assert.Equal(Settings.MenuTypeEnum.Grouped, fixture.AddIn.Settings.MenuType);
			// A second start reads the stored trial back.
			fixture.Await(() => fixture.AddIn.CheckLicense());
			Assert.Equal(RegistrationEnum.Trial, fixture.AddIn.Registration);
			fixture.Reload("");
		}
	}
}
