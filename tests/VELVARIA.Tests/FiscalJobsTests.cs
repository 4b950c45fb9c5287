using System;
using System.IO;
using System.Linq;
using System.Text;
using VELVARIA.Core.DataAccess;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using VELVARIA.LANLAREL;
using VELVARIA.Stubs;
using Xunit;

namespace VELVARIA.Tests
{
    /// <summary>
    /// The core's fiscal jobs run through LANLARELApi against the stand-in fiscal server.
    /// </summary>
    [Collection("db")]
    public class FiscalJobsTests : IClassFixture<FiscalServerFixture>
    {
        const string KeyId = "CASHIER-KEY-1";

        public FiscalJobsTests(FiscalServerFixture server)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            ServiceLocator.Initialize();
            Cfg.App.mPrm["apiCmd"] = server.Url + "cmd";
            Cfg.App.mPrm["apiDoc"] = server.Url + "doc";
            Cfg.App.mPrm["apiPck"] = server.Url + "pck";
            DBConnect.ConnectionString = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            using (var connection = DBConnect.GetConnection())
                connection.CreateTable<CrtParam>();
            LANLARELApi.Init((data, _) => StandInSigner.Sign(data, KeyId), data => StandInSigner.Unsign(data, out _),
                () => { }, (_, _, _) => true, _ => true, (action, _) => { action(); return true; });
            LANLARELApi.SetCashier("user-1", KeyId, "Іваненко І.І.");
            LANLARELApi.CurrentRegister = new CurrentRegister();
        }

        [Fact]
        public void ServerStateAndObjectsList()
        {
            Assert.NotNull(LANLARELApi.CmdServerState(out var error));
            Assert.Equal(string.Empty, error);

            var taxObject = Assert.Single(LANLARELApi.CmdObjects());
            Assert.Equal("34554362", taxObject.Tin);
            Assert.True(taxObject.ChiefCashier);
            Assert.Equal(new[] { 4000000001L, 4000000002L }, taxObject.TransactionsRegistrars.Select(r => r.NumFiscal));
        }
    }
}
