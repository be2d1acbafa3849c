using Newtonsoft.Json;

using System.Collections.Generic;

namespace JalvaRo.Model
{
    /// <summary>
    /// Account Info of the User
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class Account
    {
        /// <summary>
        /// Unique id identifier for account tracked by PX
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string AccountID { get; private set; }

        /// <summary>
        /// Printable name of the company
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// ID to track changes in account subscription plan
        /// </summary>
        [JsonProperty(PropertyName = "trackedSubscriptionId")]
        public string TrackedSubscriptionId { get; set; }

        /// <summary>
        /// industry the account belongs to. This should come from sfdc
        /// </summary>
        [JsonProperty(PropertyName = "industry")]
        public string Industry { get; set; }

        /// <summary>
        /// number of employees who work for the account. This field is not necessary equal
        /// to number of users interacting with your product.
        /// </summary>
        [JsonProperty(PropertyName = "numberOfEmployees")]
        public int? NumberOfEmployees { get; set; }

        /// <summary>
        /// SIC Code - https://en.wikipedia.org/wiki/Standard_Industrial_Classification
        /// </summary>
        [JsonProperty(PropertyName = "sicCode")]
        public string SicCode { get; set; }

        /// <summary>
        /// Account website address
        /// </summary>
        [JsonProperty(PropertyName = "website")]
        public string WebSite { get; set; }

        /// <summary>
        /// NAICS Code - https://en.wikipedia.org/wiki/North_American_Industry_Classification_System
        /// </summary>
        [JsonProperty(PropertyName = "naicsCode")]
        public string NaicsCode { get; set; }

        /// <summary>
        /// Account plan the company has signed up for (Free,Paid Standard,Paid Enterprise etc.,)
        /// </summary>
        [JsonProperty(PropertyName = "plan")]
        public string Plan { get; set; }

        /// <summary>
        /// Country Code in the address
        /// </summary>
        [JsonProperty(PropertyName = "countryCode")]
        public string CountryCode { get; set; }

        /// <summary>
        /// Country Name in the address
        /// </summary>
        [JsonProperty(PropertyName = "countryName")]
        public string CountryName { get; set; }

        /// <summary>
        /// State Code in the address
        /// </summary>
        [JsonProperty(PropertyName = "stateCode")]
        public string StateCode { get; set; }

        /// <summary>
        /// State Name in the address
        /// </summary>
        [JsonProperty(PropertyName = "stateName")]
        public string StateName { get; set; }

        /// <summary>
        /// City name in the address
        /// </summary>
        [JsonProperty(PropertyName = "city")]
        public string City { get; set; }

        /// <summary>
        /// Street name in the address
        /// </summary>
        [JsonProperty(PropertyName = "street")]
        public string Street { get; set; }

        /// <summary>
        /// Continent of the address
        /// </summary>
        [JsonProperty(PropertyName = "continent")]
        public string Continent { get; set; }

        /// <summary>
        /// Postal Code in the address
        /// </summary>
        [JsonProperty(PropertyName = "postalCode")]
        public string PostalCode { get; set; }

        /// <summary>
        /// Address region name
        /// </summary>
        [JsonProperty(PropertyName = "regionName")]
        public string RegionName { get; set; }

        /// <summary>
        /// Greenwich Standard Time Zone -  https://en.wikipedia.org/wiki/List_of_tz_database_time_zones
        /// </summary>
        [JsonProperty(PropertyName = "timeZone")]
        public string TimeZone { get; set; }

        /// <summary>
        /// Latitude for the company location
        /// </summary>
        [JsonProperty(PropertyName = "latitude")]
        public double? Latitude { get; set; }

        /// <summary>
        /// Longitude for a company location
        /// </summary>
        [JsonProperty(PropertyName = "longitude")]
        public double? Longitude { get; set; }

        /// <summary>
        /// Account Id sourced from Salesforce
        /// </summary>
        [JsonProperty(PropertyName = "sfdcId")]
        public string SfdcId { get; set; }

        /// <summary>
        /// String, Number and Date attributes to track additional
        /// details about your Account storedin JalvaRo
        /// Valid data types are valid JSON datatypes
        /// </summary>
        [JsonProperty(PropertyName = "customAttributes")]
        public IDictionary<string, object> CustomAttributes { get; set; }

        /// <summary>
        /// Create an instance of <c>Account</c> with the given account id.
        /// </summary>
        /// <param name="id">id of the account that uniquely identifies the account.</param>
        public Account(string id)
        {
            // The id can only be set here; there is no public setter, so an Account keeps the id
            // it was created with.
            AccountID = id;
        }
    }
}
