/*
 * Holds an optional ordering value, which stays null unless a caller sets it.
 */
namespace AssetBrowser
{
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
    }
}
