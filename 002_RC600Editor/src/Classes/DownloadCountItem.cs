/*
 * Plain data holder that pairs a member id and an item number with that item's download count,
 * each exposed as a read-write property over a private field.
 */
namespace RC600_Editor.Classes
{
    public class DownloadCountItem
    {
        private int _memberId;
        /// <summary>
        /// ItemNumber is a string that stays null until it is set, while both ints start at 0.
        /// </summary>
        private string _itemNumber;
        private int _downloadCount;

        public int MemberId
        {
            get => _memberId;
            set => _memberId = value;
        }
        public string ItemNumber
        {
            get => _itemNumber;
            set => _itemNumber = value;
        }
        public int DownloadCount
        {
            get => _downloadCount;
            set => _downloadCount = value;
        }
    }
}
