/*
 * Exposes customer, contact and payment-token data to callers as WebResponse objects, reading and
 * writing tables through OleDb with connection strings taken from the shared DataBase field. Read
 * methods run one parameterized SELECT, serialize the resulting DataTable to a JSON string in data
 * and set isSuccessful. Write methods run a chain of separate commands, each on its own
 * short-lived connection, and return early with error and data filled in when a precondition query
 * finds no row. Every method catches exceptions and returns the exception message in error with a
 * fixed text in data. The token methods write 0 into DefaultToken and PaymentTokenId to mean no
 * token, and GetContactList reads a null default as 0.
 */
using System;
using System.Web;
using Newtonsoft.Json;
using System.Data.OleDb;
using System.Data;
using Newtonsoft.Json.Linq;
using System.Xml.Linq;

public class CustomerApi
{
    /// <summary>
    /// Shared by every method for connection strings, and by GetCustomerList for its query; each
    /// method still opens its own connection from that string.
    /// </summary>
    DataBase db = new DataBase();
    
    public CustomerApi()
    {

    }

    /// <summary>
    /// Returns all customers whose CusStatus is not 2, with buyer and payer contact names joined
    /// in. The LEFT JOINs keep customers with no matching BuyerNo or PayerNo, and for those rows
    /// BuyerName, PayerName and payerEmail come out null. Because + joins the name parts, a null
    /// First or Last also makes the whole name null.
    /// </summary>
    public WebResponse GetCustomerList()
    {
        
        WebResponse res = new WebResponse();
        try
        {
            res.data = JsonConvert.SerializeObject(db.GetDataTable("SELECT Customers.[CusNo], Customers.[Name], Customers.[Address], Customers.[Address2], Customers.[City], Customers.[State], Customers.[Zip], Customers.[Country],Customers.[ParentNo], Customers.[AccountingID], Customers.[AccountingSyncToken], ConBuyer.[First] + ' ' + ConBuyer.[Last] AS [BuyerName], ConPayer.[First] + ' ' + ConPayer.Last AS [PayerName], ConPayer.[Email] AS [payerEmail]  FROM (Customers LEFT JOIN Contacts AS ConBuyer ON ConBuyer.ContactNo = Customers.BuyerNo) LEFT JOIN Contacts AS ConPayer ON ConPayer.ContactNo = Customers.PayerNo WHERE CusStatus <> 2","dataset"));
            res.isSuccessful = true;
            return res;
        }
        catch (Exception ex)
        {

            // isSuccessful is not set on this path, so callers must check it rather than rely on
            // data, which holds a fixed text on failure.
            res.error = ex.Message;
            res.data = "An Error has occured";
            return res;
        }





    }

    /// <summary>
    /// Uses the same customer filter and joins as GetCustomerList, but returns all Customers
    /// columns for one CusNo. A missing or status-2 customer still succeeds, and data then holds an
    /// empty JSON array.
    /// </summary>
    public WebResponse GetCustomer(int CusNo)
    {

        WebResponse res = new WebResponse();
        try
        {
            DataTable dt = new DataTable();
            OleDbConnection conn = new OleDbConnection(db.GetConnectionString());
            OleDbCommand customerCmd = new OleDbCommand("SELECT Customers.*, ConBuyer.[First] + ' ' + ConBuyer.[Last] AS [BuyerName], ConPayer.[First] + ' ' + ConPayer.Last AS [PayerName], ConPayer.[Email] AS [payerEmail]  FROM (Customers LEFT JOIN Contacts AS ConBuyer ON ConBuyer.ContactNo = Customers.BuyerNo) LEFT JOIN Contacts AS ConPayer ON ConPayer.ContactNo = Customers.PayerNo WHERE CusStatus <> 2 AND Customers.CusNo = @dbCusNo", conn);
            customerCmd.Parameters.Add("@dbCusNo", OleDbType.Integer).Value = CusNo;
            OleDbDataAdapter customerAdapter = new OleDbDataAdapter(customerCmd);
            // Fill opens and closes the connection itself when it is closed, which is why no Open
            // call comes before it.
            customerAdapter.Fill(dt);
            string responseData = string.Empty;
            responseData = JsonConvert.SerializeObject(dt);
            res.isSuccessful = true;
            res.data = responseData;
            return res;
        }
        catch (Exception ex)
        {

            res.error = ex.Message;
            res.data = "An Error has occured";
            return res;
        }



        

    }

    /// <summary>
    /// Lists contacts whose Type is not 2, optionally narrowed by Email and CusNo. An empty string
    /// for either skips that filter, so passing empty strings for both returns every such contact.
    /// DefaultTokenID reads 0 when the contact has no default, and LastFour is then null because
    /// the LEFT JOIN finds no token.
    /// </summary>
    public WebResponse GetContactList(string CusNo, string Email = "")
    {
        WebResponse res = new WebResponse();
        try
        {
            DataTable dt = new DataTable();
            OleDbConnection conn = new OleDbConnection(db.GetConnectionString());
            OleDbCommand contactCmd = new OleDbCommand();
            contactCmd.Connection = conn;
            // Using & keeps FullName when one part is null, unlike the + used in the customer
            // queries. The trailing space lets the optional AND clauses be appended directly.
            string query = "SELECT Contacts.[ContactNo], [CusNo], [First], [Last],[First] & ' ' & [Last] AS [FullName],[Phone], [Fax], [Email], [Postion], [Phone2], [Cell], IIF(IsNull([DefaultToken]), 0, [DefaultToken]) AS [DefaultTokenID], [Tokens].[LastFour] FROM [Contacts] LEFT JOIN [Tokens] ON [Tokens].[TokenId] = [Contacts].[DefaultToken] WHERE Contacts.[Type] <> 2 ";
            
            // OleDb binds parameters by position, not by name, so the clauses and their
            // Parameters.Add calls must stay in the same order. With both filters set, the Email
            // clause and its parameter come first, then CusNo.
            if(Email != ""){
                query = query + "AND [Email] = @dbEmail ";
                contactCmd.Parameters.Add("@dbEmail", OleDbType.VarChar).Value = Email;
            }
            if(CusNo != ""){
                query = query + "AND [CusNo] = @dbCusNo ";
                contactCmd.Parameters.Add("@dbCusNo", OleDbType.VarChar).Value = CusNo;
            }

            contactCmd.CommandText = query;
            OleDbDataAdapter contactAdapter = new OleDbDataAdapter(contactCmd);
            contactAdapter.Fill(dt);
            string responseData = string.Empty;
            responseData = JsonConvert.SerializeObject(dt);
            res.isSuccessful = true;
            res.data = responseData;
            return res;
        }
        catch (Exception ex)
        {

            res.error = ex.Message;
            res.data = "An Error has occured";
            return res;
        }


    }

    /// <summary>
    /// Returns the tokens of one contact, leaving out Type 1 rows, with IsDefault 1 on the token
    /// whose TokenID equals the contact's DefaultToken and 0 on the rest. Because of the INNER
    /// JOIN, a ContactNo with no Contacts row yields an empty array even if tokens exist for it.
    /// </summary>
    public WebResponse GetContactTokenList(int ContactNo)
    {
        WebResponse res = new WebResponse();
        try
        {
            DataTable dt = new DataTable();
            OleDbConnection conn = new OleDbConnection(db.GetConnectionString());
            OleDbCommand tokenCmd = new OleDbCommand("SELECT Tokens.*, IIF(Tokens.TokenID = Contacts.DefaultToken,1,0) AS [IsDefault] FROM Tokens INNER JOIN Contacts ON Tokens.ContactNo = Contacts.ContactNo WHERE Tokens.ContactNo = @dbContactNo AND Tokens.[Type] <> 1", conn);
            tokenCmd.Parameters.Add("@dbContactNo", OleDbType.Integer).Value = ContactNo;
            OleDbDataAdapter tokenAdapter = new OleDbDataAdapter(tokenCmd);
            tokenAdapter.Fill(dt);
            string responseData = string.Empty;
            responseData = JsonConvert.SerializeObject(dt);
            res.isSuccessful = true;
            res.data = responseData;
            return res;
        }
        catch (Exception ex)
        {

            res.error = ex.Message;
            res.data = "An Error has occured";
            return res;
        }

    }

    /// <summary>
    /// Works like GetContactTokenList but across every contact of one customer. IsDefault compares
    /// each token to its own contact's DefaultToken, so several rows can carry 1 when several
    /// contacts have defaults.
    /// </summary>
    public WebResponse GetCustomerTokenList(int CusNo)
    {
        WebResponse res = new WebResponse();
        try
        {
            DataTable dt = new DataTable();
            OleDbConnection conn = new OleDbConnection(db.GetConnectionString());
            OleDbCommand tokenCmd = new OleDbCommand("SELECT Tokens.*, IIF(Tokens.TokenID = Contacts.DefaultToken,1,0) AS [IsDefault] FROM (Tokens INNER JOIN Contacts ON Tokens.ContactNo = Contacts.ContactNo) INNER JOIN Customers ON Contacts.CusNo = Customers.CusNo WHERE Customers.CusNo = @dbCustomerNo  AND Tokens.[Type] <> 1", conn);
            tokenCmd.Parameters.Add("@dbCustomerNo", OleDbType.Integer).Value = CusNo;
            OleDbDataAdapter tokenAdapter = new OleDbDataAdapter(tokenCmd);
            tokenAdapter.Fill(dt);
            string responseData = string.Empty;
            responseData = JsonConvert.SerializeObject(dt);
            res.isSuccessful = true;
            res.data = responseData;
            return res;
        }
        catch (Exception ex)
        {

            res.error = ex.Message;
            res.data = "An Error has occured";
            return res;
        }
    }

    /// <summary>
    /// Adds a token for a contact in four steps: reject a Token already stored for this contact,
    /// reject an unknown contact, insert the row, then optionally make it the contact's default.
    /// Each step uses its own connection with no shared transaction, so a failure in a later step
    /// does not undo the insert.
    /// </summary>
    public WebResponse AddContactToken(ContactAddTokenModel.Root request)
    {
        
        WebResponse res = new WebResponse();
        DataSet ds = new DataSet("dataset");
        try
        {
            DataTable tokenDt = new DataTable();
            using (OleDbConnection tokenConn = new OleDbConnection(db.GetConnectionString()))
            {
                // The duplicate check is per contact, so the same Token string may already exist
                // under another ContactNo and the insert still goes ahead.
                OleDbCommand tokenCmd = new OleDbCommand("SELECT * FROM [Tokens] WHERE [Token] = @dbToken AND [ContactNo] = @dbContactNo", tokenConn);
                tokenCmd.Parameters.Add("@dbToken", OleDbType.VarChar).Value = request.requestDetails.token;
                tokenCmd.Parameters.Add("@DbContactNo", OleDbType.Integer).Value = request.requestDetails.contactNo;
                OleDbDataAdapter adapter = new OleDbDataAdapter(tokenCmd);
                // Fill returns the number of rows it loaded, so any match means the token already
                // exists for this contact.
                int rowsAffected = adapter.Fill(tokenDt);
                if (rowsAffected > 0)
                {
                    res.error = "Duplicate Token not added.";
                    res.data = "Duplicate Token for ContactNo: " + request.requestDetails.contactNo + "-Token: " + request.requestDetails.token;
                    return res;
                }
            }

            using (DataTable contactDt = new DataTable())
            {
                using (OleDbConnection conn = new OleDbConnection(db.GetConnectionString()))
                {
                    using (OleDbCommand cont = new OleDbCommand("SELECT * FROM [Contacts] WHERE [ContactNo] = @contactNo", conn))
                    {
                        // The name @DbContactNo does not match the @contactNo placeholder, but
                        // OleDb fills placeholders by position, so this single parameter still
                        // binds.
                        cont.Parameters.Add("@DbContactNo", OleDbType.Integer).Value = request.requestDetails.contactNo;
                        using (OleDbDataAdapter data = new OleDbDataAdapter(cont))
                        {

                            int rowsAffected = data.Fill(contactDt);
                            if (rowsAffected < 1)
                            {
                                res.error = "Token not added.";
                                res.data = "ContactNo: " + request.requestDetails.contactNo + " does not exist";
                                return res;
                            }

                        }
                    }
                }

                using (var idContainer = new DataTable())
                {

                    // AccountType 0 rows get ExpirationDate and Zip. Other account types are
                    // inserted without them and with Type set to 0 explicitly. UpdateContactToken
                    // keeps the same split when editing.
                    if (request.requestDetails.AccountType == 0)
                    {
                        using (OleDbConnection conn = new OleDbConnection(db.GetConnectionString()))
                        {

                            OleDbCommand cmd = new OleDbCommand("INSERT INTO Tokens " +
                           "([ContactNo],[Name], [ExpirationDate], [Token], [AccountType], [LastFour], [Provider], [Zip], [TokenDescription])" +
                           "VALUES (@DbContactNo, @DbName, @DbExpirationDate, @DbToken, @DbAccountType, @DbLastFour, @DbProvider, @DbZip, @DbTokenDescription)", conn);
                            int contactInt = 0;
                            // TryParse leaves contactInt at 0 when contactNo is not an integer.
                            int.TryParse(request.requestDetails.contactNo, out contactInt);
                            cmd.Parameters.Add("@DbContactNo", OleDbType.Integer).Value = contactInt;
                            cmd.Parameters.Add("@DbName", OleDbType.VarChar).Value = request.requestDetails.cardHolderName;
                            // DateTime.Parse throws on an unparseable expirationDate, which lands
                            // in the catch before the INSERT has run.
                            cmd.Parameters.Add("@DbExpirationDate", OleDbType.Date).Value = DateTime.Parse(request.requestDetails.expirationDate);
                            cmd.Parameters.Add("@DbToken", OleDbType.VarChar).Value = request.requestDetails.token;
                            cmd.Parameters.Add("@DbAccountType", OleDbType.Integer).Value = request.requestDetails.AccountType;
                            cmd.Parameters.Add("@DbLastFour", OleDbType.VarChar).Value = request.requestDetails.LastFour;
                            cmd.Parameters.Add("@DbProvider", OleDbType.VarChar).Value = request.requestDetails.Provider;
                            cmd.Parameters.Add("@DbZip", OleDbType.VarChar).Value = request.requestDetails.zip;
                            // A null or empty description is stored as an empty string for this
                            // account type, while the other branch stores "test" instead.
                            if (String.IsNullOrEmpty(request.requestDetails.description)) request.requestDetails.description = "";
                            cmd.Parameters.Add("@DbTokenDescription", OleDbType.VarChar).Value = request.requestDetails.description;
                            
                            OleDbDataAdapter data = new OleDbDataAdapter(cmd);
                            // Fill is what executes the INSERT here, in place of ExecuteNonQuery.
                            data.Fill(ds, "dataset");
                        }
                    }
                    else
                    {
                        using (OleDbConnection conn = new OleDbConnection(db.GetConnectionString()))
                        {
                            OleDbCommand cmd = new OleDbCommand("INSERT INTO Tokens " +
                            "([ContactNo],[Name], [Token], [AccountType], [Provider], [LastFour], [TokenDescription], [Type])" +
                            "VALUES (@DbContactNo, @DbName, @DbToken, @DbAccountType, @DbProvider, @DbLastFour, @DbTokenDescription, 0)", conn);
                            int contactInt = 0;
                            int.TryParse(request.requestDetails.contactNo, out contactInt);
                            cmd.Parameters.Add("@DbContactNo", OleDbType.Integer).Value = contactInt;
                            cmd.Parameters.Add("@DbName", OleDbType.VarChar).Value = request.requestDetails.cardHolderName;
                            cmd.Parameters.Add("@DbToken", OleDbType.VarChar).Value = request.requestDetails.token;
                            cmd.Parameters.Add("@DbAccountType", OleDbType.Integer).Value = request.requestDetails.AccountType;
                            cmd.Parameters.Add("@DbProvider", OleDbType.VarChar).Value = request.requestDetails.Provider;
                            cmd.Parameters.Add("@DbLastFour", OleDbType.VarChar).Value = request.requestDetails.LastFour;
                            if (String.IsNullOrEmpty(request.requestDetails.description)) request.requestDetails.description = "test";
                            cmd.Parameters.Add("@DbTokenDescription", OleDbType.VarChar).Value = request.requestDetails.description;
                            
                            OleDbDataAdapter data = new OleDbDataAdapter(cmd);
                            data.Fill(ds, "dataset");
                        }
                    }



                    //-----------------------Makes the new Token the default Token-------------------
                    if (request.requestDetails.makeDefault == true)
                    {
                        // The INSERT does not return the new TokenID, so it is read back by Token
                        // and ContactNo. The duplicate check at the start means this insert is the
                        // expected match, and the first row is taken.
                        var dtNew = new DataTable();
                        //-------------------------------takes the tokenId-------------
                        int newTokenId = 0;
                        using (OleDbConnection conn = new OleDbConnection(db.GetConnectionString()))
                        {
                            // The lookup matches on Token within this contact, as the duplicate
                            // check does, so another contact's row with the same Token is not taken.
                            OleDbCommand cmd = new OleDbCommand("SELECT * FROM [Tokens] WHERE [Token] = @dbToken AND [ContactNo] = @dbContactNo", conn);
                            cmd.Parameters.Add("@dbToken", OleDbType.VarChar).Value = request.requestDetails.token;
                            cmd.Parameters.Add("@dbContactNo", OleDbType.Integer).Value = request.requestDetails.contactNo;
                            OleDbDataAdapter adapter = new OleDbDataAdapter(cmd);
                            int rowsAffected = adapter.Fill(dtNew);
                            if (rowsAffected < 1)
                            {
                                res.error = "Token not found or the contact does not exist";
                                res.data = "Token or contact not found: Token: " + request.requestDetails.token;
                                return res;
                            }
                            // The unboxing cast needs TokenID to come back as a 32-bit integer;
                            // any other column type throws InvalidCastException, and the catch
                            // reports failure.
                            newTokenId = (int)dtNew.Rows[0]["TokenID"];
                        }
                        using (OleDbConnection conn = new OleDbConnection(db.GetConnectionString()))
                        {
                            OleDbCommand cmd = new OleDbCommand("UPDATE [Contacts] " +
                             " SET [DefaultToken] = @DbTokenId " +
                              "WHERE [ContactNo] = @DbContactNo", conn);
                            int contactInt = 0;
                            int.TryParse(request.requestDetails.contactNo, out contactInt);
                            // @DbNewTokenId fills the @DbTokenId placeholder by position, so these
                            // two parameters must stay in this order.
                            cmd.Parameters.Add("@DbNewTokenId", OleDbType.Integer).Value = newTokenId;
                            cmd.Parameters.Add("@DbContactNo", OleDbType.Integer).Value = contactInt;
                            conn.Open();
                            cmd.ExecuteNonQuery();
                            conn.Close();
                        }

                    }
                }

            }




            res.isSuccessful = true;
            res.data = "Successfully added Token";
            return res;
        }

        catch (Exception ex)
        {

            res.error = ex.Message;
            res.data = "An Error has occured, Token not added";
            return res;
        }


    }

    /// <summary>
    /// Removes every row with this token string. Contact defaults and job references are reset to 0
    /// first, so nothing keeps pointing at a deleted TokenID.
    /// </summary>
    public WebResponse RemoveContactToken(string token)
    {
        WebResponse res = new WebResponse();
        var ds = new DataSet("dataset");
        try
        {
            using (var tokenIdContainer = new DataTable())
            {
                using (OleDbConnection conn = new OleDbConnection(db.GetConnectionString()))
                {
                    // Matches on Token alone, so the removal covers every contact that holds this
                    // Token string.
                    OleDbCommand cmd = new OleDbCommand("SELECT * FROM [Tokens] WHERE [Token] = @dbToken", conn);
                    cmd.Parameters.Add("@dbToken", OleDbType.VarChar).Value = token;
                    OleDbDataAdapter adapter = new OleDbDataAdapter(cmd);
                    int rowsAffected = adapter.Fill(tokenIdContainer);
                    if (rowsAffected < 1)
                    {
                        res.error = "Token not found or the contact does not exist";
                        res.data = "Token or contact not found: Token: " + token;
                        return res;
                    }
                }
            }


            // The resets must come before the DELETE because each one finds its TokenIDs through a
            // subquery on Tokens. Run after the delete, that subquery would return no IDs and
            // nothing would be reset.
            using (OleDbConnection conn = new OleDbConnection(db.GetConnectionString()))
            {
                OleDbCommand cmd = new OleDbCommand("UPDATE [Contacts] " +
                 " SET [DefaultToken] = @DbNewTokenId " +
                  "WHERE [DefaultToken] IN (SELECT [TokenID] FROM [Tokens] WHERE [Token] = @DbToken)", conn);

                // Parameters follow placeholder order: the 0 for SET comes before the Token used
                // in the subquery.
                cmd.Parameters.Add("@DbNewTokenId", OleDbType.Integer).Value = 0;
                cmd.Parameters.Add("@DbToken", OleDbType.VarChar).Value = token;
                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
            }

            using (OleDbConnection conn = new OleDbConnection(db.GetConnectionString()))
            {
                OleDbCommand cmd = new OleDbCommand("UPDATE [Jobs] " +
                 " SET [PaymentTokenId] = @DbNewTokenId " +
                  "WHERE [PaymentTokenId] IN (SELECT [TokenID] FROM [Tokens] WHERE [Token] = @DbToken)", conn);

                cmd.Parameters.Add("@DbNewTokenId", OleDbType.Integer).Value = 0;
                cmd.Parameters.Add("@DbToken", OleDbType.VarChar).Value = token;
                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
            }

            int result;
            using (OleDbConnection tokenDeleteConn = new OleDbConnection(db.GetConnectionString()))
            {
           OleDbCommand deleteTokenCmd = new OleDbCommand("DELETE * FROM Tokens WHERE Token = @DbToken", tokenDeleteConn);
           deleteTokenCmd.Parameters.Add("@DbToken", OleDbType.VarChar).Value = token;
           tokenDeleteConn.Open();
           // ExecuteNonQuery returns the count of deleted rows. After the existence check above
           // this is normally at least 1, and 0 means the rows disappeared in between.
           result = deleteTokenCmd.ExecuteNonQuery();
           tokenDeleteConn.Close();
            }

            if (result < 1)
           {
               res.error = "Token not found";
               res.data = "The token: " + token + " not found when attempting to delete";
               return res;
           }
           res.error = "";
           res.data = "Token successfully removed";
           res.isSuccessful = true;
           return res;
        }
        catch (Exception ex)
        {
            res.error = ex.Message;
            res.data = "An Error has occured, Token not removed.";
            return res;
        }




    }

    /// <summary>
    /// Edits one contact's token in up to four steps. It reads the token row for its TokenID and
    /// AccountType, reads the contact's current DefaultToken, sets or clears the default, and then
    /// updates only the fields supplied. Each step has its own connection, so a failure in the
    /// field update leaves an earlier default change in place.
    /// </summary>
    public WebResponse UpdateContactToken(ContactUpdateTokenModel.Root request)
    {
        WebResponse res = new WebResponse();
        try
        {
            int tokenID = 0;
            int accountType = 0;
            using (var tokenIdContainer = new DataTable())
            {
                using (OleDbConnection conn = new OleDbConnection(db.GetConnectionString()))
                {
                    OleDbCommand cmd = new OleDbCommand("SELECT * FROM [Tokens] WHERE [Token] = @dbToken AND [ContactNo] = @dbContactNo", conn);
                    int contactInt = 0;
                    int.TryParse(request.requestDetails.contactNo, out contactInt);
                    // Named @dbTokenId, but it fills the @dbToken placeholder because OleDb binds
                    // by position.
                    cmd.Parameters.Add("@dbTokenId", OleDbType.VarChar).Value = request.requestDetails.token;
                    cmd.Parameters.Add("@dbContactNo", OleDbType.Integer).Value = contactInt;
                    OleDbDataAdapter adapter = new OleDbDataAdapter(cmd);
                    int rowsAffected = adapter.Fill(tokenIdContainer);
                    if (rowsAffected < 1)
                    {
                        res.error = "Token not found";
                        res.data = "Token not found: Token: " + request.requestDetails.token;
                        return res;
                    }
                    // Both casts need Int32 columns. AccountType decides below whether
                    // ExpirationDate and Zip may be changed.
                    accountType = (int)tokenIdContainer.Rows[0]["AccountType"]; 
                    tokenID = (int)tokenIdContainer.Rows[0]["TokenID"];

                }

            }

            int defaultToken = 0;
            using (var dt = new DataTable())
            {
                using (OleDbConnection conn = new OleDbConnection(db.GetConnectionString()))
                {
                    OleDbCommand cmd = new OleDbCommand("SELECT * FROM [Contacts] WHERE [ContactNo] = @dbContactNo", conn);
                    cmd.Parameters.Add("@dbContactNo", OleDbType.VarChar).Value = request.requestDetails.contactNo;
                    OleDbDataAdapter adapter = new OleDbDataAdapter(cmd);
                    int rowsAffected = adapter.Fill(dt);
                    if (rowsAffected < 1)
                    {
                        res.error = "Token not found";
                        res.data = "Token not found: Token: " + request.requestDetails.token;
                        return res;
                    }
                    // A null DefaultToken is read as 0, so in the comparison below a contact
                    // without a default is treated the same as one whose default was cleared to 0.
                    defaultToken = dt.Rows[0]["DefaultToken"] == DBNull.Value ? 0 : (int)dt.Rows[0]["DefaultToken"];
                }
            }

            // makeDefault true points the contact at this token; false clears the default only
            // when this token is the current one. Example: with tokenID 15 and defaultToken 15,
            // makeDefault false sets DefaultToken to 0, while with defaultToken 9 the contact is
            // left unchanged.
            if (request.requestDetails.makeDefault == true)
            {
                if (!String.IsNullOrEmpty(request.requestDetails.contactNo))
                {
                    using (OleDbConnection conn = new OleDbConnection(db.GetConnectionString()))
                    {
                        OleDbCommand cmd = new OleDbCommand("UPDATE [Contacts] " +
                         " SET [DefaultToken] = @DbTokenId " +
                          "WHERE [ContactNo] = @DbContactNo", conn);
                        int contactInt = 0;
                        int.TryParse(request.requestDetails.contactNo, out contactInt);
                        cmd.Parameters.Add("@DbTokenId", OleDbType.Integer).Value = tokenID;
                        cmd.Parameters.Add("@DbContactNo", OleDbType.Integer).Value = contactInt;
                        conn.Open();
                        int result = cmd.ExecuteNonQuery();
                        conn.Close();
                        // ExecuteNonQuery returns the number of affected rows, so 0 means no
                        // contact matched contactInt.
                        if (result < 1)
                        {
                            res.error = "Contact not found";
                            res.data = "No contact found for Contact No: " + contactInt;
                            return res;
                        }
                            
                    }
                }
                else
                {
                    res.error = "Missing contact number field";
                    res.data = "contact field is null or empty";
                    return res;
                }
            }
            else
            {
                if (request.requestDetails.makeDefault == false && tokenID == defaultToken)
                {
                    using (OleDbConnection conn = new OleDbConnection(db.GetConnectionString()))
                    {
                        OleDbCommand cmd = new OleDbCommand("UPDATE [Contacts] " +
                         " SET [DefaultToken] = @DbTokenId " +
                          "WHERE [ContactNo] = @DbContactNo", conn);
                        int contactInt = 0;
                        int.TryParse(request.requestDetails.contactNo, out contactInt);
                        cmd.Parameters.Add("@DbTokenId", OleDbType.Integer).Value = 0;
                        cmd.Parameters.Add("@DbContactNo", OleDbType.Integer).Value = contactInt;
                        conn.Open();
                        int result = cmd.ExecuteNonQuery();
                        conn.Close();
                        if (result < 1)
                        {
                            res.error = "Contact not found";
                            res.data = "No contact found for Contact No: " + contactInt;
                            return res;
                        }
                    }
                }
            }



            using (OleDbConnection conn = new OleDbConnection(db.GetConnectionString()))
            {
                string value1 = "";
                string value2 = "";
                string value3 = "";
                string value4 = "";
                string command;
                OleDbCommand cmd = new OleDbCommand();

                int contactInt = 0;
                int.TryParse(request.requestDetails.contactNo, out contactInt);



                // Each supplied field adds a SET fragment ending in a comma, plus its parameter.
                // ExpirationDate and Zip are only changed for AccountType 0 tokens, matching the
                // columns AddContactToken fills.
                if (!String.IsNullOrEmpty(request.requestDetails.expirationDate) && accountType == 0) 
                {
                    value1 = "[ExpirationDate] = @DbExpirationDate,";
                    cmd.Parameters.Add("@DbExpirationDate", OleDbType.Date).Value = DateTime.Parse(request.requestDetails.expirationDate);
                }
                if (!String.IsNullOrEmpty(request.requestDetails.zip) && accountType == 0)
                {
                    value4 = "[Zip] = @DbZip,";
                    cmd.Parameters.Add("@DbZip", OleDbType.VarChar).Value = request.requestDetails.zip;
                }
                if (!String.IsNullOrEmpty(request.requestDetails.cardHolderName))
                {
                    value2 = "[Name] = @DbName,";
                    cmd.Parameters.Add("@DbName", OleDbType.VarChar).Value = request.requestDetails.cardHolderName;
                }
                if (!String.IsNullOrEmpty(request.requestDetails.description))
                {
                    value3 = "[TokenDescription] = @DbTokenDescription,";
                    cmd.Parameters.Add("@DbTokenDescription", OleDbType.VarChar).Value = request.requestDetails.description;
                }



                    // The fragments are placed in the order value1, value4, value2, value3, the
                    // same order their parameters were added above, as positional binding
                    // requires. Example: with only Name and TokenDescription given, the text reads
                    // UPDATE [Tokens] SET [Name] = @DbName, [TokenDescription] =
                    // @DbTokenDescription, and the last comma is then removed.
                    command = string.Format("UPDATE [Tokens] SET {0} {1} {2} {3}", value1, value4, value2, value3);
                    int last = command.LastIndexOf(',');
                    // No comma means no field was supplied. In that case the UPDATE is skipped and
                    // the method still reports success.
                    if (last >= 0)
                    {
                    command = command.Remove(last,1);


                    command += " WHERE [Token] = @DbToken AND [ContactNo] = @DbContactNo";
                    // The Token and ContactNo parameters are added after the SET values because
                    // their placeholders come last in the text.
                    cmd.Parameters.Add("@DbToken", OleDbType.VarChar).Value = request.requestDetails.token;
                    cmd.Parameters.Add("@DbContactNo", OleDbType.Integer).Value = contactInt;
                    cmd.CommandText = command;
                    cmd.Connection = conn;
                    conn.Open();
                    cmd.ExecuteNonQuery();
                    conn.Close();
                    }
            }
            res.error = "";
            res.data = "Token Update Successfully";
            res.isSuccessful = true;
            return res;




        }
        catch (Exception ex)
        {
            res.error = ex.Message;
            res.data = "An Error has occured, Token may not have been updated";
            return res;
        }
    }


    /// <summary>
    /// Overwrites both AccountingID and AccountingSyncToken for one customer, without looking at
    /// CusStatus the way the read methods do. A result of 0 rows means no customer has this CusNo.
    /// </summary>
    public WebResponse UpdateQBAccount(string QBAccountingID, string QBAccountSyncToken, int CusNo)
    {
        WebResponse res = new WebResponse();
        try
        {

            using (OleDbConnection conn = new OleDbConnection(db.GetConnectionString()))
            {
                OleDbCommand cmd = new OleDbCommand("UPDATE [Customers] " +
                 " SET [AccountingID] = @DbAccountingId, [AccountingSyncToken] = @DbAccountingSyncToken" +
                  " WHERE [CusNo] = @DbCusNo", conn);

                cmd.Parameters.Add("@DbAccountingId", OleDbType.VarChar).Value = QBAccountingID;
                cmd.Parameters.Add("@DbAccountingSyncToken", OleDbType.VarChar).Value = QBAccountSyncToken;
                cmd.Parameters.Add("@DbCusNo", OleDbType.Integer).Value = CusNo;
                conn.Open();
                int result = cmd.ExecuteNonQuery();
                conn.Close();
                if (result < 1)
                {
                    res.error = "Customer not found";
                    res.data = "No Customer found for Customer No: " + CusNo;
                    return res;
                }
                

            }
            

            res.error = "";
            res.data = "Customer Account Updated Successfully";
            res.isSuccessful = true;
            return res;

        }
        catch (Exception ex)
        {
            res.error = ex.Message;
            res.data = "An Error has occured, Customer Account may not have been updated";
            return res;
        }
    }

    /// <summary>
    /// Takes a raw JSON body carrying requestDetails.tokenId and requestDetails.contactNo, confirms
    /// the token belongs to that contact, and then points the contact's DefaultToken at it. A
    /// missing requestDetails, or a value that cannot convert, makes the cast throw, and the catch
    /// returns the error.
    /// </summary>
    public WebResponse SetContactDefaultToken(JObject RequestBody)
    {
        WebResponse res = new WebResponse();
        DataSet ds = new DataSet("dataset");

        try
        {

            using (var tokenIdContainer = new DataTable())
            {
                using (OleDbConnection conn = new OleDbConnection(db.GetConnectionString()))
                {
                    OleDbCommand cmd = new OleDbCommand("SELECT * FROM [Tokens] WHERE [TokenID] = @dbTokenId AND [ContactNo] = @contactNo", conn);
                    // tokenId is bound as text here and as an integer in the UPDATE. Because the
                    // query also filters on ContactNo, a TokenID owned by a different contact is
                    // rejected.
                    cmd.Parameters.Add("@dbTokenId", OleDbType.VarChar).Value = (string)RequestBody["requestDetails"]["tokenId"];
                    cmd.Parameters.Add("@contactNo", OleDbType.Integer).Value = (int)RequestBody["requestDetails"]["contactNo"];
                    OleDbDataAdapter adapter = new OleDbDataAdapter(cmd);
                    int rowsAffected = adapter.Fill(tokenIdContainer);
                    if (rowsAffected < 1)
                    {
                        res.error = "Token not found or the contact does not exist";
                        res.data = "Token or contact not found: TokenID: " + (string)RequestBody["requestDetails"]["tokenId"] + "contactNo: " + (string)RequestBody["requestDetails"]["contactNo"];
                        return res;
                    }
                }
            }

            using (OleDbConnection conn = new OleDbConnection(db.GetConnectionString()))
            {
                OleDbCommand cmd = new OleDbCommand("UPDATE Contacts SET Contacts.DefaultToken=@tokenId WHERE ContactNo = @contactNo", conn);
                cmd.Parameters.Add("@tokenId", OleDbType.Integer).Value = (int)RequestBody["requestDetails"]["tokenId"];
                cmd.Parameters.Add("@contactNo", OleDbType.Integer).Value = (int)RequestBody["requestDetails"]["contactNo"];
                OleDbDataAdapter data = new OleDbDataAdapter(cmd);
                // Fill is what executes the UPDATE. DefaultToken is written even when it already
                // holds this TokenID.
                data.Fill(ds, "dataset");
            }




            res.isSuccessful = true;
            res.data = "Successfully set default Token";
            return res;
        }

        catch (Exception ex)
        {
            res.error = ex.Message;
            res.data = "An Error has occured, Token not set as default.";
            return res;
        }

    }


}
