/*
 * Request body for adding a stored payment token to a contact. Root wraps one RequestDetails,
 * which holds the card-style fields (expiration, zip, last four) and the bank-style fields
 * (account and routing numbers) together in one flat set.
 */
using System.ComponentModel.DataAnnotations;




    public class ContactAddTokenModel
    {

        public class RequestDetails {

            public string contactNo { get; set; }
            public string cardHolderName { get; set; }
            public string expirationDate { get; set; }
            public string token { get; set; }
            public int AccountType { get; set; }
            public string LastFour { get; set; }
            public string Provider { get; set; }
            public string zip { get; set; }
            public string AccountNumber { get; set; }
            public string RoutingNumber { get; set; }
            public string description { get; set; }
            public bool makeDefault { get; set; }

            /// <summary>
            /// description starts as an empty string instead of null. makeDefault is set to false,
            /// which is already the bool default, and every other string stays null.
            /// </summary>
            public RequestDetails() {
                this.description = "";
                this.makeDefault = false;



            }

        }

        public class Root
        {
            public RequestDetails requestDetails { get; set; }


        }

    }
