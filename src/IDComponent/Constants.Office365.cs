namespace IDComponent
{
    public partial class Constants
    {
        /// <summary>Value of the select-all field (compared lower-cased) that backs up every mailbox of the tenant.</summary>
        public const string SELECTALLTRUE = "true";
        /// <summary>File in IBCOMMON that receives the tenant's mailbox list on a select-all run.</summary>
        public const string ALLMAILBOXFILE = "Office365AllMailboxes.txt";
        // App registration used for the client-credentials token request: placeholders, no real credentials.
        public const string office365AppID = "00000000-0000-0000-0000-000000000000";
        public const string office365ClientSecret = "app-client-secret-placeholder";
    }
}
