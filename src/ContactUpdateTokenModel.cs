/*
 * Request body for updating a contact's stored token. Root wraps one RequestDetails, which keeps
 * the card-style fields but has no account fields.
 */
using System.ComponentModel.DataAnnotations;

    public class ContactUpdateTokenModel
    {

        /// <summary>
        /// Unlike the add model, there is no constructor here, so description stays null unless it
        /// is set.
        /// </summary>
        public class RequestDetails {

            public string contactNo { get; set; }
            public string token { get; set; }
            public string cardHolderName { get; set; }
            public string expirationDate { get; set; }
            public string zip { get; set; }
            public string description { get; set; }
            public bool makeDefault { get; set; }

        }

        public class Root
        {
            public RequestDetails requestDetails { get; set; }


        }
       

    }
