namespace GarteNix
{
    public partial class BratalixMain : Form
    {
        /// <summary>
        /// Read by BratalixNotify when it is shown; its wording sets the pop-up's title and colour.
        /// </summary>
        public static string notifyText = "";
    }
}
