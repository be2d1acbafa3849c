using JalvaRo.Utilities;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using System;
using System.Collections.Generic;

namespace JalvaRo.Model
{
    /// <summary>
    /// User information of an individual.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class User
    {
        /// <summary>
        /// User's email
        /// </summary>
        [JsonProperty(PropertyName = "usem")]
        public string Email { get; set; }

        /// <summary>
        /// Internal identifier for user 
        /// </summary>
        [JsonProperty(PropertyName = "ide")]
        public string ClientUserId { get; private set; }

        /// <summary>
        /// A unique hash generated to validate the user by its email
        /// </summary>
        [JsonProperty(PropertyName = "userHash")]
        public string UserHash { get; set; }

        /// <summary>
        /// Gender of the user.
        /// </summary>
        [JsonProperty(PropertyName = "gender")]
        public string Gender { get; set; }

        /// <summary>
        /// First name of the individual.
        /// </summary>
        [JsonProperty(PropertyName = "firstName")]
        public string FirstName { get; set; }

        /// <summary>
        /// Last name of the individual.
        /// </summary>
        [JsonProperty(PropertyName = "lastName")]
        public string LastName { get; set; }

        /// <summary>
        /// User sign up date
        /// </summary>
        [JsonProperty(PropertyName = "signUpDate")]
        [JsonConverter(typeof(DateTimeConverter))]
        public DateTime? SignUpDate { get; set; }

        /// <summary>
        /// Job title of the individual.
        /// </summary>
        [JsonProperty(PropertyName = "title")]
        public string Title { get; set; }

        /// <summary>
        /// Role of the individual.
        /// </summary>
        [JsonProperty(PropertyName = "role")]
        public string Role { get; set; }

        /// <summary>
        /// Any score that is tracked for individual user and is being passed from outside
        /// PX to be used in the product.
        /// </summary>
        [JsonProperty(PropertyName = "score")]
        public int? Score { get; set; }

        /// <summary>
        /// Subscription Id managed by PX to uniquely identify the user.
        /// </summary>
        [JsonProperty(PropertyName = "subscriptionId")]
        public string SubscriptionId { get; set; }

        /// <summary>
        /// Phone number of the individual.
        /// </summary>
        [JsonProperty(PropertyName = "phone")]
        public string Phone { get; set; }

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
        /// Latitude for the current user location
        /// </summary>
        [JsonProperty(PropertyName = "latitude")]
        public double? Latitude { get; set; }

        /// <summary>
        /// Longitude for the current user location
        /// </summary>
        [JsonProperty(PropertyName = "longitude")]
        public double? Longitude { get; set; }

        /// <summary>
        /// Organization attribute is sourced from Salesforce
        /// </summary>
        [JsonProperty(PropertyName = "organization")]
        public string Organization { get; set; }

        /// <summary>
        /// Organization Employee Count attribute is sourced from Salesforce
        /// </summary>
        [JsonProperty(PropertyName = "organizationEmployees")]
        public string OrganizationEmployees { get; set; }

        /// <summary>
        /// Orgainzation Revenue attribute is sourced from Salesforce
        /// </summary>
        [JsonProperty(PropertyName = "organizationRevenue")]
        public string OrganizationRevenue { get; set; }

        /// <summary>
        /// Organization Industry attribute is sourced from Salesforce
        /// </summary>
        [JsonProperty(PropertyName = "organizationIndustry")]
        public string OrganizationIndustry { get; set; }

        /// <summary>
        /// Organization SIC Code sourced from Salesforce
        /// </summary>
        [JsonProperty(PropertyName = "organizationSicCode")]
        public int? OrganizationSicCode { get; set; }

        /// <summary>
        /// Organization DUNS Id sourced from Salesforce
        /// </summary>
        [JsonProperty(PropertyName = "organizationDuns")]
        public long? OrganizationDuns { get; set; }

        /// <summary>
        /// Account Id sourced from Salesforce
        /// </summary>
        [JsonProperty(PropertyName = "accountId")]
        internal string AccountId { get; set; }

        /// <summary>
        /// User first into visited your product
        /// </summary>
        [JsonProperty(PropertyName = "firstVisitDate")]
        [JsonConverter(typeof(DateTimeConverter))]
        public DateTime? FirstVisitDate { get; set; }

        /// <summary>
        /// Contact Id sourced from Salesforce
        /// </summary>
        [JsonProperty(PropertyName = "sfdcContactId")]
        public string SfdcContactId { get; set; }

        /// <summary>
        /// String, Number and Date attributes to track additional
        /// details about your user stored in JalvaRo
        /// Valid data types are valid JSON datatypes
        /// </summary>
        [JsonProperty(PropertyName = "customAttributes")]
        public IDictionary<string, object> CustomAttributes { get; set; }


        /// <summary>
        /// Create an instance of <c>User</c> with the given Visitor ID.
        /// </summary>
        /// <param name="id">id of the user that uniquely identifies the user in PX.</param>
        public User(string id) {
            // The id is serialized as "ide" and can only be set here, so it stays fixed once the
            // User is created.
            this.ClientUserId = id;
        }
    }
}
