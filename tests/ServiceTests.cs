using System;
using System.IO;
using EducateMeService;
using Xunit;

namespace EducateMe.Tests
{
    [Collection("Service")]
    public class ServiceTests
    {
        [Fact]
        public void S1_StartUpPairsAccountsAndKeepsTheDatabaseEncrypted()
        {
            using (ServiceHarness h = new ServiceHarness(new[] { "anna", "dad:ADMIN" }))
            {
                Assert.StartsWith("USERS:", h.Ask("MANAGE:USER:LIST", "USERS:"));
                h.Stop();
                Assert.False(File.Exists(h.DatabaseFile));
                Assert.True(File.Exists(h.DatabaseFile + ".encrypted"));
                h.Start();
                string users = h.Ask("MANAGE:USER:LIST", "USERS:");
                Assert.Contains("anna:Child", users);
                Assert.Contains("dad:Adult", users);
            }
        }
    }
}
