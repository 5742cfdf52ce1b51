// Stand-in for Microsoft.Phone.Tasks.MarketplaceDetailTask (the Windows Phone store page): shows nothing.
namespace Microsoft.Phone.Tasks
{
    public enum MarketplaceContentType { Applications }

    public class MarketplaceDetailTask
    {
        public MarketplaceContentType ContentType { get; set; }

        /// <summary>
        /// On the phone this opens the store details page; here it returns at once.
        /// </summary>
        public void Show() { }
    }
}
