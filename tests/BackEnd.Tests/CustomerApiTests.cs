/*
 * Exercises CustomerApi's customer and payment-token calls against rows inserted by Seed, each
 * inside SiteHost.Get().Run, which hands the serialized answers back as strings. Body builds
 * request models by wrapping a JSON fragment under requestDetails. J serializes each WebResponse,
 * Answer parses it, and Rows parses data a second time. Token ids matter throughout: Seed's tokens
 * take 1 and 2, so added tokens get 3, then 4.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// Job 13, CustomerApi, called inside the site's domain the way ApiListener.aspx joins it (behind the licence
/// gate): model arguments read from the JSON body, each answer a WebResponse serialized to JSON.
/// </summary>
public class CustomerApiTests
{
    // Customer 100 with buyer 1 (Ann Lee) and payer 2 (Bob, no last name), hidden customer 101 (CusStatus 2),
    // hidden contact 3 (Type 2), Ann's hidden token 1 (Type 1), Bob's bank token 2, and job 5 paid with
    // token 3, the id of the first token a test adds.
    private static CustomerApi Seed()
    {
        SiteHost.Exec(
            "INSERT INTO Customers (CusNo, Name, BuyerNo, PayerNo) VALUES (100, 'Acme', 1, 2)",
            "INSERT INTO Customers (CusNo, Name, CusStatus) VALUES (101, 'Gone', 2)",
            "INSERT INTO Contacts (ContactNo, CusNo, [First], [Last], Email) VALUES (1, 100, 'Ann', 'Lee', 'ann@x.com')",
            "INSERT INTO Contacts (ContactNo, CusNo, [First], Email) VALUES (2, 100, 'Bob', 'bob@x.com')",
            "INSERT INTO Contacts (ContactNo, CusNo, [First], [Type]) VALUES (3, 100, 'Old', 2)",
            "INSERT INTO Tokens (ContactNo, Token, AccountType, [Type]) VALUES (1, 'tok-hidden', 0, 1)",
            "INSERT INTO Tokens (ContactNo, Token, AccountType, [Type]) VALUES (2, 'tok-bank', 1, 0)",
            "INSERT INTO Jobs (JobNo, PaymentTokenId) VALUES (5, 3)");
        return new CustomerApi();
    }

    /// <summary>
    /// Card fixture for contact 1: AccountType 0 marks a card, and the month/year expirationDate
    /// comes back as the first of that month. The makeDefault true flag makes it Ann's default.
    /// Json.NET reads the single quotes and unquoted names.
    /// </summary>
    private const string Card = "{contactNo:'1',cardHolderName:'Ann Lee',expirationDate:'12/2030',token:'tok-card',AccountType:0,LastFour:'1111',Provider:'P',zip:'12345',makeDefault:true}";

    private static T Body<T>(string details)
    {
        // Puts the fragment under requestDetails and lets Json.NET bind the whole envelope to the
        // model's Root type.
        return JToken.Parse("{requestDetails:" + details + "}").ToObject<T>();
    }

    private static string J(object o)
    {
        return JsonConvert.SerializeObject(o);
    }

    private static JObject Answer(string json)
    {
        return JObject.Parse(json);
    }

    private static JArray Rows(string json)
    {
        // List calls put their rows into data as a JSON string, hence the second parse.
        return JArray.Parse((string)Answer(json)["data"]);
    }

    private static JToken Row(JArray rows, string column, object value)
    {
        // Compares string forms, so an int 1 matches a JSON 1 or '1'; Single fails the test when
        // no row or more than one row matches.
        return rows.Single(r => r[column].ToString() == value.ToString());
    }

    [Fact]
    public void AddContactToken_CardAndBank_AreListedWithTheCardAsTheContactsDefault()
    {
        string[] r = SiteHost.Get().Run(() =>
        {
            CustomerApi api = Seed();
            return new[]
            {
                J(api.AddContactToken(Body<ContactAddTokenModel.Root>(Card))),
                J(api.AddContactToken(Body<ContactAddTokenModel.Root>("{contactNo:'1',cardHolderName:'Ann Lee',token:'tok-ach',AccountType:1,LastFour:'2222',Provider:'P'}"))),
                J(api.GetContactTokenList(1)),
                J(api.GetCustomerTokenList(100)),
                J(api.GetContactList("100")),
            };
        });

        Assert.Equal("Successfully added Token", (string)Answer(r[0])["data"]);
        Assert.True((bool)Answer(r[1])["isSuccessful"]);
        // Ann's list shows only the two added tokens in insert order, and her seeded tok-hidden,
        // with Type 1, is left out.
        JArray mine = Rows(r[2]);
        Assert.Equal(new[] { "tok-card", "tok-ach" }, mine.Select(t => (string)t["Token"]));
        JToken card = Row(mine, "Token", "tok-card"), bank = Row(mine, "Token", "tok-ach");
        // Card row traced: TokenID 3 as the first added token, 12/2030 stored as 1 Dec 2030, zip
        // kept, an empty description, and IsDefault 1 from makeDefault.
        Assert.Equal(new object[] { 3, new DateTime(2030, 12, 1), "12345", "", 1 },
            new object[] { (int)card["TokenID"], (DateTime)card["ExpirationDate"], (string)card["Zip"], (string)card["TokenDescription"], (int)card["IsDefault"] });
        // The bank token (AccountType 1) keeps no expiry or zip, shows description test and Type
        // 0, and is not default since makeDefault was absent.
        Assert.Equal(new object[] { null, null, "test", 0, 0 },
            new object[] { (DateTime?)bank["ExpirationDate"], (string)bank["Zip"], (string)bank["TokenDescription"], (int)bank["Type"], (int)bank["IsDefault"] });
        JArray all = Rows(r[3]);
        // Customer 100's list holds Bob's tok-bank (2) and the added tokens (3, 4), again without
        // hidden token 1, and exactly one of them is default.
        Assert.Equal(new[] { "tok-bank", "tok-card", "tok-ach" }, all.OrderBy(t => (int)t["TokenID"]).Select(t => (string)t["Token"]));
        Assert.Equal(1, all.Sum(t => (int)t["IsDefault"]));
        JToken ann = Row(Rows(r[4]), "ContactNo", 1);
        // Ann's contact row points at token 3 and takes LastFour 1111 from it.
        Assert.Equal(3, (int)ann["DefaultTokenID"]);
        Assert.Equal("1111", (string)ann["LastFour"]);
    }

    [Fact]
    public void AddContactToken_RefusesADuplicateAnUnknownContactAndACardWithoutExpiry()
    {
        string[] r = SiteHost.Get().Run(() =>
        {
            CustomerApi api = Seed();
            api.AddContactToken(Body<ContactAddTokenModel.Root>(Card));
            return new[]
            {
                J(api.AddContactToken(Body<ContactAddTokenModel.Root>("{contactNo:'1',token:'TOK-CARD',AccountType:1}"))),
                J(api.AddContactToken(Body<ContactAddTokenModel.Root>("{contactNo:'99',token:'tok-new',AccountType:1}"))),
                J(api.AddContactToken(Body<ContactAddTokenModel.Root>("{contactNo:'1',cardHolderName:'A',token:'tok-new',AccountType:0,LastFour:'1',Provider:'P',zip:'1'}"))),
                J(api.GetContactTokenList(1)),
            };
        });

        // The differently cased TOK-CARD still counts as a duplicate and is reported in error. The
        // unknown contact and the card without expirationDate are refused with text in data.
        Assert.Equal("Duplicate Token not added.", (string)Answer(r[0])["error"]);
        Assert.Equal("ContactNo: 99 does not exist", (string)Answer(r[1])["data"]);
        Assert.Equal("An Error has occured, Token not added", (string)Answer(r[2])["data"]);
        Assert.DoesNotContain(new[] { r[0], r[1], r[2] }, a => (bool)Answer(a)["isSuccessful"]);
        // Only the first card stays listed for Ann, so none of the refused calls added a row.
        Assert.Single(Rows(r[3]));
    }

    [Fact]
    public void UpdateContactToken_ChangesTheGivenFieldsTheStoredTypeAllows_AndMovesTheDefault()
    {
        string[] r = SiteHost.Get().Run(() =>
        {
            CustomerApi api = Seed();
            api.AddContactToken(Body<ContactAddTokenModel.Root>(Card));
            return new[]
            {
                J(api.UpdateContactToken(Body<ContactUpdateTokenModel.Root>("{contactNo:'1',token:'tok-card',cardHolderName:'A. Lee',expirationDate:'01/2031',zip:'54321',description:'visa',makeDefault:false}"))),
                J(api.UpdateContactToken(Body<ContactUpdateTokenModel.Root>("{contactNo:'2',token:'tok-bank',expirationDate:'01/2031',zip:'54321',makeDefault:true}"))),
                J(api.UpdateContactToken(Body<ContactUpdateTokenModel.Root>("{contactNo:'2',token:'tok-none'}"))),
                J(api.UpdateContactToken(Body<ContactUpdateTokenModel.Root>("{contactNo:'99',token:'tok-bank'}"))),
                J(api.GetCustomerTokenList(100)),
            };
        });

        Assert.True((bool)Answer(r[0])["isSuccessful"] && (bool)Answer(r[1])["isSuccessful"]);
        // An unknown token is reported with its text in data; an unknown contact just fails.
        Assert.Equal("Token not found: Token: tok-none", (string)Answer(r[2])["data"]);
        Assert.False((bool)Answer(r[3])["isSuccessful"]);
        JArray all = Rows(r[4]);
        JToken card = Row(all, "Token", "tok-card"), bank = Row(all, "Token", "tok-bank");
        // Card traced: new name, 01/2031 as 1 Jan 2031, new zip and description, and IsDefault 0
        // because makeDefault false took the default away.
        Assert.Equal(new object[] { "A. Lee", new DateTime(2031, 1, 1), "54321", "visa", 0 },
            new object[] { (string)card["Name"], (DateTime)card["ExpirationDate"], (string)card["Zip"], (string)card["TokenDescription"], (int)card["IsDefault"] });
        // Bob's bank token keeps expiry and zip null despite the values sent, and becomes default
        // through makeDefault true.
        Assert.Equal(new object[] { null, null, 1 }, new object[] { (DateTime?)bank["ExpirationDate"], (string)bank["Zip"], (int)bank["IsDefault"] });
    }

    [Fact]
    public void AddAndUpdateContactToken_ForATokenAnotherContactAlsoHas_UseOnlyThisContactsRow()
    {
        string[] r = SiteHost.Get().Run(() =>
        {
            CustomerApi api = Seed();
            // Adds the card under tok-bank, the same text Bob's token 2 has; it is still added, as
            // token 3, because that row belongs to another contact.
            api.AddContactToken(Body<ContactAddTokenModel.Root>(Card.Replace("tok-card", "tok-bank")));
            string added = J(api.GetContactList("100"));
            api.UpdateContactToken(Body<ContactUpdateTokenModel.Root>("{contactNo:'1',token:'tok-bank',cardHolderName:'A. Lee',zip:'54321',makeDefault:true}"));
            return new[] { added, J(api.GetCustomerTokenList(100)) };
        });

        Assert.Equal(3, (int)Row(Rows(r[0]), "ContactNo", 1)["DefaultTokenID"]);
        JToken mine = Row(Rows(r[1]), "TokenID", 3);
        // The update for contact 1 changes only row 3, and Bob's row 2 keeps a null Name.
        Assert.Equal(new object[] { "A. Lee", "54321", 1 }, new object[] { (string)mine["Name"], (string)mine["Zip"], (int)mine["IsDefault"] });
        Assert.Null((string)Row(Rows(r[1]), "TokenID", 2)["Name"]);
    }

    [Fact]
    public void SetContactDefaultToken_TakesOnlyTheContactsOwnToken()
    {
        string[] r = SiteHost.Get().Run(() =>
        {
            CustomerApi api = Seed();
            // SetContactDefaultToken takes the request JObject itself, so the envelope is parsed
            // directly rather than through Body.
            return new[]
            {
                J(api.SetContactDefaultToken(JObject.Parse("{requestDetails:{tokenId:2,contactNo:2}}"))),
                J(api.SetContactDefaultToken(JObject.Parse("{requestDetails:{tokenId:2,contactNo:1}}"))),
                J(api.GetContactList("100")),
            };
        });

        // Token 2 is Bob's, so setting it works for contact 2 and is refused for contact 1. Ann's
        // default stays 0, meaning none.
        Assert.Equal("Successfully set default Token", (string)Answer(r[0])["data"]);
        Assert.Equal("Token not found or the contact does not exist", (string)Answer(r[1])["error"]);
        JArray contacts = Rows(r[2]);
        Assert.Equal(0, (int)Row(contacts, "ContactNo", 1)["DefaultTokenID"]);
        Assert.Equal(2, (int)Row(contacts, "ContactNo", 2)["DefaultTokenID"]);
    }

    [Fact]
    public void RemoveContactToken_ResetsTheContactsDefaultAndTheJobsToken_ThenRefusesTheGoneToken()
    {
        string[] r = SiteHost.Get().Run(() =>
        {
            CustomerApi api = Seed();
            api.AddContactToken(Body<ContactAddTokenModel.Root>(Card));
            // Gives Bob his own tok-card row (id 4) as his default, with job 6 paying by it, next
            // to Ann's card (id 3) that job 5 pays by. One removal by token text then reaches both
            // contacts and both jobs.
            SiteHost.Exec("INSERT INTO Tokens (ContactNo, Token) VALUES (2, 'tok-card')", "UPDATE Contacts SET DefaultToken = 4 WHERE ContactNo = 2",
                "INSERT INTO Jobs (JobNo, PaymentTokenId) VALUES (6, 4)");
            return new[]
            {
                J(api.RemoveContactToken("tok-card")),
                J(api.RemoveContactToken("tok-card")),
                J(api.GetContactList("100")),
                new DataBase().GetFieldT("SELECT PaymentTokenId FROM Jobs WHERE JobNo = 5") + new DataBase().GetFieldT("SELECT PaymentTokenId FROM Jobs WHERE JobNo = 6"),
                J(api.GetContactTokenList(1)),
            };
        });

        Assert.Equal("Token successfully removed", (string)Answer(r[0])["data"]);
        // The second removal finds nothing and reports the token in data.
        Assert.Equal("Token or contact not found: Token: tok-card", (string)Answer(r[1])["data"]);
        JToken ann = Row(Rows(r[2]), "ContactNo", 1);
        Assert.Equal(0, (int)ann["DefaultTokenID"]);
        // Ann's default falls back to 0, and LastFour goes null with it.
        Assert.Null((string)ann["LastFour"]);
        Assert.Equal(0, (int)Row(Rows(r[2]), "ContactNo", 2)["DefaultTokenID"]);
        // Both jobs' PaymentTokenId read back as 0, concatenated to 00.
        Assert.Equal("00", r[3]);
        Assert.Empty(Rows(r[4]));
    }

    [Fact]
    public void CustomerAndContactLists_LeaveOutHiddenRows_AndJoinNamesAsAccessDoes()
    {
        string[] r = SiteHost.Get().Run(() =>
        {
            CustomerApi api = Seed();
            return new[] { J(api.GetCustomerList()), J(api.GetContactList("100")), J(api.GetContactList("", "ANN@X.COM")) };
        });

        // Customer 101, with CusStatus 2, is expected to be missing from this list.
        JArray customers = Rows(r[0]);
        Assert.DoesNotContain(customers, c => (int)c["CusNo"] == 101);
        JToken acme = Row(customers, "CusNo", 100);
        // PayerName is null because Bob has no last name, while FullName below gives Bob followed
        // by a space. The two joins treat a missing last name differently, as these assertions
        // require.
        Assert.Equal(new[] { "Ann Lee", null, "bob@x.com" }, new[] { (string)acme["BuyerName"], (string)acme["PayerName"], (string)acme["payerEmail"] });
        // Contact 3, with Type 2, is left out, leaving Ann and Bob.
        Assert.Equal(new[] { "Ann Lee", "Bob " }, Rows(r[1]).Select(c => (string)c["FullName"]));
        Assert.Equal(1, (int)Rows(r[2]).Single()["ContactNo"]);
    }

    [Fact]
    public void UpdateQBAccount_SetsTheAccountingIdsGetCustomerReads_AndRefusesAnUnknownCustomer()
    {
        string[] r = SiteHost.Get().Run(() =>
        {
            CustomerApi api = Seed();
            return new[]
            {
                J(api.UpdateQBAccount("QB-1", "7", 100)),
                J(api.UpdateQBAccount("QB-1", "7", 555)),
                J(api.GetCustomer(100)),
                J(api.GetCustomer(101)),
            };
        });

        // Arguments are the accounting id, the sync token and the customer number; 555 matches no
        // customer and fails with an error.
        Assert.Equal("Customer Account Updated Successfully", (string)Answer(r[0])["data"]);
        Assert.Equal("Customer not found", (string)Answer(r[1])["error"]);
        JToken acme = Rows(r[2]).Single();
        Assert.Equal(new[] { "QB-1", "7", "Ann Lee" }, new[] { (string)acme["AccountingID"], (string)acme["AccountingSyncToken"], (string)acme["BuyerName"] });
        // GetCustomer returns no row for the hidden customer 101.
        Assert.Empty(Rows(r[3]));
    }
}
