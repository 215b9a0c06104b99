using Xunit;

namespace Tests.Host
{
    [Collection("Host")]
    public class HomePageTests
    {
        readonly HostFixture host;

        public HomePageTests(HostFixture host) { this.host = host; }

        [Fact]
        public void HomePageShowsTheSignedInUserAndAsksAnonymousForCredentials()
        {
            HostFixture.Response page = host.Get("/", @"CONTOSO\alice");
            Assert.Equal(200, page.Status);
            Assert.Contains(@"signed in as Alice Adams (CONTOSO\alice)", page.Body);
            // Without an Authorization header the host refuses the page with 401 instead of
            // showing it.
            Assert.Equal(401, host.Get("/", null).Status);
        }
    }
}
