namespace TfsWIExplorer.Shared
{
    /// <summary>
    /// Defines application constants.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Defines the application name.
        /// </summary>
        public const string APPLICATION_NAME = @"TFS Work Item Explorer";

        /// <summary>
        /// Defines the application ID.
        /// </summary>
        public const string APPLICATION_ID = @"{TFSWI_EXPLORER}";
    }
}
