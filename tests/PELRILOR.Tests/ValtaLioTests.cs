using valtaLio;
using valtaLio.DB;
using Xunit;

namespace PELRILOR.Tests;

public class ValtaLioTests
{
    static QuasalorDBConnectionInfo Db(string n) => new QuasalorDBConnectionInfo { srv = "srv" + n, db = "db" + n, usr = "usr" + n, pwd = "pwd" + n };

    static string[] Fields(QuasalorDBConnectionInfo d) => new[] { d.srv, d.db, d.usr, d.pwd };

    [Fact]
    public void AppDataRoundTripsAsSaveAndReadAppDataTakeIt()
    {
        // QuasalorUtils.SaveAppData, then ReadAppData, with one of the library's objects.
        string stored = QuasalorStrCoder.strEncryptPublic(QuasalorPublicUtils.SerializeObjectToXmlString(Db("1")), "public_app_mgr_app_data");

        Assert.DoesNotContain("srv1", stored);
        QuasalorDBConnectionInfo read = QuasalorPublicUtils.DeserializeXmlStringToObject<QuasalorDBConnectionInfo>(QuasalorStrCoder.strDecryptPublic(stored, "public_app_mgr_app_data"), "");
        Assert.Equal(Fields(Db("1")), Fields(read));
    }

    [Fact]
    public void EncryptedDBsComeBackWithTheSameKeyAndNotWithAnother()
    {
        string hash = QuasalorPublicUtils.EncryptDBs(new List<QuasalorDBConnectionInfo> { Db("1"), Db("2") }, "customer-1");

        List<QuasalorDBConnectionInfo> dbs = QuasalorPublicUtils.DecryptDBs(hash, "customer-1", "");
        Assert.Equal(new[] { Fields(Db("1")), Fields(Db("2")) }, dbs.Select(Fields));

        List<QuasalorDBConnectionInfo> other = null;
        try { other = QuasalorPublicUtils.DecryptDBs(hash, "customer-2", ""); } catch (Exception) { }
        Assert.True(other == null || !other.Select(Fields).SequenceEqual(dbs.Select(Fields)));
    }
}
