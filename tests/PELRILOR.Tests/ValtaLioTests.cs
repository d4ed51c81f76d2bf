/*
 * Checks that connection details survive the library's encryption and XML round trips, and covers
 * QuasalorDictionary and QuasalorDBProcedureParams. It also checks that both keep their contents
 * through DataContractSerializer.
 */
using System.Runtime.Serialization;
using valtaLio;
using valtaLio.DB;
using Xunit;

namespace PELRILOR.Tests;

public class ValtaLioTests
{
    /// <summary>
    /// Each field gets the same suffix, so Db("1") has srv1, db1, usr1 and pwd1.
    /// </summary>
    static QuasalorDBConnectionInfo Db(string n) => new QuasalorDBConnectionInfo { srv = "srv" + n, db = "db" + n, usr = "usr" + n, pwd = "pwd" + n };

    /// <summary>
    /// Rows are compared field by field, so the test does not depend on how the class defines
    /// equality.
    /// </summary>
    static string[] Fields(QuasalorDBConnectionInfo d) => new[] { d.srv, d.db, d.usr, d.pwd };

    [Fact]
    public void AppDataRoundTripsAsSaveAndReadAppDataTakeIt()
    {
        // QuasalorUtils.SaveAppData, then ReadAppData, with one of the library's objects.
        string stored = QuasalorStrCoder.strEncryptPublic(QuasalorPublicUtils.SerializeObjectToXmlString(Db("1")), "public_app_mgr_app_data");

        // The server name must not appear in clear in the stored text.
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
        // A wrong key may either throw, leaving other null, or decrypt to something else, and the
        // test accepts both.
        try { other = QuasalorPublicUtils.DecryptDBs(hash, "customer-2", ""); } catch (Exception) { }
        Assert.True(other == null || !other.Select(Fields).SequenceEqual(dbs.Select(Fields)));
    }

    /// <summary>Through the ISerializable members, which hand on their inner dictionary.</summary>
    static T RoundTrip<T>(T value, Type inner)
    {
        DataContractSerializer serializer = new DataContractSerializer(typeof(T), new[] { inner });
        using MemoryStream stream = new MemoryStream();
        serializer.WriteObject(stream, value);
        // The write leaves the stream at its end, so ReadObject would find nothing to read without
        // this rewind.
        stream.Position = 0;
        return (T)serializer.ReadObject(stream);
    }

    [Fact]
    public void DictionaryAddsUpdatesRemovesAndRoundTrips()
    {
        QuasalorDictionary<string, int> d = new QuasalorDictionary<string, int>();
        Assert.True(d.Add("a", 1));
        // Adding a key that already exists returns false but still replaces the value, as
        // GetValue("a") giving 2 shows.
        Assert.False(d.Add("a", 2));
        d.Add("b", 2);
        d.Add("c", 2);
        d.Add("e", 5);
        Assert.Equal(2, d.GetValue("a"));
        Assert.Equal(-1, d.GetValue("x", -1));
        Assert.Equal("e", d.GetKey(5));
        Assert.Equal("none", d.GetKey(9, "none"));

        // All three keys that hold the value 2, namely a, b and c, are removed, and the count is
        // returned.
        Assert.Equal(3, d.RemoveByValue(2));
        Assert.Equal(new[] { "e" }, d.Keys);

        QuasalorDictionary<string, string> nulls = new QuasalorDictionary<string, string>();
        nulls.Add("n", null);
        nulls.Add("v", "x");
        Assert.Equal("v", nulls.GetKey("x"));
        // A null value is matched too, so GetKey(null) finds the key stored with null.
        Assert.Equal("n", nulls.GetKey(null));

        QuasalorDictionary<string, int> read = RoundTrip(d, typeof(Dictionary<string, int>));
        Assert.Equal(d.GetDictionary(false), read.GetDictionary(false));

        read.UpdateOnAllIfExists = false;
        // With UpdateOnAllIfExists off, adding an existing key throws; Assert.Throws needs the
        // exact Exception type.
        Assert.Throws<Exception>(() => read.Add("e", 6));
    }

    [Fact]
    public void ProcedureParamsReplaceAValueAndRoundTrip()
    {
        QuasalorDBProcedureParams p = new QuasalorDBProcedureParams();
        p.SetParamValue("@id", 1);
        p.SetParamValue("@name", "x");
        // Setting @id again replaces 1 with 2 instead of adding a second entry.
        p.SetParamValue("@id", 2);

        Assert.Equal(new Dictionary<string, object> { ["@id"] = 2, ["@name"] = "x" }, p.ParamValues);
        Assert.Equal(p.ParamValues, RoundTrip(p, typeof(Dictionary<string, object>)).ParamValues);
    }
}
