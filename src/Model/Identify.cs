using Newtonsoft.Json;

namespace JalvaRo.Model
{
    /// <summary>
    /// Sends the user and account as "user" and "account" inside the payload; a null account leaves
    /// its entry out.
    /// </summary>
    public class Identify : BaseAction
    {
        /// <summary>
        /// Unique user identifier for user in your domain.
        /// </summary>
        [JsonIgnore]
        public User User
        {
            get => GetPayloadProperty<User>("user");
            set => AddPayloadProperty("user", value);
        }

        /// <summary>
        /// Account Information the user belongs to.
        /// </summary>
        [JsonIgnore]
        public Account Account
        {
            get => GetPayloadProperty<Account>("account");
            set => AddPayloadProperty("account", value);
        }

        /// <summary>
        /// Creates an instance of the Identify type with all properties
        /// given. If properties are null, they will be filtered in the
        /// generation of JSON payload.
        /// </summary>
        /// <param name="visitorId">The unique visitor id associated with the 'user'</param>
        /// <param name="user">The user information for the individual.</param>
        /// <param name="account">The account information within which the User belongs.</param>
        internal Identify(string visitorId, User user, Account account = null)
        : base("identify", visitorId)
        {
            // Setting User first creates the payload; a null user and null account leave the
            // payload null, so no payload field is sent.
            this.User = user;
            this.Account = account;
        }

        /// <summary>
        /// Creates an instance of the Identify type with context.
        /// </summary>
        /// <param name="visitorId">The unique visitor id associated with the 'user'</param>
        /// <param name="user">The user information for the individual.</param>
        /// <param name="account">The account information within which the User belongs.</param>
        [JsonConstructor]
        internal Identify(string visitorId, User user, OSInfo oSInfo, AppInfo appInfo, LibraryInfo libraryInfo, Account account = null)
        : base("identify", visitorId)
        {
            this.User = user;
            this.Account = account;
            // Context is applied after the payload, so this action carries both the user data and
            // the device details.
            SetContext(oSInfo, appInfo, libraryInfo);
        }
    }
}
